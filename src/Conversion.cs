using System.Collections.Generic;
using Ixritra.Core;
using System.IO;

namespace Ixritra.Voxi.Serialization {
    /// <summary>
    /// Voxi binary serialization format.  A Voxi file may contain its own index file.  Either
    /// the Voxi stream or the file stream may be used for indexing.  If the index is not
    /// stored in the Voxi stream, then an index stream must be present.
    /// Voxi streams may contain both legacy and index information to be downward compatible.
    /// </summary>
    public static class Conversion {
        /// <summary>
        /// Converts a set of Ixritra tables to Voxi format.  The source is a set of tables
        /// reduced to a single column being the channel of choice.
        /// </summary>
        /// <param name="database">Database handle</param>
        /// <param name="lines">Lines to include</param>
        /// <param name="channels">Channels to include</param>
        /// <param name="channelNameOverides">Channel names to be overridden from the database</param>
        /// <param name="destination">Destination to write to</param>
        /// <param name="destinationIndex">Destination index to write to (can be <code>null</code>)</param>
        public static void TableFileFromIxritraDatabase(IDatabase database, ILineList lines, IChannelList channels, List<KeyValuePair<string, string>> channelNameOverides, System.IO.Stream destination, System.IO.Stream destinationIndex) {
            // The index stream is handed to the table source rather than to the writer, so any
            // index output happens as a side effect of the source being enumerated by WriteTable.
            TableFromIxritraDatabase tableSource = new TableFromIxritraDatabase(database, lines, channels, channelNameOverides, destinationIndex);
            TableBinaryFormat.WriteTable(destination, tableSource);
        }

        /// <summary>
        /// Converts a Ixritra database to Voxi format.  The source is a set of tables
        /// reduced to a single column being the channel of choice.
        /// </summary>
        /// <param name="databaseFilename">Database file name to open</param>
        /// <param name="channelOverides">Channel names to be overridden from the database</param>
        /// <param name="destination">Destination to write to</param>
        /// <param name="destinationIndex">Destination index to write to (can be <code>null</code>)</param>
        public static void TableFileFromIxritraDatabase(string databaseFilename, List<KeyValuePair<string, string>> channelOverides, System.IO.Stream destination, System.IO.Stream destinationIndex) {
            // The database, line list and channel list are each disposed in reverse order of
            // opening once the write completes or throws, so the caller owns only the two output
            // streams.
            using (IDatabase database = Database.OpenReadOnly(databaseFilename)) {
                using (ILineList lines = database.GetLines()) {
                    using (IChannelList channels = database.GetChannels()) {
                        // The overrides list is passed through unchanged; all lines and all
                        // channels of the opened database are included.
                        TableFileFromIxritraDatabase(database, lines, channels, channelOverides, destination, destinationIndex);
                    }
                }
            }
        }

        /// <summary>
        /// Reading is driven by the format reader: it parses the stream and pushes each table into
        /// the channel destination, which owns the database and index file names.
        /// </summary>
        public static void TableToIxritraDatabaseChannel(Stream source, string databaseFileName, string indexFileName, string resultName) {
            TableBinaryFormat.ReadTable(source, new TableToDatabaseChannel(databaseFileName, indexFileName, resultName));
        }

        /// <summary>
        /// Generates a model stream using two separate inputs, a voxel array and
        /// basic voxel parameters.
        /// </summary>
        /// <param name="voxels">A list of file names to be converted.</param>
        /// <param name="destination">The stream to write the Voxi format to</param>
        public static void ModelFromIxritraVoxelSet(IEnumerable<string> voxels, Stream destination) {
            // Passing null for parameters, column names and topography leaves their handling to
            // ModelFromVoxelCollection; the source is disposed after the whole model has been
            // written.
            using (ModelFromVoxelCollection modelSource = new ModelFromVoxelCollection(voxels, null, null, null)) {
                ModelBinaryFormat.WriteModel(destination, modelSource);
            }
        }

        /// <summary>
        /// Generates a model stream using two separate inputs, a voxel array and
        /// basic voxel parameters.
        /// </summary>
        /// <param name="voxels">A list of file names to be converted.</param>
        /// <param name="destination">The stream to write the Voxi format to</param>
        /// <param name="parameters">Additional parameters</param>
        /// <param name="columnNames">The input column names (x, y, z and data column) as an name value pair dictionary</param>
        /// <param name="topography">The topography surface</param>
        public static void ModelFromIxritraVoxelSet(IEnumerable<string> voxels, Stream destination, Dictionary<string, string> parameters, Dictionary<string, string> columnNames, IPager topography) {
            using (ModelFromVoxelCollection modelSource = new ModelFromVoxelCollection(voxels, parameters, columnNames, topography)) {
                ModelBinaryFormat.WriteModel(destination, modelSource);
            }
        }

        /// <summary>
        /// Generate voxel collection from Voxi stream
        /// </summary>
        /// <param name="source">The stream to read from</param>
        /// <param name="outputDirectory">the directory to write to</param>
        /// <param name="resultName">root name for result, data number will be appended</param>
        /// <param name="coordinateSystem">coordinate system for the VOX file</param>
        public static ModelResult[] ModelToIxritraVoxelSet(System.IO.Stream source, string outputDirectory, string resultName, ICoordinateSystem coordinateSystem) {
            // The destination is not disposed here, and the returned results come from Generate
            // reading the whole stream.
            ModelToVoxelCollection modelDestination = new ModelToVoxelCollection(outputDirectory, resultName, coordinateSystem);
            return modelDestination.Generate(source);
        }
    }
}
