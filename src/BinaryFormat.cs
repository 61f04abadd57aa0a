using System;
using System.IO;
using System.Text;
using System.Runtime.Serialization;
using Ixritra.Voxi.Serialization.Resources;
using System.Diagnostics.CodeAnalysis;

namespace Ixritra.Voxi.Serialization {
    /// <summary>
    /// All serialzed data starts with a few constants to ease identifying a file (magic number), each data chunk or part of the
    /// data chunk has its own Id (also ASCII encoded for ease	of debuging) and each chunk also has a version number. All integer
    /// inputs uses the big endian format while float and double representation is platform dependent.
    /// 
    /// MAGIC_NUMBER = 0xdeadbeef
    /// DATA CHUNK_HEADER
    /// 	DATA_VERSION = 2
    /// 	MODEL INFO_CHUNK_HEADER
    ///         [ITEM_INFO ITEM_COUNT ITEM_INFO ITEM[]][]
    /// 	    {PARAMETER_INFO NAME_LENGTH NAME ITEM_INFO ITEM}[]
    ///     CELLSPACING CHUNK_HEADER
    ///         table
    ///     TOPOGRAPHY CHUNK_HEADER
    /// 	    ARRAY2D_VERSION
    ///         X_COUNT
    ///         Y_COUNT
    ///         ORDER (has to be 0, XY order)
    ///         TABLE
    ///     ARRAY CHUNK_HEADER
    /// 	    ARRAY3D_VERSION
    ///         X_COUNT
    ///         Y_COUNT
    ///         Z_COUNT
    ///         ORDER (has to be 5, ZYX order)
    /// 	    TABLE
    /// </summary>
    public static class BinaryFormat {
        /// <summary>
        /// Ixritra binary representations
        /// </summary>
        public enum IxritraBinaryType : uint {
            S8 = 0,
            U16 = 1,
            S16 = 2,
            S32 = 3,
            F32 = 4,
            F64 = 5,
            U8 = 6,
            U32 = 7,
            S64 = 8,
            U64 = 9,
            Text = 10, // Unicode
            TF = 11,
        }

        #region Declaration
        /// <summary>
        /// CHUNK_HEADER = 0xdeadbeef 6e05 50f7
        /// </summary>
        private static readonly byte[] ChunkHeader = new byte[] {0xde, 0xad, 0xbe, 0xef, 0x6e, 0x05, 0x50, 0xf7};
        /// <summary>
        /// CHUNK_FOOTER = 0x7f05 50e6 feeb daed
        /// </summary>
        private static readonly byte[] ChunkFooter = new byte[] { 0x7f, 0x05, 0x50, 0xe6, 0xfe, 0xeb, 0xda, 0xed };
        #endregion
        
        /// <summary>
        /// Returns the byte size of a specific <seealso cref="IxritraBinaryType"/> value
        /// </summary>
        /// <param name="type">source type</param>
        /// <returns>integer size of the type</returns>
        internal static int Size(this IxritraBinaryType type) {
            switch (type) {
                case IxritraBinaryType.F64:
                case IxritraBinaryType.S64:
                case IxritraBinaryType.U64:
                    return 8;
                case IxritraBinaryType.F32:
                case IxritraBinaryType.S32:
                case IxritraBinaryType.U32:
                    return 4;
                case IxritraBinaryType.S16:
                case IxritraBinaryType.U16:
                    return 2;
                case IxritraBinaryType.S8:
                case IxritraBinaryType.U8:
                case IxritraBinaryType.TF:
                    return 1;
            }
            // Text falls through to here because its encoded size is variable (a length prefix
            // plus UTF-16 bytes), so callers must not ask for a fixed size of Text.
            throw new InvalidOperationException(_n("Invalid enum"));
        }

