// Stand-in for the platform SDK's voxels (Ixritra.Core, Ixritra.Voxi.Data). A voxel is a plain
// text file (.ixritra_voxel, see the README): units, origin (the centre of the bottom cell (0,0,0)),
// cell sizes per axis, value type, then the values X fastest, then Y, then Z from the bottom.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Ixritra.Core;
using Ixritra.Core.Data;
using Ixritra.Voxi.Data;
using Ixritra.Voxi.Serialization;

namespace Ixritra.Voxi.Data
{
  public interface IVoxel : IDisposable
  {
    BinaryFormat.IxritraBinaryType DataType { get; }
    Point3D Origin { get; }
    double[] CellSizesX { get; }
    double[] CellSizesY { get; }
    double[] CellSizesZ { get; }
    int SizeX { get; }
    int SizeY { get; }
    Volume Volume { get; }
    ICoordinateSystem GetCoordinateSystem();
    IStatistics GetStatistics();
    IPager GetPager();
  }
}

namespace Ixritra.Core
{
  public interface IStatistics : IDisposable
  {
    int NonDummyCount { get; }
  }

  public class Volume
  {
    public double MaxZ { get; set; }
  }

  public static class Voxel
  {
    public static IVoxel Open(string path)
    {
      return new TextVoxel(path);
    }

    /// <summary>
    /// Writes the pager's values to a voxel file in the coordinate system's units.
    /// </summary>
    public static void Generate(string path, IPager pager, Point3D origin, double[] sizesX, double[] sizesY, double[] sizesZ, ICoordinateSystem coordinateSystem)
    {
      Pager.Grid grid = (Pager.Grid)pager;
      List<string> text = new List<string>();
      text.Add("UNITS " + ((CoordinateSystem.GXFCoordinateSystem)coordinateSystem).Units);
      text.Add(string.Join(" ", "ORIGIN", DataTypes.FormatValue(origin.X), DataTypes.FormatValue(origin.Y), DataTypes.FormatValue(origin.Z)));
      text.Add("CELLSX " + string.Join(" ", sizesX.Select(DataTypes.FormatValue)));
      text.Add("CELLSY " + string.Join(" ", sizesY.Select(DataTypes.FormatValue)));
      text.Add("CELLSZ " + string.Join(" ", sizesZ.Select(DataTypes.FormatValue)));
      text.Add("TYPE " + grid.Type.Name());
      text.Add("VALUES");
      for (int row = 0; row < grid.CountY * grid.CountZ; row++)
      {
        text.Add(string.Join(" ", grid.Cells.Skip(row * grid.CountX).Take(grid.CountX).Select(DataTypes.FormatValue)));
      }
      File.WriteAllLines(path, text);
    }

    private class Statistics : IStatistics
    {
      public int NonDummyCount { get; set; }

      public void Dispose()
      {
      }
    }

    private class TextVoxel : IVoxel
    {
      private readonly string units = "m";
      private readonly DataType type = Ixritra.Core.Data.DataType.REAL;
      private readonly Dictionary<string, double[]> numbers = new Dictionary<string, double[]>();
      private readonly List<double> values = new List<double>();

      public TextVoxel(string path)
      {
        bool inValues = false;
        foreach (string[] tokens in DataTypes.ReadTokens(path))
        {
          if (inValues)
            values.AddRange(tokens.Select(DataTypes.ParseValue));
          else if (tokens[0] == "VALUES")
            inValues = true;
          else if (tokens[0] == "UNITS")
            units = tokens[1];
          else if (tokens[0] == "TYPE")
            type = (DataType)Enum.Parse(typeof(DataType), tokens[1]);
          else
            numbers[tokens[0]] = tokens.Skip(1).Select(DataTypes.ParseValue).ToArray();
        }
        if (values.Count != SizeX * SizeY * SizeZ)
        {
          throw new InvalidDataException(string.Format("{0} holds {1} values for {2} cells.", path, values.Count, SizeX * SizeY * SizeZ));
        }
      }

      public BinaryFormat.IxritraBinaryType DataType { get { return type.ToBinaryType(); } }
      public Point3D Origin { get { return new Point3D(numbers["ORIGIN"][0], numbers["ORIGIN"][1], numbers["ORIGIN"][2]); } }
      public double[] CellSizesX { get { return (double[])numbers["CELLSX"].Clone(); } }
      public double[] CellSizesY { get { return (double[])numbers["CELLSY"].Clone(); } }
      public double[] CellSizesZ { get { return (double[])numbers["CELLSZ"].Clone(); } }
      public int SizeX { get { return numbers["CELLSX"].Length; } }
      public int SizeY { get { return numbers["CELLSY"].Length; } }
      public int SizeZ { get { return numbers["CELLSZ"].Length; } }

      /// <summary>
      /// The top is the origin, less half the first Z cell, plus all Z cells.
      /// </summary>
      public Volume Volume
      {
        get { return new Volume { MaxZ = Origin.Z - 0.5 * numbers["CELLSZ"][0] + numbers["CELLSZ"].Sum() }; }
      }

      public ICoordinateSystem GetCoordinateSystem()
      {
        ICoordinateSystem system = CoordinateSystem.Create();
        system.SetGXFStrings("", "", "", units, "");
        return system;
      }

      public IStatistics GetStatistics()
      {
        return new Statistics { NonDummyCount = values.Count(value => value != Dummy.Double) };
      }

      public IPager GetPager()
      {
        Pager.Grid grid = (Pager.Grid)Pager.Create(type, SizeX, SizeY, SizeZ);
        values.CopyTo(grid.Cells);
        return grid;
      }

      public void Dispose()
      {
      }
    }
  }
}
