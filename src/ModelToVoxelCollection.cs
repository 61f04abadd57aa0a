/*
 * Turns a binary model stream into voxel files, one per data column, plus three derived
 * magnetization voxels when the model has exactly three columns. Generate hands this object to
 * ModelBinaryFormat.ReadModel, which fills the nested destinations. ModelParameters and
 * ModelCellSpacing only store values, while ModelData and ModelTopography call back into
 * CreatePagers/AddData and CreateTopographyPager/AddTopographyToPager to stream values into
 * pagers. After reading, Generate checks the spacing count, converts spacings and origin with the
 * coordinate system, and writes each pager through Voxel.Generate. The pagers are shared state
 * between parsing and output, and Generate disposes them at the end whether it succeeds or fails.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Globalization;
using System.Runtime.Serialization;
using System.Linq;

using Ixritra.Core;
using Ixritra.Core.Data;

namespace Ixritra.Voxi.Serialization
{
    /// <summary>
    /// Acts as the IModelBinaryFormatDestination for a model read: the parser writes into its
    /// nested destinations, and the results are assembled from its fields.
    /// </summary>
    public class ModelToVoxelCollection : Ixritra.GX.Controls.Helpers.NoTranslateClass, IModelBinaryFormatDestination
    {
        /// <summary>
        /// Callback signatures that let the nested parsing classes push grid and voxel data into
        /// this outer object without holding a reference to it.
        /// </summary>
        private delegate void CreateGrid();
        private delegate void AddDataToGrid(uint row, double[] array);
        private ModelTopography modelTopography;
        private delegate void CreateVoxels(string[] names);
        private delegate void AddDataToVoxels(uint dimension2, uint dimension3, double[][] arrays);
        private ModelData modelData;
        private ModelParameters modelParameters = new ModelParameters();
        private ModelCellSpacing modelCellSpacing = new ModelCellSpacing();
        /// <summary>
        /// One pager per data column, index-aligned with voxelNames; both are set only by
        /// CreatePagers, so they stay null until the data table is read.
        /// </summary>
        private IPager[] pagers;
        /// <summary>
        /// Topography grid of X by Y by 1, filled row by row from the topography table and disposed
        /// together with the pagers.
        /// </summary>
        private IPager topography;
        private string[] voxelNames;
        private string directoryName;
        private string resultName;
        private ICoordinateSystem coordinateSystem;

        /// <summary>
        /// Wires the parsing destinations to this instance's pager methods, so values land in
        /// pagers while the stream is still being read instead of being held as whole arrays.
        /// </summary>
        public ModelToVoxelCollection(string directoryName, string resultName, ICoordinateSystem _coordinateSystem)
        {
            modelData = new ModelData(CreatePagers, AddData);
            modelTopography = new ModelTopography(CreateTopographyPager, AddTopographyToPager);
            this.directoryName = directoryName;
            this.resultName = resultName;
            this.coordinateSystem = _coordinateSystem;
        }

        /// <summary>
        /// Splits the flat spacing table into X, Y and Z arrays and places the X and Y origin at
        /// the centre of the first cell. It then passes every spacing and origin coordinate through
        /// coordinateSystem.ConvertValueFromUnit with "m" as the unit argument. The centre is taken
        /// before conversion: OriginX 1000 with a first X spacing of 50 gives 1025.
        /// </summary>
        void GetLocations(out double[] cellSpacingX, out double[] cellSpacingY, out double[] cellSpacingZ, out Point3D origin)
        {
            cellSpacingX = new double[modelData.XSize];
            cellSpacingY = new double[modelData.YSize];
            cellSpacingZ = new double[modelData.ZSize];
            ReadCellSpacingIntoDoubleArray(cellSpacingX, cellSpacingY, cellSpacingZ);

            double x = modelParameters.OriginX + 0.5 * cellSpacingX[0];
            double y = modelParameters.OriginY + 0.5 * cellSpacingY[0];
            // Z uses its own rule instead of the half-cell offset used for X and Y; see
            // ConvertToIxritraVoxelZOriginFromInversionZOrigin.
            double z = ConvertToIxritraVoxelZOriginFromInversionZOrigin(modelParameters.OriginZ, cellSpacingZ);
            
            foreach (int index in Enumerable.Range(0, cellSpacingX.Length))
            {
                cellSpacingX[index] = coordinateSystem.ConvertValueFromUnit("m", cellSpacingX[index]);
            }
            foreach (int index in Enumerable.Range(0, cellSpacingY.Length))
            {
                cellSpacingY[index] = coordinateSystem.ConvertValueFromUnit("m", cellSpacingY[index]);
            }
            foreach (int index in Enumerable.Range(0, cellSpacingZ.Length))
            {
                cellSpacingZ[index] = coordinateSystem.ConvertValueFromUnit("m", cellSpacingZ[index]);
            }

            origin = new Point3D(coordinateSystem.ConvertValueFromUnit("m", x), coordinateSystem.ConvertValueFromUnit("m", y), coordinateSystem.ConvertValueFromUnit("m", z));
        }

        /// <summary>
        /// Writes one voxel file for a pager and returns its description. The file name is the
        /// voxel name followed by resultName inside directoryName, so "Density" with resultName
        /// "_a" becomes Density_a.ixritra_voxel. Geometry is recomputed on every call from the same
        /// fields, so all voxels of one model share origin and spacings.
        /// </summary>
        private ModelResult CreateVoxelWith(string voxelName, IPager pager)
        {
            ModelResult modelResult = new ModelResult();
            modelResult.fileName = Path.Combine(directoryName, string.Format("{0}{1}.ixritra_voxel", voxelName, resultName));
            modelResult.resultType = voxelName;

            double[] cellSpacingX, cellSpacingY, cellSpacingZ;
            Point3D origin;
            GetLocations(out cellSpacingX, out cellSpacingY, out cellSpacingZ, out origin);
            Voxel.Generate(modelResult.fileName, pager, origin, cellSpacingX, cellSpacingY, cellSpacingZ, this.coordinateSystem);

            return modelResult;
        }

        private double ConvertToRadians(double angle)
        {
            // Degrees to radians; for example, 90 becomes PI/2.
            return (angle * Math.PI / 180.0);
        }

        /// <summary>
        /// Treats the three columns, in column order, as the X, Y and Z magnetization components
        /// and derives three voxels. These are the amplitude, the component along the direction
        /// given by MagDeclination and MagInclination, and the size of the remaining perpendicular
        /// part. The temporary pagers copy the layout of pagers[0], and the using blocks dispose
        /// them only after their voxels are written.
        /// </summary>
        private void AddMVIResults(List<ModelResult> modelList)
        {
            using (IPager pagerAMP = Pager.CreateSimilarTo(pagers[0]))
            using (IPager pagerPROJ = Pager.CreateSimilarTo(pagers[0]))
            using (IPager pagerPERP = Pager.CreateSimilarTo(pagers[0]))
            {
                double magDeclinationRadians = ConvertToRadians(modelParameters.MagDeclination);
                double magInclinationRadians = ConvertToRadians(modelParameters.MagInclination);
                // Components of the unit direction: with declination 0 and inclination 90 they are
                // about 0, 0 and 1, so PROJ becomes MZ.
                double cosIncXdec = Math.Cos(magDeclinationRadians) * Math.Cos(magInclinationRadians);
                double cosIncXsin = Math.Sin(magDeclinationRadians) * Math.Cos(magInclinationRadians);
                double sinInc = Math.Sin(magInclinationRadians);

                // Names in the expression refer to the pagers keyed here: MX, MY and MZ are
                // inputs, and AMP, PROJ and PERP receive the results of Pager.Math.
                Dictionary<string, IPager> input = new Dictionary<string, IPager>();
                input.Add(_n("MX"), pagers[0]);
                input.Add(_n("MY"), pagers[1]);
                input.Add(_n("MZ"), pagers[2]);
                input.Add(_n("AMP"), pagerAMP);
                input.Add(_n("PROJ"), pagerPROJ);
                input.Add(_n("PERP"), pagerPERP);

                // The coefficients are formatted with "R" and the invariant culture, so the
                // expression always uses a dot as decimal separator and the text keeps the full
                // double value. The CLIP on AMP squared minus PROJ squared keeps rounding, where
                // PROJ comes out slightly above AMP, from feeding a negative number to SQRT.
                string command = string.Format(_n("AMP = SQRT(MX*MX+MY*MY+MZ*MZ); PROJ = {0}*MX + {1}*MY + {2}*MZ; PERP = SQRT( CLIP(AMP*AMP - PROJ*PROJ,0,DUMMY) ); "),
                    cosIncXdec.ToString("R", CultureInfo.InvariantCulture), 
                    cosIncXsin.ToString("R", CultureInfo.InvariantCulture), 
                    sinInc.ToString("R", CultureInfo.InvariantCulture));
                Pager.Math(input, command);

                // These three results follow the per-column results in the returned list.
                modelList.Add(CreateVoxelWith(_n("Ampl_Magnetization"), pagerAMP));
                modelList.Add(CreateVoxelWith(_n("Eproj_Magnetization"), pagerPROJ));
                modelList.Add(CreateVoxelWith(_n("Eperp_Magnetization"), pagerPERP));
            }

        }

        private void AddSpecializedModelResults(List<ModelResult> modelList)
        {
            // Exactly three data columns is the only case that adds the derived magnetization
            // voxels; column names are not checked.
            if (voxelNames.Count() == 3)
            {
                AddMVIResults(modelList);
            }
        }

        /// <summary>
        /// Parses the whole model first, then validates and writes voxels. voxelNames and pagers
        /// come from CreatePagers during parsing, so the stream must contain the data table.
        /// Returns the per-column results in column order, followed by any derived ones.
        /// </summary>
        public ModelResult[] Generate(Stream inputStream)
        {
            try
            {
                ModelBinaryFormat.ReadModel(inputStream, this);

                List<ModelResult> modelList = new List<ModelResult>();

                // The spacing table holds the X spacings, then Y, then Z, back to back, so its
                // declared count must equal their sum: sizes 10, 20 and 5 need 35 entries.
                // Checking here, before any voxel is written, keeps the later split from reading
                // past the values that were loaded.
                if (modelCellSpacing.Count != modelData.XSize + modelData.YSize + modelData.ZSize)
                {
                    throw new SerializationException(Resources.ExceptionMessages.INCORRECT_CELL_SPACING_COUNT);
                }

                for (int i = 0; i < voxelNames.Count(); i++)
                {
                    modelList.Add(CreateVoxelWith(voxelNames[i], pagers[i]));
                }

                AddSpecializedModelResults(modelList);

                return modelList.ToArray();
            }
            finally
            {
                // Cleanup, also when reading or writing a voxel file fails
                CleanupPagers();
                // Both cleanups set their fields to null, so running them again after the cleanup
                // in CreatePagers or CreateTopographyPager does nothing.
                CleanupTopographyPager();
            }
        }

        /// <summary>
        /// Moves the Z origin down by the thickness of every layer except the first, then by half
        /// the first layer. Example: origin 100 with Z spacings 10, 20 and 30 gives 100 - 20 - 30 -
        /// 5 = 45. sizesZ needs at least one entry.
        /// </summary>
        double ConvertToIxritraVoxelZOriginFromInversionZOrigin(double oZ, double[] sizesZ)
        {
            double newOrigZ = oZ;

            for (int i = 1; i < sizesZ.Length; i++)
            {
                newOrigZ -= sizesZ[i];
            }

            newOrigZ -= 0.5 * sizesZ[0];

            return newOrigZ;
        }

        /// <summary>
        /// Passes the sizes in X, Y, Z order because that is the order in which the spacing table
        /// stores them.
        /// </summary>
        void ReadCellSpacingIntoDoubleArray(double[] cellSpacingX, double[] cellSpacingY, double[] cellSpacingZ)
        {
            ReadCellSpacingIntoDoubleArrayInCorrectOrder(modelData.XSize, cellSpacingX, modelData.YSize, cellSpacingY,
                modelData.ZSize, cellSpacingZ);
        }

        private void CleanupPagers()
        {
            if (pagers != null)
            {
                for (int i = 0; i < pagers.Length; i++)
                {
                    if (pagers[i] != null)
                    {
                        pagers[i].Dispose();
                    }

                }
                pagers = null;
            }
        }

        private void CleanupTopographyPager()
        {
            if (topography != null)
            {
                topography.Dispose();
                topography = null;
            }
        }

        /// <summary>
        /// Copies consecutive entries of CellSpacingArray into the three arrays with one running
        /// index, so each group starts where the previous one ended.
        /// </summary>
        private void ReadCellSpacingIntoDoubleArrayInCorrectOrder(uint cellSpacingCount1, double[] cellSpacing1, 
            uint cellSpacingCount2, double[] cellSpacing2, uint cellSpacingCount3, double[] cellSpacing3)
        {
            int index = 0;
            for (int i = 0; i < cellSpacingCount1; i++)
            {
                cellSpacing1[i] = modelCellSpacing.CellSpacingArray[index++];
            }
            for (int i = 0; i < cellSpacingCount2; i++)
            {
                cellSpacing2[i] = modelCellSpacing.CellSpacingArray[index++];
            }
            for (int i = 0; i < cellSpacingCount3; i++)
            {
                cellSpacing3[i] = modelCellSpacing.CellSpacingArray[index++];
            }
        }

        /// <summary>
        /// ModelData.ReadData calls this with the column names before any values arrive; it creates
        /// one double pager of X by Y by Z for each column. All slots are nulled first, so that if
        /// a later Pager.Create throws, CleanupPagers disposes only the pagers already made before
        /// the exception is rethrown.
        /// </summary>
        private void CreatePagers(string[] names)
        {
            voxelNames = names;
            pagers = new IPager[names.Length];
            for (int i = 0; i < names.Length; i++)
            {
                pagers[i] = null;
            }
            try
            {
                for (int i = 0; i < names.Length; i++)
                {
                    pagers[i] = Pager.Create(DataType.DOUBLE, (int)modelData.XSize, (int)modelData.YSize, (int)modelData.ZSize);
                }
            }
            catch (Exception)
            {
                CleanupPagers();
                throw;
            }
        }

        /// <summary>
        /// Receives one line of values per column; dimension2 and dimension3 are the indices on the
        /// second and third axes of the file order. Each line runs along the first axis, so the
        /// matching WriteX, WriteY or WriteZ is used. The indices are swapped for XZY, YZX and ZYX
        /// so the other two axes are always passed in X, Y, Z order: for XZY, the line at z =
        /// dimension2 and y = dimension3 becomes WriteX(y, z).
        /// </summary>
        private void AddData(uint dimension2, uint dimension3, double[][] arrays)
        {
            // The column count must match the number of pagers created from the same names.
            if (arrays.Length != pagers.Length)
            {
                throw new ArgumentException();
            }

            using (IVector vec = Vector.Create(DataType.DOUBLE))
            {
                // One vector is reused for every column; its length comes from the first array,
                // since all arrays of a line have the size of the first axis.
                vec.SetLength(arrays[0].Length);

                for (int i = 0; i < pagers.Length; i++)
                {
                    vec.SetDoubleArray(arrays[i]);
                    switch (modelData.Order)
                    {
                        case Array3DBinaryFormat.Array3DOrder.XYZ:
                            pagers[i].WriteX((int)dimension2, (int)dimension3, vec);

                            break;

                        case Array3DBinaryFormat.Array3DOrder.XZY:
                            pagers[i].WriteX((int)dimension3, (int)dimension2, vec);

                            break;

                        case Array3DBinaryFormat.Array3DOrder.YXZ:
                            pagers[i].WriteY((int)dimension2, (int)dimension3, vec);

                            break;

                        case Array3DBinaryFormat.Array3DOrder.YZX:
                            pagers[i].WriteY((int)dimension3, (int)dimension2, vec);

                            break;

                        case Array3DBinaryFormat.Array3DOrder.ZXY:
                            pagers[i].WriteZ((int)dimension2, (int)dimension3, vec);

                            break;

                        case Array3DBinaryFormat.Array3DOrder.ZYX:
                            pagers[i].WriteZ((int)dimension3, (int)dimension2, vec);

                            break;
                    }
                }
            }
        }

        /// <summary>
        /// ModelTopography.ReadData calls this before any rows arrive, and the grid is a
        /// single-layer pager. On failure the field is cleared and the exception is passed on.
        /// </summary>
        private void CreateTopographyPager()
        {
            try
            {
                topography = Pager.Create(DataType.DOUBLE, (int)modelTopography.XSize, (int)modelTopography.YSize, 1);
            }
            catch (Exception)
            {
                CleanupTopographyPager();
                throw;
            }
        }

        private void AddTopographyToPager(uint row, double[] array)
        {
            // Each row must span the full X width of the grid.
            if (array.Length != topography.CountX)
            {
                throw new ArgumentException();
            }

            using (IVector vec = Vector.Create(DataType.DOUBLE))
            {
                vec.SetLength(array.Length);
                vec.SetDoubleArray(array);

                // The row number is used as the Y index with layer 0, matching the XY row order
                // that ModelTopography reads.
                topography.WriteX((int)row, 0, vec);
            }
        }

        #region IModelBinaryFormatDestination Members

        /// <summary>
        /// ReadModel reaches the four destinations through these properties; Parameters and
        /// CellSpacing only store values, while Topography and Data also drive the pager callbacks.
        /// </summary>
        public IParameterBinaryFormatDestination Parameters
        {
            get { return modelParameters; }
        }

        public ITableBinaryFormatDestination CellSpacing
        {
            get { return modelCellSpacing; }
        }

        public IArray2DBinaryFormatDestination Topography
        {
            get { return modelTopography; }
        }

        public IArray3DBinaryFormatDestination Data
        {
            get { return modelData; }
        }

        #endregion // IModelBinaryFormatDestination

        #region Model parsing classes

        /// <summary>
        /// Keeps only recognised parameters, and only when the stored type matches; anything else
        /// is ignored. The type check also guards the unboxing casts, since unboxing to double or
        /// float throws for any other boxed type. Parameters absent from the stream leave their
        /// property at 0.
        /// </summary>
        private class ModelParameters : IParameterBinaryFormatDestination
        {
            internal double OriginX { get; set; }
            internal double OriginY { get; set; }
            internal double OriginZ { get; set; }

            internal string CoordinateSystem { get; set; }

            internal double MagInclination { get; set; }
            internal double MagDeclination { get; set; }

            public void AddParameter(string name, BinaryFormat.IxritraBinaryType type, object value)
            {
                if (name == Resources.Parameters.VOXEL_PARAMETER_ORIGINX && type == BinaryFormat.IxritraBinaryType.F64)
                {
                    OriginX = (double)value;
                }
                else if (name == Resources.Parameters.VOXEL_PARAMETER_ORIGINY && type == BinaryFormat.IxritraBinaryType.F64)
                {
                    OriginY = (double)value;
                }
                else if (name == Resources.Parameters.VOXEL_PARAMETER_ORIGINZ && type == BinaryFormat.IxritraBinaryType.F64)
                {
                    OriginZ = (double)value;
                }
                else if (name == Resources.Parameters.VOXEL_PARAMETER_COORDINATESYSTEM && type == BinaryFormat.IxritraBinaryType.Text)
                {
                    CoordinateSystem = value as string;
                }
                else if (name == "MAG_INCL" && type == BinaryFormat.IxritraBinaryType.F32)
                {
                    // F32 values are unboxed as float and widened to double.
                    MagInclination = (float)value;
                }
                else if (name == "MAG_DECL" && type == BinaryFormat.IxritraBinaryType.F32)
                {
                    MagDeclination = (float)value;
                }
            }
        }

        /// <summary>
        /// Collects the single spacing column; Count is the declared number of entries, and
        /// ReadData reads exactly that many values.
        /// </summary>
        private class ModelCellSpacing : ITableBinaryFormatDestination
        {
            private bool haveColumn = false;
            private BinaryFormat.IxritraBinaryType typeSave;
            internal uint Count { get; set; }
            internal List<double> CellSpacingArray { get; set; }
            #region Constructors
            public ModelCellSpacing()
            {
                CellSpacingArray = new List<double>();
            }
            #endregion

            #region ITableBinaryFormatDestination

            public void SetNumberOfDataElements(uint numberOfDataElements)
            {
                this.Count = numberOfDataElements;
            }

            public void AddColumn(string name, BinaryFormat.IxritraBinaryType type)
            {
                // Only one column is accepted; a second one raises an exception.
                if (haveColumn == true)
                {
                    throw new SerializationException(Resources.ExceptionMessages.TOO_MANY_COLUMNS_IN_CELLSPACING_TABLE);
                }
                if (type != BinaryFormat.IxritraBinaryType.F64 && type != BinaryFormat.IxritraBinaryType.F32)
                {
                    throw new SerializationException(Resources.ExceptionMessages.INCORRECT_COLUMN_TYPE_IN_CELLSPACING_TABLE);
                }
                typeSave = type;
                haveColumn = true;
            }

            public void ReadData(BinaryReader reader)
            {
                for (uint i = 0; i < Count; i++)
                {
                    // F32 values are widened to double so the list always holds doubles.
                    if (typeSave == BinaryFormat.IxritraBinaryType.F64)
                    {
                        CellSpacingArray.Add(reader.ReadDouble());
                    }
                    else
                    {
                        CellSpacingArray.Add(reader.ReadSingle());
                    }
                }
            }

            #endregion // ITableBinaryFormatDestination
        }
        /// <summary>
        /// Receives the 3D data table: AddColumn gathers the column names, SetOrder and
        /// SetDimension give the layout, and ReadData creates the pagers and streams each line into
        /// them. SetDimension must come before SetNumberOfDataElements and ReadData, since both use
        /// the sizes.
        /// </summary>
        private class ModelData : IArray3DBinaryFormatDestination, ITableBinaryFormatDestination
        {
            internal List<string> ColumnNames { get; set; }
            internal Array3DBinaryFormat.Array3DOrder Order { get; set; }
            internal uint XSize { get; set; }
            internal uint YSize { get; set; }
            internal uint ZSize { get; set; }
            CreateVoxels voxelCreate;
            AddDataToVoxels voxelAddData;

            #region Constructors
            public ModelData(CreateVoxels createVoxel, AddDataToVoxels addData)
            {
                ColumnNames = new List<string>();
                this.voxelCreate = createVoxel;
                this.voxelAddData = addData;
            }

            #endregion

            #region IArray3DBinaryFormatDestination Members

            public void SetOrder(Array3DBinaryFormat.Array3DOrder order)
            {
                Order = order;
            }

            public void SetDimension(uint xCount, uint yCount, uint zCount)
            {
                XSize = xCount;
                YSize = yCount;
                ZSize = zCount;
            }

            /// <summary>
            /// The table destination is this same object, so the table calls land on the members
            /// below.
            /// </summary>
            public ITableBinaryFormatDestination Data
            {
                get { return this; }
            }

            #endregion // IArray3DBinaryFormatDestination

            #region ITableBinaryFormatDestination

            public void SetNumberOfDataElements(uint numberOfDataElements)
            {
                // Counts above the number of cells are rejected.
                if (numberOfDataElements > (XSize * YSize * ZSize))
                {
                    throw new SerializationException(Resources.ExceptionMessages.INCORRECT_NUMBER_OF_DATA_ELEMENTS);
                }
            }

            public void AddColumn(string name, BinaryFormat.IxritraBinaryType type)
            {
                if (type != BinaryFormat.IxritraBinaryType.F64)
                {
                    throw new SerializationException(Resources.ExceptionMessages.ONLY_TYPE_DOUBLE_IS_SUPPORTED);
                }

                ColumnNames.Add(name);
            }

            public void ReadData(BinaryReader reader)
            {
                // The pagers are created here, once all columns are known, giving one pager per
                // column.
                voxelCreate(ColumnNames.ToArray());

                uint size1, size2, size3;
                // Maps the file order to loop sizes: size1 is the first, fastest-varying axis and
                // size3 the slowest. For ZYX, size1 is ZSize and size3 is XSize. Unknown orders
                // throw before any callback receives data.
                switch (Order)
                {
                    case Array3DBinaryFormat.Array3DOrder.XYZ:
                        size1 = XSize;
                        size2 = YSize;
                        size3 = ZSize;
                        break;

                    case Array3DBinaryFormat.Array3DOrder.XZY:
                        size1 = XSize;
                        size2 = ZSize;
                        size3 = YSize;
                        break;

                    case Array3DBinaryFormat.Array3DOrder.YXZ:
                        size1 = YSize;
                        size2 = XSize;
                        size3 = ZSize;
                        break;

                    case Array3DBinaryFormat.Array3DOrder.YZX:
                        size1 = YSize;
                        size2 = ZSize;
                        size3 = XSize;
                        break;

                    case Array3DBinaryFormat.Array3DOrder.ZXY:
                        size1 = ZSize;
                        size2 = XSize;
                        size3 = YSize;
                        break;

                    case Array3DBinaryFormat.Array3DOrder.ZYX:
                        size1 = ZSize;
                        size2 = YSize;
                        size3 = XSize;
                        break;

                    default:
                        throw new InvalidOperationException(Resources.ExceptionMessages.UNKNOWN_ARRAY_ORDER);
                }

                // One buffer per column is reused for every line, so the callback must use the
                // values before it returns.
                double[][] arrays = new double[ColumnNames.Count][];
                for (int i = 0; i < ColumnNames.Count; i++)
                {
                    arrays[i] = new double[size1];
                }

                // Values are interleaved: for each cell, one double per column arrives in column
                // order. With XYZ, sizes 3, 2 and 2, and two columns, each line reads 6 doubles
                // and the callback runs 4 times.
                for (uint index3 = 0; index3 < size3; index3++)
                {
                    for (uint index2 = 0; index2 < size2; index2++)
                    {
                        for (uint index1 = 0; index1 < size1; index1++)
                        {
                            for (uint index = 0; index < ColumnNames.Count; index++)
                            {
                                arrays[index][index1] = reader.ReadDouble();
                            }
                        }
                        voxelAddData(index2, index3, arrays);
                    }
                }
            }

            #endregion // ITableBinaryFormatDestination
        }

        /// <summary>
        /// Receives the topography grid: column names are not kept, only the F64 type is checked,
        /// and rows go to the grid callbacks.
        /// </summary>
        private class ModelTopography : IArray2DBinaryFormatDestination, ITableBinaryFormatDestination
        {
            internal List<string> GridName { get; set; }
            internal Array2DBinaryFormat.Array2DOrder Order { get; set; }
            internal uint XSize { get; set; }
            internal uint YSize { get; set; }
            CreateGrid gridCreate;
            AddDataToGrid gridAddData;
            #region Constructors
            public ModelTopography(CreateGrid createGrid, AddDataToGrid addData)
            {
                this.gridCreate = createGrid;
                this.gridAddData = addData;
            }
            #endregion
            #region IArray2DBinaryFormatDestination Members

            public void SetOrder(Array2DBinaryFormat.Array2DOrder order)
            {
                Order = order;
            }

            public void SetDimension(uint xCount, uint yCount)
            {
                XSize = xCount;
                YSize = yCount;
            }

            public ITableBinaryFormatDestination Data2D
            {
                // Right now the grids are always written in XY order, which is what this assumes
                get { return this; }
            }

            #endregion // IArray2DBinaryFormatDestination

            #region ITableBinaryFormatDestination

            public void SetNumberOfDataElements(uint numberOfDataElements)
            {
                // The grid must be complete, with exactly X times Y entries.
                if (numberOfDataElements != (XSize * YSize))
                {
                    throw new SerializationException(Resources.ExceptionMessages.INCORRECT_NUMBER_OF_DATA_ELEMENTS);
                }
            }

            public void AddColumn(string name, BinaryFormat.IxritraBinaryType type)
            {
                if (type != BinaryFormat.IxritraBinaryType.F64)
                {
                    throw new SerializationException(Resources.ExceptionMessages.ONLY_TYPE_DOUBLE_IS_SUPPORTED);
                }
            }

            public void ReadData(BinaryReader reader)
            {
                // The grid pager is created before the first row so AddTopographyToPager has a
                // target.
                gridCreate();
                // Right now the grids are always written in XY order, which is what this assumes
                double[] row = new double[XSize];
                // Rows run along X for each Y index, and the same row buffer is refilled for each
                // one.
                for (uint index2 = 0; index2 < YSize; index2++)
                {
                    for (uint index1 = 0; index1 < XSize; index1++)
                    {
                        row[index1] = reader.ReadDouble();
                    }
                    gridAddData(index2, row);
                }
            }

            #endregion // ITableBinaryFormatDestination
        }
        #endregion // Model parsing classes
    }
}
