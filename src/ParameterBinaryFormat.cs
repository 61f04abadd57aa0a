/*
 * Writes and reads a parameter chunk: chunk header, the "PARM" tag, a version number and the
 * parameter count, then the name, type and value of each parameter, and a chunk footer.
 * WriteParameters pulls everything by index from an IParameterBinaryFormatSource. ReadParameters
 * pushes each parameter to an IParameterBinaryFormatDestination as it is read and can also record
 * non-text types.
 */
using System;
using System.Text;
using System.IO;
using System.Collections.Generic;

namespace Ixritra.Voxi.Serialization
{
    public class ParameterBinaryFormat
    {
        private const uint ParameterVersion = 1;

        static private readonly byte[] ParameterTag = Encoding.ASCII.GetBytes("PARM");

        public static void WriteParameters(Stream outputStream, IParameterBinaryFormatSource source)
        {
            // The writer is not disposed, so the caller's stream stays open after writing.
            BinaryWriter writer = new BinaryWriter(outputStream);

            UInt32 numberOfParameters = source.NumberOfParameters;

            BinaryFormat.WriteChunkHeader(writer);

            // Write chunk header
            writer.Write(ParameterTag);
            // ParameterVersion is a uint, so the version takes four bytes; ReadVersion compares
            // against the same constant.
            writer.Write(ParameterVersion);

            // Write total number of parameters
            writer.Write(numberOfParameters);

            // Each name goes out as its UTF-16 byte count followed by the bytes. ReadParameters
            // reads names back with BinaryFormat.ReadValue as Text, so the two layouts must agree.
            for (UInt32 i = 0; i < numberOfParameters; i++)
            {
                // Get parameter name as text
                string name = source.GetParameterName(i);
                // Get parameter type
                BinaryFormat.IxritraBinaryType type = source.GetParameterType(i);
                // Get parameter value as object
                object value = source.GetParameterValue(i);

                // Write name length in bytes, no trailing null byte
                writer.Write(Encoding.Unicode.GetByteCount(name));
                // Write name bytes
                writer.Write(Encoding.Unicode.GetBytes(name));

                // Write parameter type
                BinaryFormat.WriteType(writer, type);
                // Write parameter value
                BinaryFormat.WriteValue(writer, type, value);
            }

            BinaryFormat.WriteChunkFooter(writer);
        }
        public static void ReadParameters(Stream inputStream, IParameterBinaryFormatDestination destination)
        {
            ReadParameters(inputStream, destination, null);
        }
        /// <summary>
        /// When types is given, the type of every non-text parameter is added by name;
        /// Dictionary.Add throws on a name that appears twice.
        /// </summary>
        public static void ReadParameters(Stream inputStream, IParameterBinaryFormatDestination destination, Dictionary<string, BinaryFormat.IxritraBinaryType> types)
        {
            BinaryReader reader = new BinaryReader(inputStream);

            // Header, tag and version are checked in the same order in which WriteParameters wrote
            // them.
            BinaryFormat.ReadChunkHeader(reader);
            BinaryFormat.ReadHeader(reader, ParameterTag);
            BinaryFormat.ReadVersion(reader, ParameterVersion);

            UInt32 count = reader.ReadUInt32();
            for (UInt64 i = 0; i < count; i++)
            {
                // Name is simply read as a text value
                string name = BinaryFormat.ReadValue(reader, BinaryFormat.IxritraBinaryType.Text) as string;
                // Read in
                BinaryFormat.IxritraBinaryType type = BinaryFormat.ReadType(reader);
                // Read in
                object value = BinaryFormat.ReadValue(reader, type);

                destination.AddParameter(name, type, value);

                if (types != null && type != BinaryFormat.IxritraBinaryType.Text)
                {
                    types.Add(name, type);
                }
            }

            BinaryFormat.ReadChunkFooter(reader);
        }
    }
}
