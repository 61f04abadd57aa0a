/*
 * Merges several voxel files that share one grid into a single model source for a binary writer.
 * It exposes grid parameters, cell spacing, topography and interleaved cell data through the
 * source interfaces it implements. The constructor runs a fixed sequence: read optional
 * parameters, derive column names, open each voxel, check each later voxel against the first one's
 * coordinate system, origin and cell sizes, convert sizes and origin to metres, then attach or
 * build a topography grid. Several interface properties return this same object, so parameter, 2D
 * and 3D readers all draw on the same fields. Dispose releases the opened voxels, the cloned
 * coordinate system and a topography built here.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using Ixritra.Core;
using Ixritra.Core.Data;
using Ixritra.Voxi.Data;
using Ixritra.Voxi.Serialization.Resources;
using System.Globalization;
using IxritraBinaryType = Ixritra.Voxi.Serialization.BinaryFormat.IxritraBinaryType;

namespace Ixritra.Voxi.Serialization
{
	internal class ModelFromVoxelCollection : IModelBinaryFormatSource, IDisposable, IParameterBinaryFormatSource, ITableBinaryFormatSource, IArray2DBinaryFormatSource, IArray3DBinaryFormatSource
	{
		/// <summary>
		/// Element strike and dip stay at 0 and 90 unless the parameters dictionary overrides them.
		/// </summary>
		float elem_strike = 0.0f;
		float elem_dip = 90;
		double[] cellSizesX;
		double[] cellSizesY;
		double[] cellSizesZ;
		double originX;
		double originY;
		double originZ;
		/// <summary>
		/// Holds one voxel per source file, in the order given; each voxel becomes one data column
		/// and lines up with columnNames and columnTypes by index.
		/// </summary>
		List<IVoxel> voxels = new List<IVoxel>();
		List<string> columnNames = new List<string>();
		List<IxritraBinaryType> columnTypes = new List<IxritraBinaryType>();
		ICoordinateSystem coordinateSystem;
		/// <summary>
		/// Set only when a GEOFLD parameter is supplied; it raises the parameter count from 12 to
		/// 15 and the global parameter count from 0 to 3.
		/// </summary>
		bool magneticInversion = false;
		int physicalType = 0;
		int numberOfParameters = 0;
		float GEOFLD = 0.0f;
		float GEO_INCL;
		float GEO_DECL;
		/// <summary>
		/// Owned here only when GetDefaultTopography built it; disposeTopography marks that case,
		/// so a pager passed in by the caller is not disposed.
		/// </summary>
		IPager topography = null;
		bool disposeTopography = false;

		/// <summary>
		/// Parameters and column names are loaded before the try, so a failure there opens nothing
		/// that needs releasing; a later failure disposes whatever was opened and rethrows.
		/// Topography comes last because the default grid is sized from the cell arrays and filled
		/// through the coordinate system, both of which are set only by ValidateVoxels.
		/// </summary>
		public ModelFromVoxelCollection(IEnumerable<string> sourceFilenames, Dictionary<string, string> parameters, Dictionary<string, string> columnNamesReference, IPager topography)
		{
			LoadParameters (parameters);
			LoadColumnNames (sourceFilenames, columnNamesReference);
            try
            {
                LoadVoxels(sourceFilenames);
                FailIfNoVoxels();
                ValidateVoxels();
                ConvertVoxelUnitsToMeters();
                numberOfParameters = voxels.Count;
                if (topography == null)
                {
                    IPager topog = GetDefaultTopography(sourceFilenames.First());
                    disposeTopography = true;
                    LoadTopography(topog);
                }
                else
                {
                    LoadTopography(topography);
                }
            }
            catch (Exception)
            {
                this.Dispose();
                throw;
            }
		}

		void LoadParameters(Dictionary<string, string> parameters)
		{
			if (parameters != null)
			{
				foreach (KeyValuePair<string, string> keyValue in parameters)
				{
					AssignValues (keyValue.Key, keyValue.Value);
				}
			}
		}

		void LoadColumnNames(IEnumerable<string> sourceFilenames, Dictionary<string, string> columnNamesReference)
		{
			foreach (string sourceFilename in sourceFilenames)
			{
				// Falls back to the file name without extension when there is no mapping, no entry
				// or an empty entry, e.g. "data/density.vox" gives "density".
				if (columnNamesReference == null || !columnNamesReference.ContainsKey(sourceFilename) || string.IsNullOrEmpty (columnNamesReference [sourceFilename]))
				{
					columnNames.Add (Path.GetFileNameWithoutExtension (sourceFilename));
				}
				else
				{
					columnNames.Add (columnNamesReference [sourceFilename]);
				}
			}
		}

		void LoadTopography(IPager pager)
        {
            if (pager != null)
            {
                // Topography is sampled at cell corners, so a grid of 10 by 8 cells needs an 11 by
                // 9 pager. A null pager leaves topography null.
                if (pager.CountX != cellSizesX.Length + 1 || pager.CountY != cellSizesY.Length + 1)
                    throw new ArgumentException("Topography pager must be sized one larger than the number of X and Y cells");
                topography = pager;
            }
        }

		void LoadVoxels(IEnumerable<string> sourceFilenames)
		{
			foreach (string sourceFilename in sourceFilenames) 
			{
				voxels.Add (Voxel.Open(sourceFilename));
			}
		}

		void FailIfNoVoxels()
		{
			if (voxels.Count == 0) throw new ArgumentException();
		}

		void ValidateVoxels()
		{
			// The first voxel sets the reference coordinate system, origin and sizes, and each
			// later voxel must match them exactly or an ArgumentException ends construction. These
			// checks run before unit conversion, so every comparison uses source units.
			for (int i = 0; i < voxels.Count; i++)
			{
				IVoxel voxel = voxels [i];
				IxritraBinaryType type = voxel.DataType;
				columnTypes.Add (type);
				Point3D origin = voxel.Origin;
				double[] sizesX = voxel.CellSizesX;
				double[] sizesY = voxel.CellSizesY;
				double[] sizesZ = voxel.CellSizesZ;
				// Each voxel's coordinate system is disposed here; the first one is cloned so the
				// reference outlives this block.
				using (ICoordinateSystem coordinateReference = voxel.GetCoordinateSystem ()) 
				{
					if (i == 0)
					{
						InitializeCoordinateSystemOriginCountsAndSizes (coordinateReference, origin.X, origin.Y, origin.Z, sizesX, sizesY, sizesZ);
					}
					else
					{
						FailOnCoordinateSystemOrOriginOrCountOrSizeMismatch (coordinateReference, origin.X, origin.Y, origin.Z, sizesX, sizesY, sizesZ);
					}
				}
			}
		}

		void InitializeCoordinateSystemOriginCountsAndSizes (ICoordinateSystem _coordinateSystem, double oX, double oY, double oZ, double[] sizesX, double[] sizesY, double[] sizesZ)
		{
			coordinateSystem = _coordinateSystem.Clone ();
			// The voxel origin is taken as a cell centre, and subtracting half the first cell
			// gives the lower corner, e.g. a centre of 105 with 10-unit cells gives 100.
			originX = oX - 0.5 * sizesX [0];
			originY = oY - 0.5 * sizesY [0];
			originZ = ConvertVoxelZOriginToModelZOrigin (oZ, sizesZ);

			// The arrays are kept by reference, and ConvertVoxelUnitsToMeters later rewrites them
			// in place.
			cellSizesX = sizesX;
			cellSizesY = sizesY;
			cellSizesZ = sizesZ;
		}

		/// <summary>
		/// Moves from the first cell's centre to the far end of the stack: half of the first cell
		/// plus every remaining cell, e.g. oZ 0 with heights [10, 20, 30] gives 0 + 5 + 20 + 30 =
		/// 55.
		/// </summary>
		double ConvertVoxelZOriginToModelZOrigin (double oZ, double[] sizesZ)
		{
			double modelZOrigin = oZ;

			// accounts for difference between bottom of model as stored by geoscience and Ixritra
			modelZOrigin += 0.5 * sizesZ [0];
			for (int i = 1; i < sizesZ.Length; i++)
				modelZOrigin += sizesZ [i];

			return modelZOrigin;
		}

		void ConvertVoxelUnitsToMeters ()
		{
			// Uses the first voxel's coordinate system for every value; the later voxels were
			// required to match it, so one conversion covers all columns.
			foreach (int i in Enumerable.Range(0, cellSizesX.Length))
			{
				cellSizesX[i] = coordinateSystem.ConvertValueToUnit ("m", cellSizesX[i]);
			}
			foreach (int i in Enumerable.Range(0, cellSizesY.Length))
			{
				cellSizesY[i] = coordinateSystem.ConvertValueToUnit ("m", cellSizesY[i]);
			}
			foreach (int i in Enumerable.Range(0, cellSizesZ.Length))
			{
				cellSizesZ[i] = coordinateSystem.ConvertValueToUnit ("m", cellSizesZ[i]);
			}
			originX = coordinateSystem.ConvertValueToUnit ("m", originX);
			originY = coordinateSystem.ConvertValueToUnit ("m", originY);
			originZ = coordinateSystem.ConvertValueToUnit ("m", originZ);
		}

		void FailOnCoordinateSystemOrOriginOrCountOrSizeMismatch (ICoordinateSystem _coordinateSystem, double oX, double oY, double oZ, double[] sizesX, double[] sizesY, double[] sizesZ)
		{
			// Every comparison uses exact floating-point equality, so an origin or size that
			// differs in its last bit still rejects the file.
			if (!coordinateSystem.IsExactlySameAs(_coordinateSystem)) throw new ArgumentException ();
			if (!ArraysAreEqual(cellSizesX, sizesX)) throw new ArgumentException ();
			if (!ArraysAreEqual(cellSizesY, sizesY)) throw new ArgumentException ();
			if (!ArraysAreEqual(cellSizesZ, sizesZ)) throw new ArgumentException ();
			if (originX != oX - 0.5 * sizesX [0]) throw new ArgumentException ();
			if (originY != oY - 0.5 * sizesY [0]) throw new ArgumentException ();
			if (originZ != ConvertVoxelZOriginToModelZOrigin(oZ, sizesZ)) throw new ArgumentException ();
		}

		bool ArraysAreEqual(double[] a, double[] b)
		{
			if (a.Length != b.Length) return false;
			for (int i = 0; i < a.Length; i++)
				if (a [i] != b [i])
					return false;
			return true;
		}

		public void Dispose ()
		{
			// Each resource is nulled after release, so a second call releases nothing again; the
			// null checks also cover a constructor that failed partway.
			if (topography != null && disposeTopography)
			{
				topography.Dispose ();
				topography = null;
			}
			if (voxels != null)
			{
				foreach (IVoxel voxel in voxels)
				{
					voxel.Dispose ();
				}
				voxels = null;
			}
			if (coordinateSystem != null) 
			{
				coordinateSystem.Dispose ();
				coordinateSystem = null;
			}
		}

		float ParseSingle (string key, string value)
		{
			float valueSingle;
			// Invariant culture with NumberStyles.Any means "1.5" parses the same under any
			// locale, and a failure reports both the key and the value.
			if (!float.TryParse (value, NumberStyles.Any, CultureInfo.InvariantCulture, out valueSingle))
			{
				throw new ArgumentException (string.Format ("Error interpreting parameter {0}: {1}", key, value));
			}
			return valueSingle;
		}

		void AssignValues (string key, string value)
		{
			if (key == Resources.Parameters.VOXEL_PARAMETER_PHYSTYPE)
			{
				// Uses int.Parse with the current culture, so bad input raises FormatException
				// rather than the ArgumentException from ParseSingle.
				physicalType = int.Parse (value);
			}
			else if (key == Resources.Parameters.VOXEL_PARAMETER_ELEMDIP)
			{
				elem_dip = ParseSingle (key, value);
			}
			else if (key == Resources.Parameters.VOXEL_PARAMETER_ELEMSTRIKE)
			{
				elem_strike = ParseSingle (key, value);
			}
			else if (key == Resources.Parameters.VOXEL_PARAMETER_GEOFLD)
			{
				// GEOFLD alone turns on the magnetic parameters; inclination and declination stay
				// 0 unless they are also given.
				magneticInversion = true;
				GEOFLD = ParseSingle (key, value);
			}
			else if (key == Resources.Parameters.VOXEL_PARAMETER_GEODECL)
			{
				GEO_DECL = ParseSingle (key, value);
			}
			else if (key == Resources.Parameters.VOXEL_PARAMETER_GEOINCL)
			{
				GEO_INCL = ParseSingle (key, value);
			}
			else
			{
				// Nothing to do: ignoring unknown parameter
			}
		}

		#region IModelBinaryFormatSource implementation

		public IParameterBinaryFormatSource Parameters {get {return this;}}

		/// <summary>
		/// Builds a new table on each access from the cell sizes, which are already in metres.
		/// </summary>
		public ITableBinaryFormatSource CellSpacing {get {return new TableFromVoxelCollectionCells (cellSizesX, cellSizesY, cellSizesZ);}}

		public IArray2DBinaryFormatSource Topography {get {return new TableFromTopography(topography);}}

        IPager GetDefaultTopography(string fileName)
        {
            int countX;
            int countY;
            double maxZ;

            using (var voxel = Voxel.Open(fileName))
            {
                countX = voxel.SizeX;
                countY = voxel.SizeY;
                maxZ = voxel.Volume.MaxZ;
            }

            var result = Pager.Create(DataType.Double, countX + 1, countY + 1, 1);
            // The default surface is flat at the voxel's maximum Z converted to metres, and it is
            // one larger than the cell counts in X and Y to pass the check in LoadTopography.
            result.Fill(coordinateSystem.ConvertValueToUnit("m", maxZ));
            return result;
        }

		public IArray3DBinaryFormatSource Data {get {return this;}}

		#endregion

		#region IParameterBinaryFormatSource implementation
		/// <summary>
		/// 12 grid parameters, plus 3 magnetic ones when GEOFLD was given.
		/// </summary>
		public uint NumberOfParameters
		{
			get
			{
				if (magneticInversion)
					return 15;
				return 12;
			}
		}

		/// <summary>
		/// The index order here must match GetParameterType and GetParameterValue; indexes 12 to 14
		/// are reached only when NumberOfParameters is 15.
		/// </summary>
		public string GetParameterName (uint parameterIndex)
		{
			if (parameterIndex == 0) return Resources.Parameters.VOXEL_PARAMETER_NUMELEMENTS;
			if (parameterIndex == 1) return Resources.Parameters.VOXEL_PARAMETER_NUMEASTELEMENTS;
			if (parameterIndex == 2) return Resources.Parameters.VOXEL_PARAMETER_NUMNORTHELEMENTS;
			if (parameterIndex == 3) return Resources.Parameters.VOXEL_PARAMETER_NUMVERTICALELEMENTS;
			if (parameterIndex == 4) return Resources.Parameters.VOXEL_PARAMETER_PHYSTYPE;
			if (parameterIndex == 5) return Resources.Parameters.VOXEL_PARAMETER_NPAR;
			if (parameterIndex == 6) return Resources.Parameters.VOXEL_PARAMETER_NPARGLOBAL;
			if (parameterIndex == 7) return Resources.Parameters.VOXEL_PARAMETER_ELEMSTRIKE;
			if (parameterIndex == 8) return Resources.Parameters.VOXEL_PARAMETER_ELEMDIP;
			if (parameterIndex == 9) return Resources.Parameters.VOXEL_PARAMETER_ORIGINX;
			if (parameterIndex == 10) return Resources.Parameters.VOXEL_PARAMETER_ORIGINY;
			if (parameterIndex == 11) return Resources.Parameters.VOXEL_PARAMETER_ORIGINZ;
			if (parameterIndex == 12) return Resources.Parameters.VOXEL_PARAMETER_GEOFLD;
			if (parameterIndex == 13) return Resources.Parameters.VOXEL_PARAMETER_GEOINCL;
			if (parameterIndex == 14) return Resources.Parameters.VOXEL_PARAMETER_GEODECL;
			throw new ApplicationException ();
		}

		public IxritraBinaryType GetParameterType (uint parameterIndex)
		{
			if (parameterIndex == 0) return IxritraBinaryType.S32;
			if (parameterIndex == 1) return IxritraBinaryType.S32;
			if (parameterIndex == 2) return IxritraBinaryType.S32;
			if (parameterIndex == 3) return IxritraBinaryType.S32;
			if (parameterIndex == 4) return IxritraBinaryType.S32;
			if (parameterIndex == 5) return IxritraBinaryType.S32;
			if (parameterIndex == 6) return IxritraBinaryType.S32;
			if (parameterIndex == 7) return IxritraBinaryType.F32;
			if (parameterIndex == 8) return IxritraBinaryType.F32;
			if (parameterIndex == 9) return IxritraBinaryType.F64;
			if (parameterIndex == 10) return IxritraBinaryType.F64;
			if (parameterIndex == 11) return IxritraBinaryType.F64;
			if (parameterIndex == 12) return IxritraBinaryType.F32;
			if (parameterIndex == 13) return IxritraBinaryType.F32;
			if (parameterIndex == 14) return IxritraBinaryType.F32;
			throw new ApplicationException ();
		}

		/// <summary>
		/// Each boxed value must match its declared type: int for S32, float for F32 and double for
		/// F64, so originX goes out as a double.
		/// </summary>
		public object GetParameterValue (uint parameterIndex)
		{
			if (parameterIndex == 0) return (int)NumberOfDataElements;
			if (parameterIndex == 1) return (int)XCount;
			if (parameterIndex == 2) return (int)YCount;
			if (parameterIndex == 3) return (int)ZCount;
			if (parameterIndex == 4) return physicalType;
			if (parameterIndex == 5) return numberOfParameters;
			// The global parameter count is 3 for a magnetic inversion and 0 otherwise.
			if (parameterIndex == 6)
			{
				if (magneticInversion)
					return 3;
				return 0;
			}
			if (parameterIndex == 7) return elem_strike;
			if (parameterIndex == 8) return elem_dip;
			if (parameterIndex == 9) return originX;
			if (parameterIndex == 10) return originY;
			if (parameterIndex == 11) return originZ;
			if (parameterIndex == 12) return GEOFLD;
			if (parameterIndex == 13) return GEO_INCL;
			if (parameterIndex == 14) return GEO_DECL;
			throw new ApplicationException ();
		}
		#endregion

		#region IArray2DBinaryFormatSource implementation

		/// <summary>
		/// Corner counts: one more than the cell count, matching the topography pager.
		/// </summary>
		public uint XCount2D {get {return (uint)this.cellSizesX.Length + 1;}}

		public uint YCount2D {get {return (uint)this.cellSizesY.Length + 1;}}

		public Array2DBinaryFormat.Array2DOrder Order2D {get {return Array2DBinaryFormat.Array2DOrder.XY;}}

		ITableBinaryFormatSource IArray2DBinaryFormatSource.Data2D {get {return this;}}

		#endregion

		#region IArray3DBinaryFormatSource implementation

		public uint XCount {get {return (uint)this.cellSizesX.Length;}}

		public uint YCount {get {return (uint)this.cellSizesY.Length;}}

		public uint ZCount {get {return (uint)this.cellSizesZ.Length;}}

		/// <summary>
		/// ZYX order means Z varies fastest, which matches the loop nesting in WriteData.
		/// </summary>
		public Array3DBinaryFormat.Array3DOrder Order {get {return Array3DBinaryFormat.Array3DOrder.ZYX;}}

		ITableBinaryFormatSource IArray3DBinaryFormatSource.Data {get {return this;}}

		#endregion

		#region ITableBinaryFormatSource implementation
		public uint NumberOfDataElements
		{
			get 
			{
				return CountValidItemsInVoxel ();
			}
		}

		/// <summary>
		/// Counts the non-dummy cells of the first voxel only.
		/// </summary>
		uint CountValidItemsInVoxel ()
		{
			if (voxels.Count == 0) return 0;
			using (IStatistics stats = voxels[0].GetStatistics ())
			{
				return (uint)stats.NonDummyCount;
			}
		}

		public uint NumberOfColumns
		{
			get 
			{
				return (uint)voxels.Count;
			}
		}

		public string GetColumnName (uint columnIndex)
		{
			return columnNames [(int)columnIndex];
		}

		public IxritraBinaryType GetColumnType (uint columnIndex)
		{
			return columnTypes[(int)columnIndex];
		}

		/// <summary>
		/// Supports only F64 columns; any other type throws before a value is written. For each X
		/// and Y it reads the Z column of every voxel, then writes z by z, interleaving the voxels:
		/// with voxels a and b and two Z cells it writes a[0], b[0], a[1], b[1].
		/// </summary>
		public void WriteData (BinaryWriter writer)
		{
			IPager[] pagers = new IPager[voxels.Count];
			IVector[] vectors = new IVector[voxels.Count];
			double[][] doubleArrays = new double[voxels.Count][];
			try
			{
				for (int i = 0; i < voxels.Count; i++)
				{
					if (columnTypes [i] != IxritraBinaryType.F64)
					{
						// not supported in Voxel without modifying header
						throw new NotImplementedException ();
					}

					pagers [i] = voxels [i].GetPager ();
					vectors [i] = Vector.Create (DataType.Double);
				}

				for (int x = 0; x < XCount; x++)
				{
					for (int y = 0; y < YCount; y++)
					{
						for (int i = 0; i < voxels.Count; i++)
						{
							pagers [i].ReadZ (x, y, vectors [i]);
							doubleArrays [i] = vectors [i].GetDoubleArray ();
						}
						for (int z = 0; z < ZCount; z++)
						{
							for (int i = 0; i < voxels.Count; i++)
							{
								writer.Write (doubleArrays[i][z]);
							}						
						}
					}
				}
			}
			finally
			{
				// Disposes the pagers and vectors that were created, even when the type check
				// throws partway through setup.
				for (int i = 0; i < voxels.Count; i++)
				{
					if (pagers [i] != null)
						pagers [i].Dispose ();
					if (vectors [i] != null)
						vectors [i].Dispose ();
				}
			}
		}
		#endregion
	}
}
