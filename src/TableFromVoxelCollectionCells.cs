/*
 * Packs a voxel model's cell sizes along X, Y and Z into one single-column F64 table. The
 * constructor rejects any axis that has no cells or a size of zero or less. It keeps only
 * references to the three lists. WriteData writes all X sizes, then all Y sizes, then all Z sizes,
 * so a reader needs each axis count to split the column back apart.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;

using Ixritra.Core;
using Ixritra.GX.Controls.Helpers;
using Ixritra.Voxi.Serialization.Resources;

namespace Ixritra.Voxi.Serialization
{
  [Translation("core", "GX/Voxi")]
  public class TableFromVoxelCollectionCells : NoTranslateClass, ITableBinaryFormatSource
  {
    private const uint ColumnCount = 1;
    private const BinaryFormat.IxritraBinaryType ColumnType = BinaryFormat.IxritraBinaryType.F64;
    private string ColumnName;

    private IList<double> sizeX;
    private IList<double> sizeY;
    private IList<double> sizeZ;

    public TableFromVoxelCollectionCells(IList<double> sizeX, IList<double> sizeY, IList<double> sizeZ)
    {
      ColumnName = _n("cellsize");

      // Emptiness is checked on all three axes before any size values are checked.
      if (sizeX.Count < 1)
      {
        throw new ArgumentException(ExceptionMessages.INVALID_CELL_COUNT);
      }
      if (sizeY.Count < 1)
      {
        throw new ArgumentException(ExceptionMessages.INVALID_CELL_COUNT);
      }
      if (sizeZ.Count < 1)
      {
        throw new ArgumentException(ExceptionMessages.INVALID_CELL_COUNT);
      }

      if (sizeX.Any(d => d <= 0))
      {
        throw new ArgumentException(ExceptionMessages.INVALID_CELL_SIZE);
      }
      if (sizeY.Any(d => d <= 0))
      {
        throw new ArgumentException(ExceptionMessages.INVALID_CELL_SIZE);
      }
      if (sizeZ.Any(d => d <= 0))
      {
        throw new ArgumentException(ExceptionMessages.INVALID_CELL_SIZE);
      }

      // The lists are kept by reference, so later changes by the caller alter the counts and the
      // written values.
      this.sizeX = sizeX;
      this.sizeY = sizeY;
      this.sizeZ = sizeZ;
    }

    #region ITableBinaryFormatSource Members

    public uint NumberOfDataElements
    {
      // Rows are the sum of the axis counts, not their product: 10, 20 and 5 cells give 35 rows.
      get { return (uint)(sizeX.Count + sizeY.Count + sizeZ.Count); }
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
      return ColumnName;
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

      // The X, Y, Z order must stay fixed, because the single column has no marker of where one
      // axis ends.
      WriteSizes(writer, sizeX);
      WriteSizes(writer, sizeY);
      WriteSizes(writer, sizeZ);
    }

    private void WriteSizes(BinaryWriter writer, IList<double> sizes)
    {
      foreach (double size in sizes)
      {
        BinaryFormat.WriteValue(writer, BinaryFormat.IxritraBinaryType.F64, size);
      }
    }
    #endregion
  }
}