        /// <summary>
        /// Writes a value to a binary stream
        /// </summary>
        /// <param name="writer"></param>
        /// <param name="type"></param>
        /// <param name="value"></param>
        internal static void WriteValue(this BinaryWriter writer, IxritraBinaryType type, object value) {
            // Checked before the switch because every branch unboxes or casts the value; an
            // unboxing cast also throws InvalidCastException when the boxed type differs, e.g. an
            // int passed for F64.
            if (value == null) {
                throw new ArgumentNullException();
            }

            switch (type) {
                case IxritraBinaryType.F32:
                    writer.Write((float)value);
                    break;
                case IxritraBinaryType.F64:
                    writer.Write((double)value);
                    break;
                case IxritraBinaryType.S16:
                    writer.Write((short)value);
                    break;
                case IxritraBinaryType.S32:
                    writer.Write((int)value);
                    break;
                case IxritraBinaryType.S64:
                    writer.Write((long)value);
                    break;
                case IxritraBinaryType.S8:
                    writer.Write((sbyte)value);
                    break;
                case IxritraBinaryType.Text:
                    // The prefix is the UTF-16 byte count, not the character count: "ab" is
                    // written as 4 followed by 4 bytes, which is what ReadValue expects.
                    writer.Write(Encoding.Unicode.GetByteCount(value as string));
                    writer.Write(Encoding.Unicode.GetBytes(value as string));
                    break;
                case IxritraBinaryType.TF:
                    // True is written as 0xff, while the reader treats any non-zero byte as true.
                    if ((bool)value)
                        writer.Write((byte)0xff);
                    else
                        writer.Write((byte)0);
                    break;
                case IxritraBinaryType.U16:
                    writer.Write((ushort)value);
                    break;
                case IxritraBinaryType.U32:
                    writer.Write((uint)value);
                    break;
                case IxritraBinaryType.U64:
                    writer.Write((ulong)value);
                    break;
                case IxritraBinaryType.U8:
                    writer.Write((byte)value);
                    break;
                default:
                    throw new ArgumentOutOfRangeException();
            }
        }

        /// <summary>
        /// Reads a value from a binary stream
        /// </summary>
        /// <param name="reader">binary stream source</param>
        /// <param name="type">requested data type</param>
        /// <returns>object of requested type</returns>
        public static object ReadValue(this BinaryReader reader, IxritraBinaryType type) {
            switch (type) {
                case IxritraBinaryType.F32:
                    return reader.ReadSingle();
                case IxritraBinaryType.F64:
                    return reader.ReadDouble();
                case IxritraBinaryType.S16:
                    return reader.ReadInt16();
                case IxritraBinaryType.S32:
                    return reader.ReadInt32();
                case IxritraBinaryType.S64:
                    return reader.ReadInt64();
                case IxritraBinaryType.S8:
                    return reader.ReadSByte();
                case IxritraBinaryType.Text:
                    // A negative length is rejected by ReadByteBlock; a length larger than the
                    // remaining data yields a shorter string instead of an error.
                    int length = reader.ReadInt32();
                    byte[] textBytes = ReadByteBlock(reader, length);
                    return Encoding.Unicode.GetString(textBytes);
                case IxritraBinaryType.TF:
                    byte boolByte = reader.ReadByte();
                    if (boolByte == 0)
                        return false;
                    return true;
                case IxritraBinaryType.U16:
                    return reader.ReadUInt16();
                case IxritraBinaryType.U32:
                    return reader.ReadUInt32();
                case IxritraBinaryType.U64:
                    return reader.ReadUInt64();
                case IxritraBinaryType.U8:
                    return reader.ReadByte();
                default:
                    throw new ArgumentOutOfRangeException();
            }
        }

        /// <summary>
        /// Reads up to a stored number of bytes, growing the buffer only as data arrives
        /// </summary>
        /// <param name="reader">binary stream source</param>
        /// <param name="count">number of bytes stored in the stream</param>
        /// <returns>the bytes read</returns>
        private static byte[] ReadByteBlock(BinaryReader reader, int count) {
            // A stored length is untrusted, so a negative one is rejected as malformed data rather
            // than used as an array size.
            if (count < 0)
                throw new SerializationException();
            using (MemoryStream buffer = new MemoryStream()) {
                // The buffer is capped at 81920 bytes so a huge stored count only allocates as
                // data actually arrives; for count 200000 it reads in three passes of 81920, 81920
                // and 36160.
                byte[] block = new byte[Math.Min(count, 81920)];
                int remaining = count;
                while (remaining > 0) {
                    int read = reader.Read(block, 0, Math.Min(block.Length, remaining));
                    // Zero means end of stream; the loop stops and returns the bytes gathered so
                    // far, so the result can be shorter than count.
                    if (read == 0)
                        break;
                    buffer.Write(block, 0, read);
                    remaining -= read;
                }
                return buffer.ToArray();
            }
        }

        /// <summary>
        /// Writes a legacy header at the beginning of a chunk
        /// </summary>
        /// <param name="writer">the output binary writer</param>
        internal static void WriteChunkHeader(this BinaryWriter writer) {
            writer.Write(ChunkHeader);
        }

        /// <summary>
        /// Writes a legacy footer at the end of a chunk
        /// </summary>
        /// <param name="writer">the binary source writer</param>
        internal static void WriteChunkFooter(this BinaryWriter writer) {
            writer.Write(ChunkFooter);
        }

