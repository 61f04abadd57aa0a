using System;
using System.IO;
using System.Text;
using System.Runtime.Serialization;

namespace Ixritra.Voxi.Serialization {
    /// <summary>
    /// Serialization converter for a 3D array
    /// </summary>
    public static class Array3DBinaryFormat {

        /// <summary>
        /// Array 3D format specification
        /// </summary>
        public enum Array3DOrder : uint {
            /// <summary>
            /// X order fastest, Z slowest index
            /// </summary>
            XYZ = 0,
            /// <summary>
            /// X order fastest, Y slowest index
            /// </summary>
            XZY = 1,
            /// <summary>
            /// Y order fastest, Z slowest index
            /// </summary>
            YXZ = 2,
            /// <summary>
            /// Y order fastest, X slowest index
            /// </summary>
            YZX = 3,
            /// <summary>
            /// Z order fastest, Y slowest index
            /// </summary>
            ZXY = 4,
            /// <summary>
            /// Z order fastest, X slowest index
            /// </summary>
            ZYX = 5, // used in VOX
        }
        static readonly byte[] Array3DTag = Encoding.ASCII.GetBytes("3DAR");
        private const uint Array3DVersion = 1;

        internal static void Write3DArray(Stream outputStream, IArray3DBinaryFormatSource source)
        {
            // The writer is left undisposed so the shared output stream stays open for the chunks
            // that follow.
            BinaryWriter writer = new BinaryWriter(outputStream); 
            
            /* chunk header */ writer.WriteChunkHeader();

            writer.Write(Array3DTag);
            writer.Write(Array3DVersion);
            writer.Write(source.XCount);
            writer.Write(source.YCount);
            writer.Write(source.ZCount);
            // Binds to the private Array3DOrder overload below, which writes the order as a
            // four-byte UInt32.
            writer.Write(source.Order);

            TableBinaryFormat.WriteTable(outputStream, source.Data);
            
            /* chunk footer */ writer.WriteChunkFooter();
        }

        private static void Write(this BinaryWriter writer, Array3DBinaryFormat.Array3DOrder order)
        {
            writer.Write((UInt32)order);
        }

        internal static void Read3DArray(Stream inputStream, IArray3DBinaryFormatDestination destination)
        {
            BinaryReader reader = new BinaryReader(inputStream); 

            /* chunk header */ reader.ReadChunkHeader();
            reader.ReadHeader(Array3DTag);
            reader.ReadVersion(Array3DVersion);
            uint xCount = reader.ReadUInt32();
            uint yCount = reader.ReadUInt32();
            uint zCount = reader.ReadUInt32();
            // The stored order is validated and handed on to the destination.
            destination.SetOrder(reader.ReadArray3DOrder());
            // Order and dimensions are set before ReadTable so the destination can size its data
            // table for xCount * yCount * zCount values.
            destination.SetDimension(xCount, yCount, zCount);

            TableBinaryFormat.ReadTable(inputStream, destination.Data);
            
            /* chunk footer */ reader.ReadChunkFooter();
        }

        private static Array3DBinaryFormat.Array3DOrder ReadArray3DOrder(this BinaryReader reader)
        {
            uint val = reader.ReadUInt32();

            // validate enum
            if (!Enum.IsDefined(typeof(Array3DBinaryFormat.Array3DOrder), val))
                throw new SerializationException();

            return (Array3DBinaryFormat.Array3DOrder)val;
        }
    }
}
