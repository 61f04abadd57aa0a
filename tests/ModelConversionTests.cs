/*
 * Converts voxel files to the binary model format and back through Conversion, checking units,
 * origins, value orders, names, topography and the inputs that are refused. Export tests write
 * small voxel text files with WriteVoxel and read the model back into a ModelCollector. Import
 * tests write a TestModel with ModelBinaryFormat and read the resulting voxels with Voxel.Open and
 * Values. TestModel and ModelCollector implement the format's source and destination interfaces,
 * so a test controls every part of the model written and can inspect every part read.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using Ixritra.Core;
using Ixritra.Voxi.Data;
using Xunit;

namespace Ixritra.Voxi.Serialization.Tests
{
  public class ModelConversionTests : IDisposable
  {
    /// <summary>
    /// xUnit builds a new instance per test, so each test writes into its own fresh directory, and
    /// Dispose deletes that directory with its files.
    /// </summary>
    private readonly string directory = Directory.CreateTempSubdirectory().FullName;

    public void Dispose()
    {
      Directory.Delete(directory, true);
    }

    /// <summary>
    /// A 2x2x2 voxel file in the documented format, valued base + x + 10y + 100z.
    /// </summary>
    private string WriteVoxel(string name, string units, string origin, string cellsX, double valueBase)
    {
      string path = Path.Combine(directory, name + ".ixritra_voxel");
      // With X fastest, then Y, then Z, index i maps to x = i % 2, y = i / 2 % 2 and z = i / 4.
      // For example, i = 5 is x 1, y 0, z 1 and holds base + 101.
      var values = Enumerable.Range(0, 8).Select(i => valueBase + i % 2 + 10 * (i / 2 % 2) + 100 * (i / 4));
      File.WriteAllText(path, string.Join("\n", "UNITS " + units, "ORIGIN " + origin, "CELLSX " + cellsX, "CELLSY 20 20",
        "CELLSZ 10 20", "TYPE REAL", "VALUES", string.Join(" ", values)));
      return path;
    }

    private static ModelCollector ReadModel(Stream stream)
    {
      var model = new ModelCollector();
      // The writer leaves the stream at its end, so it is rewound before reading.
      stream.Position = 0;
      ModelBinaryFormat.ReadModel(stream, model);
      return model;
    }

    [Fact]
    public void VoxelSetInFeetExportsToAModelInMetres()
    {
      // Both voxels share units, origin and cell sizes. Their values differ only by 0.5.
      string density = WriteVoxel("density", "ft", "105 210 -495", "10 10", 0);
      string susceptibility = WriteVoxel("susc", "ft", "105 210 -495", "10 10", 0.5);
      var parameters = new Dictionary<string, string> { { "PHYSTYPE", "2" }, { "ELEMDIP", "45" }, { "GEOFLD", "50000" }, { "GEOINCL", "60" }, { "GEODECL", "-5.5" } };
      var stream = new MemoryStream();
      // Only the density file is given a column name; the other column comes back named after its
      // file name without the extension. No topography is passed.
      Conversion.ModelFromIxritraVoxelSet(new[] { density, susceptibility }, stream, parameters, new Dictionary<string, string> { { density, "DENS" } }, null);

      var model = ReadModel(stream);
      var tables = model.Tables;
      Assert.Equal(stream.Length, stream.Position);
      // Comparing boxed objects also pins each parameter's type: counts are ints, the angles and
      // field values floats, and the origins doubles. A right number of another type fails. The
      // origin is the model's corner and top: X 105 - 10/2 = 100, Y 210 - 20/2 = 200, Z -495 -
      // 10/2 + (10 + 20) = -470, each then times 0.3048 from feet to metres. ELEMSTRIKE was not
      // given and comes back 0, and NPAR is 2, one per voxel.
      Assert.Equal(new object[] { 8, 2, 2, 2, 2, 2, 3, 0f, 45f, 100 * 0.3048, 200 * 0.3048, -470 * 0.3048, 50000f, 60f, -5.5f },
        new[] { "NUMELEMENTS", "NUMEASTELEMENTS", "NUMNORTHELEMENTS", "NUMVERTICALELEMENTS", "PHYSTYPE", "NPAR", "NPARGLOBAL",
          "ELEMSTRIKE", "ELEMDIP", "ORIGINX", "ORIGINY", "ORIGINZ", "GEOFLD", "GEOINCL", "GEODECL" }.Select(name => model.Parameters.ListOfParameters[name]));
      // The cell spacing is one column holding the X sizes, then Y, then Z, each converted from
      // feet.
      Assert.Equal(new[] { 10, 10, 20, 20, 10, 20 }.Select(size => size * 0.3048), tables[0].Column(0));
      // With no topography passed, all (2 + 1) x (2 + 1) = 9 topography values sit at the model's
      // top, -470 ft in metres.
      Assert.Equal(Enumerable.Repeat(-470 * 0.3048, 9), tables[1].Column(0));
      Assert.Equal(new[] { "DENS", "susc" }, tables[2].Names);
      // Z fastest, then Y, then X.
      Assert.Equal(new[] { 0.0, 100, 10, 110, 1, 101, 11, 111 }, tables[2].Column(0));
      // For example, the second value, 100, is cell x 0, y 0, z 1. The second column is the
      // susceptibility voxel, 0.5 above density in every cell.
      Assert.Equal(tables[2].Column(0).Select(value => value + 0.5), tables[2].Column(1));
    }

    [Fact]
    public void CallersTopographyIsWrittenAndMustBeOneLargerThanTheCells()
    {
      string voxel = WriteVoxel("density", "m", "5 10 5", "10 10", 0);
      // The cells are 2 x 2 in X and Y, so a 3 x 3 topography is one larger each way. Filled with
      // 7, all 9 of its values must come back as 7.
      using (IPager topography = Pager.Create(Ixritra.Core.Data.DataType.REAL, 3, 3, 1))
      {
        topography.Fill(7);
        var stream = new MemoryStream();
        Conversion.ModelFromIxritraVoxelSet(new[] { voxel }, stream, null, null, topography);
        Assert.Equal(9, ReadModel(stream).Tables[1].Rows.Count(row => (double)row[0] == 7));
      }
      // A 2 x 2 topography, the same size as the cells, is refused.
      using (IPager topography = Pager.Create(Ixritra.Core.Data.DataType.REAL, 2, 2, 1))
      {
        Assert.Throws<ArgumentException>(() => Conversion.ModelFromIxritraVoxelSet(new[] { voxel }, new MemoryStream(), null, null, topography));
      }
    }

    [Theory]
    [InlineData("5 10 5", "10 12")]
    [InlineData("6 10 5", "10 10")]
    public void VoxelsThatDifferInCellSizesOrOriginAreRefused(string origin, string cellsX)
    {
      // In one case the second voxel differs only in its X cell sizes (10 12), in the other only
      // in its origin X (6); both sets are refused.
      var voxels = new[] { WriteVoxel("a", "m", "5 10 5", "10 10", 0), WriteVoxel("b", "m", origin, cellsX, 0) };
      Assert.Throws<ArgumentException>(() => Conversion.ModelFromIxritraVoxelSet(voxels, new MemoryStream()));
    }

    private static MemoryStream WriteModel(TestModel model)
    {
      var stream = new MemoryStream();
      ModelBinaryFormat.WriteModel(stream, model);
      stream.Position = 0;
      return stream;
    }

    /// <summary>
    /// The voxels are written in the given units. Each result file is named after its column plus
    /// the suffix, as in DENS_r1.ixritra_voxel.
    /// </summary>
    private ModelResult[] Import(TestModel model, string units)
    {
      ICoordinateSystem system = CoordinateSystem.Create();
      system.SetGXFStrings("", "", "", units, "");
      return Conversion.ModelToIxritraVoxelSet(WriteModel(model), directory, "_r1", system);
    }

    /// <summary>
    /// Reads row y = 0 of each layer z, X fastest. As every TestModel has one Y cell, this gives
    /// all cells, in (x, z) order (0,0), (1,0), (0,1), (1,1).
    /// </summary>
    private static double[] Values(string path)
    {
      using (IVoxel voxel = Voxel.Open(path))
      using (IPager pager = voxel.GetPager())
      using (IVector vector = Vector.Create(Ixritra.Core.Data.DataType.REAL))
      {
        var values = new List<double>();
        for (int z = 0; z < pager.CountZ; z++)
        {
          pager.ReadX(0, z, vector);
          values.AddRange(vector.GetDoubleArray());
        }
        return values.ToArray();
      }
    }

    [Fact]
    public void ModelImportsToVoxelFilesInTheGivenUnits()
    {
      var model = new TestModel(new[] { "DENS" }, (column, x, z) => x + 10 * z);
      ModelResult[] results = Import(model, "ft");

      Assert.Equal("DENS", results.Single().resultType);
      Assert.Equal(Path.Combine(directory, "DENS_r1.ixritra_voxel"), results[0].fileName);
      using (IVoxel voxel = Voxel.Open(results[0].fileName))
      {
        // The voxel origin is the centre of the first cell, in feet. X is 100 + 10/2 = 105 and Y
        // is 200 + 5/2 = 202.5. Z is 50 - (4 + 6) + 4/2 = 42: the model's top, less its full
        // height, plus half the voxel's first Z cell. Multiplying back by 0.3048 and rounding
        // hides the floating-point error of the round trip.
        Assert.Equal(new[] { 105, 202.5, 42 }, new[] { voxel.Origin.X, voxel.Origin.Y, voxel.Origin.Z }.Select(v => Math.Round(v * 0.3048, 9)));
        Assert.Equal(new[] { 10 / 0.3048, 20 / 0.3048 }, voxel.CellSizesX);
        Assert.Equal(new[] { 4 / 0.3048, 6 / 0.3048 }, voxel.CellSizesZ);
      }
      // The model's x + 10z comes back with x fastest, then z.
      Assert.Equal(new[] { 0.0, 1, 10, 11 }, Values(results[0].fileName));
    }

    [Fact]
    public void ModelIsReadInTheOrdersItWasWrittenIn()
    {
      // XYZ makes TestModel write x fastest instead of z. The imported values must still match the
      // ZYX case, so the reader has to follow the order that was written.
      var model = new TestModel(new[] { "DENS" }, (column, x, z) => x + 10 * z) { Order = Array3DBinaryFormat.Array3DOrder.XYZ, Order2D = Array2DBinaryFormat.Array2DOrder.YX };
      var read = ReadModel(WriteModel(model));
      Assert.Equal(Array2DBinaryFormat.Array2DOrder.YX, read.Order2D);
      Assert.Equal(Array3DBinaryFormat.Array3DOrder.XYZ, read.Order);
      Assert.Equal(new[] { 0.0, 1, 10, 11 }, Values(Import(model, "m").Single().fileName));
    }

    [Fact]
    public void ThreeColumnModelAlsoGivesMagnetizationVoxels()
    {
      // MX, MY and MZ are 3, 4 and 12 but for a dummy MX in the last cell; the field points down.
      var model = new TestModel(new[] { "MX", "MY", "MZ" }, (column, x, z) => x + z == 2 && column == 0 ? Ixritra.Core.Data.Dummy.Double : new[] { 3.0, 4, 12 }[column]);
      // These are floats, so TestModel types them as F32.
      model.Parameters.Add("MAG_INCL", 90f);
      model.Parameters.Add("MAG_DECL", 0f);
      ModelResult[] results = Import(model, "m");

      // The three derived voxels follow the three columns, in this order.
      Assert.Equal(new[] { "MX", "MY", "MZ", "Ampl_Magnetization", "Eproj_Magnetization", "Eperp_Magnetization" }, results.Select(r => r.resultType));
      double dummy = Ixritra.Core.Data.Dummy.Double;
      // The amplitude is sqrt(3² + 4² + 12²) = 13. The cell with a dummy MX, last in Values order,
      // is dummy in each derived voxel.
      Assert.Equal(new[] { 13, 13, 13, dummy }, Values(results[3].fileName).Select(v => Math.Round(v, 9)));
      // The projection on a field pointing straight down equals MZ, 12.
      Assert.Equal(new[] { 12, 12, 12, dummy }, Values(results[4].fileName).Select(v => Math.Round(v, 9)));
      // The perpendicular part is sqrt(13² - 12²) = 5.
      Assert.Equal(new[] { 5, 5, 5, dummy }, Values(results[5].fileName).Select(v => Math.Round(v, 9)));
    }

    [Fact]
    public void ModelWithTheWrongCellSpacingCountOrAFloatColumnIsRefused()
    {
      var model = new TestModel(new[] { "DENS" }, (column, x, z) => 1);
      // Three Z spacings against a ZCount of 2 must be refused on import.
      model.SizesZ = new[] { 4.0, 6, 8 };
      var error = Assert.Throws<SerializationException>(() => Import(model, "m"));
      Assert.Equal("Incorrect number of elements in Cell Spacing table. Three columns of type double are expected.", error.Message);

      // An F32 data column is refused; only F64 is read.
      model = new TestModel(new[] { "DENS" }, (column, x, z) => 1) { ColumnType = BinaryFormat.IxritraBinaryType.F32 };
      error = Assert.Throws<SerializationException>(() => Import(model, "m"));
      Assert.Equal("Only type double is supported.", error.Message);
    }
  }

  /// <summary>
  /// A 2x1x2 model as an inversion writes it: origin 100, 200, 50 (the top), cells 10 and 20 in X,
  /// 5 in Y, 4 and 6 in Z; a column's value at (x, z) comes from the given function. The values
  /// are stored in Order, ZYX or XYZ, and a flat 3x2 topography in Order2D.
  /// </summary>
  public class TestModel : IModelBinaryFormatSource, IArray2DBinaryFormatSource, IArray3DBinaryFormatSource, ITableBinaryFormatSource
  {
    public Dictionary<string, object> Parameters = new Dictionary<string, object> { { "ORIGINX", 100.0 }, { "ORIGINY", 200.0 }, { "ORIGINZ", 50.0 } };
    public double[] SizesZ = { 4, 6 };
    public BinaryFormat.IxritraBinaryType ColumnType = BinaryFormat.IxritraBinaryType.F64;
    private readonly string[] columns;
    private readonly Func<int, int, int, double> value;

    public TestModel(string[] columns, Func<int, int, int, double> value)
    {
      this.columns = columns;
      this.value = value;
    }

    IParameterBinaryFormatSource IModelBinaryFormatSource.Parameters
    {
      // Each parameter's binary type follows its boxed type: a float gives F32, anything else F64.
      get { return new ParameterFromDictionary<object>(Parameters, Parameters.ToDictionary(p => p.Key, p => p.Value is float ? BinaryFormat.IxritraBinaryType.F32 : BinaryFormat.IxritraBinaryType.F64)); }
    }
    /// <summary>
    /// The single Y size of 5 matches YCount 1.
    /// </summary>
    public ITableBinaryFormatSource CellSpacing { get { return new TableFromVoxelCollectionCells(new[] { 10.0, 20 }, new[] { 5.0 }, SizesZ); } }
    public IArray2DBinaryFormatSource Topography { get { return this; } }
    public Array2DBinaryFormat.Array2DOrder Order2D { get; set; }
    /// <summary>
    /// The topography grid is one larger than the cells in X and Y: 3 x 2 for 2 x 1 cells.
    /// </summary>
    public uint XCount2D { get { return 3; } }
    public uint YCount2D { get { return 2; } }
    /// <summary>
    /// A new pager is all dummy, so the topography given holds only dummy values.
    /// </summary>
    public ITableBinaryFormatSource Data2D { get { return new TableFromTopography(Pager.Create(Ixritra.Core.Data.DataType.REAL, 3, 2, 1)); } }
    public IArray3DBinaryFormatSource Data { get { return this; } }
    public uint XCount { get { return 2; } }
    public uint YCount { get { return 1; } }
    public uint ZCount { get { return 2; } }
    public Array3DBinaryFormat.Array3DOrder Order { get; set; } = Array3DBinaryFormat.Array3DOrder.ZYX;
    ITableBinaryFormatSource IArray3DBinaryFormatSource.Data { get { return this; } }
    /// <summary>
    /// There are four elements, from 2 x 1 x 2 cells.
    /// </summary>
    public uint NumberOfDataElements { get { return 4; } }
    public uint NumberOfColumns { get { return (uint)columns.Length; } }
    public string GetColumnName(uint columnIndex) { return columns[columnIndex]; }
    public BinaryFormat.IxritraBinaryType GetColumnType(uint columnIndex) { return ColumnType; }

    /// <summary>
    /// Writes element by element, with all columns of one element together. In ZYX, z runs fastest
    /// and element i is x = i / 2, z = i % 2. In XYZ, x runs fastest and element i is x = i % 2, z
    /// = i / 2. For example, i = 1 is (0, 1) in ZYX and (1, 0) in XYZ.
    /// </summary>
    public void WriteData(BinaryWriter writer)
    {
      for (int i = 0; i < 4; i++)
        for (int column = 0; column < columns.Length; column++)
          writer.Write(Order == Array3DBinaryFormat.Array3DOrder.ZYX ? value(column, i / 2, i % 2) : value(column, i % 2, i / 2));
    }
  }

  /// <summary>
  /// Keeps a model as it is read: its parameters, the orders of its two arrays, and its cell
  /// spacing, topography and data tables.
  /// </summary>
  public class ModelCollector : IModelBinaryFormatDestination, IArray2DBinaryFormatDestination, IArray3DBinaryFormatDestination
  {
    public ParameterToDictionary<object> Parameters = new ParameterToDictionary<object>();
    /// <summary>
    /// Index 0 takes the cell spacing, 1 the topography and 2 the data, as the properties below
    /// route them.
    /// </summary>
    public TableCollector[] Tables = { new TableCollector(), new TableCollector(), new TableCollector() };
    public Array2DBinaryFormat.Array2DOrder Order2D;
    public Array3DBinaryFormat.Array3DOrder Order;

    IParameterBinaryFormatDestination IModelBinaryFormatDestination.Parameters { get { return Parameters; } }
    public ITableBinaryFormatDestination CellSpacing { get { return Tables[0]; } }
    public IArray2DBinaryFormatDestination Topography { get { return this; } }
    public IArray3DBinaryFormatDestination Data { get { return this; } }
    public ITableBinaryFormatDestination Data2D { get { return Tables[1]; } }
    ITableBinaryFormatDestination IArray3DBinaryFormatDestination.Data { get { return Tables[2]; } }
    public void SetOrder(Array2DBinaryFormat.Array2DOrder order) { Order2D = order; }
    public void SetOrder(Array3DBinaryFormat.Array3DOrder order) { Order = order; }
    /// <summary>
    /// The dimensions are ignored; the tests check only the tables and the orders.
    /// </summary>
    public void SetDimension(uint xCount, uint yCount) { }
    public void SetDimension(uint xCount, uint yCount, uint zCount) { }
  }
}
