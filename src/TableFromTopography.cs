/*
 * Exposes a paged 2D topography grid both as a 2D array source and as its own single-column F64
 * table. Data2D returns this same object, so the array and its table read one grid. WriteData goes
 * through the grid one Y row at a time. It reads each row into a REAL vector and writes its values
 * as F64, giving all X values of row 0, then row 1, and so on.
 */
using System;
using System.IO;

using Ixritra.Core;
using Ixritra.GX.Controls.Helpers;

namespace Ixritra.Voxi.Serialization
{
  [Translation("core", "GX/Voxi")]
  public class TableFromTopography : NoTranslateClass, IArray2DBinaryFormatSource, ITableBinaryFormatSource
  {
    private const uint ColumnCount = 1;
    private const BinaryFormat.IxritraBinaryType ColumnType = BinaryFormat.IxritraBinaryType.F64;
    private string ColumnName;

    private IPager topography;

    public TableFromTopography(IPager topography)
    {
      ColumnName = _n("topography");
      this.topography = topography;
    }

    #region IArray2DBinaryFormatSource Members

    public uint XCount2D
    {
      get { return (uint)topography.CountX; }
    }

    public uint YCount2D
    {
      get { return (uint)topography.CountY; }
    }

    public Array2DBinaryFormat.Array2DOrder Order2D
    {
      get { return Array2DBinaryFormat.Array2DOrder.XY;}
    }

    public ITableBinaryFormatSource Data2D
    {
      get { return this; }
    }

    #endregion

    #region ITableBinaryFormatSource Members

    public uint NumberOfDataElements
    {
      // The row count is the cell count: a 100 by 50 grid gives 5000 rows, multiplied as int and
      // then cast to uint.
      get { return (uint)(topography.CountX*topography.CountY); }
    }

    public uint NumberOfColumns
    {
      get { return ColumnCount; }
    }

    public string GetColumnName(uint index)
    {
      if (index != 0)
      {
        throw new ArgumentOutOfRangeException();
      }

      return "Topography";
    }

    public BinaryFormat.IxritraBinaryType GetColumnType(uint index)
    {
      if (index != 0)
      {
        throw new ArgumentOutOfRangeException();
      }

      return ColumnType;
    }

    public void WriteData(BinaryWriter writer)
    {
      if (writer == null)
      {
        throw new ArgumentNullException();
      }

      // One vector is reused for every row and disposed after the last one.
      using (IVector vector = Vector.Create(Ixritra.Core.Data.DataType.REAL))
      {
        for (int y = 0; y < topography.CountY; y++)
        {
          topography.ReadX(y, 0, vector);
          double[] dataArray = vector.GetDoubleArray();

          foreach (double data in dataArray)
          {
            BinaryFormat.WriteValue(writer, BinaryFormat.IxritraBinaryType.F64, data);
          }
        }
      }
    }

    #endregion
  }
}
