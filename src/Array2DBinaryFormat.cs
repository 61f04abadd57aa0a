/*
 * Writes and reads a 2D array chunk: a chunk header, a tag, a version, the X and Y counts, the
 * storage order, the array data as a table, then a chunk footer. Read2DArray consumes these fields
 * in the same order that Write2DArray emits them, so the two methods must change together. On
 * reading, the order and dimensions reach the destination before its table is filled.
 */
using System;
using System.IO;
using System.Text;
using System.Runtime.Serialization;

namespace Ixritra.Voxi.Serialization {
    /// <summary>
    /// Serialization converter for a 2D array
    /// </summary>
    public static class Array2DBinaryFormat {
        /// <summary>
        /// Array 2D format specification
        /// </summary>
        public enum Array2DOrder : uint {
            /// <summary>
            /// X order fastest
            /// </summary>
            XY = 0,
            /// <summary>
            /// Y order fastest
            /// </summary>
            YX = 1,
        }
        static readonly byte[] Array2DTag = Encoding.ASCII.GetBytes("2DAR");
        private const uint Array2DVersion = 1;

        internal static void Write2DArray(Stream outputStream, IArray2DBinaryFormatSource source)
        {
            BinaryWriter writer = new BinaryWriter(outputStream); 
            
            /* chunk header */ writer.WriteChunkHeader();

            writer.Write(Array2DTag);
            writer.Write(Array2DVersion);
            writer.Write(source.XCount2D);
            writer.Write(source.YCount2D);
            writer.Write(source.Order2D);

            TableBinaryFormat.WriteTable(outputStream, source.Data2D);
            
            /* chunk footer */ writer.WriteChunkFooter();
        }

        private static void Write(this BinaryWriter writer, Array2DBinaryFormat.Array2DOrder order)
        {
            // The cast stores the order as four unsigned bytes, which ReadArray2DOrder reads back
            // with ReadUInt32.
            writer.Write((UInt32)order);
        }

        internal static void Read2DArray(Stream inputStream, IArray2DBinaryFormatDestination destination)
        {
            BinaryReader reader = new BinaryReader(inputStream); 

            /* chunk header */ reader.ReadChunkHeader();
            reader.ReadHeader(Array2DTag);
            // Only versions above 1 are rejected, so a stored version of 0 is accepted.
            reader.ReadVersion(Array2DVersion);
            uint xCount = reader.ReadUInt32();
            uint yCount = reader.ReadUInt32();
            // The stored order is validated and handed on to the destination.
            destination.SetOrder(reader.ReadArray2DOrder());
            // Order and dimension are both set before ReadTable fills Data2D.
            destination.SetDimension(xCount, yCount);

            TableBinaryFormat.ReadTable(inputStream, destination.Data2D);
            
            /* chunk footer */ reader.ReadChunkFooter();
        }

        private static Array2DBinaryFormat.Array2DOrder ReadArray2DOrder(this BinaryReader reader)
        {
            // Enum.IsDefined needs a uint here because that is the enum's underlying type; for
            // example, a stored 2 is undefined and raises SerializationException.
            uint val = reader.ReadUInt32();

            // validate enum
            if (!Enum.IsDefined(typeof(Array2DBinaryFormat.Array2DOrder), val))
                throw new SerializationException();

            return (Array2DBinaryFormat.Array2DOrder)val;
        }
    }
}