        /// <summary>
        /// Writes one of the legacy data types used by Ixritra
        /// </summary>
        /// <param name="writer">the binary source writer</param>
        /// <param name="type">the data type to write</param>
        internal static void WriteType(this BinaryWriter writer, BinaryFormat.IxritraBinaryType type) {
            writer.Write((UInt32)type);
        }

        /// <summary>
        /// Compare two byte arrays
        /// </summary>
        /// <param name="a1">First source</param>
        /// <param name="a2">Second source</param>
        /// <returns>true if identical</returns>
        internal static bool CompareByteArrays(byte[] a1, byte[] a2) {
            // Same reference, including both null, counts as equal; a single null counts as
            // unequal.
            if (a1 == a2) return true;

            if (a1 != null && a2 != null) {
                if (a1.Length != a2.Length) return false;

                for (int i=0; i < a1.Length; i++) {
                    if (a1[i] != a2[i]) return false;
                }
                return true;
            }
            return false;
        }        
        
        /// <summary>
        /// Validate that the stream is at a legacy header position and read over the header
        /// </summary>
        /// <param name="reader">The source reader</param>
        /// <exception cref="SerializationException">Thrown if the header is not at the right position</exception>
        internal static void ReadChunkHeader(this BinaryReader reader) {
            // ReadBytes returns fewer bytes at end of stream, which then fails the length check
            // and reports a missing begin marker.
            Byte[] byteHeader = reader.ReadBytes(ChunkHeader.Length);
            if (!CompareByteArrays(byteHeader, ChunkHeader))
                throw new SerializationException(ExceptionMessages.SERIALIZATION_MISSING_BEGIN_MARKER);
        }

        /// <summary>
        /// Validate the stream is at the legacy footer position and read over the header
        /// </summary>
        /// <param name="reader">The source reader</param>
        /// <exception cref="SerializationException">Thrown if the footer is not at the right position</exception>
        internal static void ReadChunkFooter(this BinaryReader reader) {
            Byte[] byteFooter = reader.ReadBytes(ChunkFooter.Length);
            if (!CompareByteArrays(byteFooter, ChunkFooter))
                throw new SerializationException(ExceptionMessages.SERIALIZATION_MISSING_END_MARKER);
        }

        /// <summary>
        /// Validates that the sream is at a chunk with the supplied legacy identifier and reads over it
        /// </summary>
        /// <param name="reader">the binary source reader</param>
        /// <param name="tag">the chunk specifier</param>
        /// <exception cref="SerializationException">Thrown if the requested tag cannot be found</exception>
        internal static void ReadHeader(this BinaryReader reader, byte[] tag) {
            Byte[] byteHeader = reader.ReadBytes(tag.Length);
            if (!CompareByteArrays(byteHeader, tag))
                throw new SerializationException(ExceptionMessages.SERIALIZATION_MISSING_TAG);
        }

        /// <summary>
        /// Read a version number from a binary stream and validate that it does not
        /// exceed a specified validation number
        /// </summary>
        /// <param name="reader">the binary source reader</param>
        /// <param name="currentVersion">the maximum allowed version id</param>
        /// <returns>the version number</returns>
        internal static int ReadVersion(this BinaryReader reader, uint currentVersion) {
            uint version = reader.ReadUInt32();
            // Any version up to and including the current one is accepted, so older chunks still
            // parse; the cast back to int is safe because a larger value has already thrown.
            if (version > currentVersion)
                throw new SerializationException(ExceptionMessages.SERIALIZATION_INCORRECT_VERSION);
            return (int)version;
        }

        /// <summary>
        /// Read a legacy data type from the binary stream
        /// </summary>
        /// <param name="reader">the binary source reader</param>
        /// <returns>the legacy data type read</returns>
        internal static BinaryFormat.IxritraBinaryType ReadType(this BinaryReader reader) {
            uint value = reader.ReadUInt32();
            // The raw value is checked against defined members, so e.g. 12 is rejected instead of
            // becoming an unnamed enum value.
            if (!Enum.IsDefined(typeof(BinaryFormat.IxritraBinaryType), value))
                throw new SerializationException();
            return (BinaryFormat.IxritraBinaryType)value;
        }
        /// <summary>
        /// Translatable string stub
        /// </summary>
        /// <param name="stringToBeTranslated">input string</param>
        /// <returns>input string with not modifying action</returns>
        public static string _n(string stringToBeTranslated) {
            return stringToBeTranslated;
        }
    }
}
