using System;
using System.IO;
using System.Text;

namespace Ixritra.Voxi.Serialization {
    /// <summary>
    /// Describes Voxi legacy and newer data (model-) data.  This is an optional {@link BinaryFormat} chunk specification.
    /// <br>
    /// Data chunk (a DATA_VERSION 1 | 2 chunk) consists of:
    /// <ul>
    /// <li>
    /// Any number of Parameter chunks
    /// </li>
    /// <li>
    /// One CellSpacing chunk
    /// </li>
    /// <li>
    /// <b>Version 2 Only:</b>  Any number of {@link TableBinaryFormat} objects.  There is an Array2D object for each
    /// array (data) to be stored defining a supporting surface (for example, topography).  Each table may be of any IDataType.
    /// </li>
    /// <li>
    /// A number ({@link TableBinaryFormat}s) of 3D data arrays (ANY type), or in the case of a model) a minimum of one or
    /// more data arrays.
    /// </li>
    /// </ul>
    /// </br>
    /// </summary>
    public class ModelBinaryFormat {
        static readonly byte[] ModelTag = Encoding.ASCII.GetBytes("MODL");
        private const uint ModelVersion = 2;

        /// <summary>
        /// write the entire model set to a stream
        /// </summary>
        /// <param name="outputStream">the destination stream</param>
        /// <param name="source">the model set</param>
        public static void WriteModel(Stream outputStream, IModelBinaryFormatSource source)
        {
            BinaryWriter writer = new BinaryWriter(outputStream);

            /* chunk header */ writer.WriteChunkHeader();
            
            writer.Write(ModelTag);
            writer.Write(ModelVersion);
            ParameterBinaryFormat.WriteParameters(outputStream, source.Parameters);
            TableBinaryFormat.WriteTable(outputStream, source.CellSpacing);
            // With ModelVersion fixed at 2 this always writes topography; keep it tied to the
            // version so the reader's check below stays in step.
            if (ModelVersion >= 2) {
                Array2DBinaryFormat.Write2DArray(outputStream, source.Topography);
            }
            Array3DBinaryFormat.Write3DArray(outputStream, source.Data);
            
            /* chunk footer */ writer.WriteChunkFooter();
        }
        
        /// <summary>
        /// read an entire model set from a stream
        /// </summary>
        /// <param name="inputStream">The input stream</param>
        /// <param name="destination">The model set</param>
        public static void ReadModel(Stream inputStream, IModelBinaryFormatDestination destination)
        {
            BinaryReader reader = new BinaryReader(inputStream);

            /* chunk header */ reader.ReadChunkHeader();

            reader.ReadHeader(ModelTag);
            // The version read, not ModelVersion, decides the layout, so version 1 streams, which
            // carry no topography chunk, still parse.
            int version = reader.ReadVersion(ModelVersion);
            

            // Chunks must be read in exactly the order WriteModel writes them: parameters, cell
            // spacing, topography (version 2 and later), then data.
            ParameterBinaryFormat.ReadParameters(inputStream, destination.Parameters);
            TableBinaryFormat.ReadTable(inputStream, destination.CellSpacing);
            if (version >= 2) {
                Array2DBinaryFormat.Read2DArray(inputStream, destination.Topography);
            }            
            Array3DBinaryFormat.Read3DArray(inputStream, destination.Data);

            /* chunk footer */ reader.ReadChunkFooter();
        }
    }
}
