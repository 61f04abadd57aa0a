/*
 * Collects a binary table through ITableBinaryFormatDestination: columns are appended in arrival
 * order and the row count is stored. ReadData needs both set first, then reads that many rows of
 * one value per column, in column order.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Ixritra.Voxi.Serialization;

namespace Ixritra.Voxi.Serialization.Tests
{
  /// <summary>
  /// A table destination that keeps the columns and every row's values.
  /// </summary>
  public class TableCollector : ITableBinaryFormatDestination
  {
    public List<string> Names = new List<string>();
    public List<BinaryFormat.IxritraBinaryType> Types = new List<BinaryFormat.IxritraBinaryType>();
    public List<object[]> Rows = new List<object[]>();
    private uint count;

    public void SetNumberOfDataElements(uint numberOfDataElements)
    {
      count = numberOfDataElements;
    }

    public void AddColumn(string name, BinaryFormat.IxritraBinaryType type)
    {
      Names.Add(name);
      Types.Add(type);
    }

    public void ReadData(BinaryReader reader)
    {
      for (uint i = 0; i < count; i++)
      {
        Rows.Add(Types.Select(type => reader.ReadValue(type)).ToArray());
      }
    }

    public double[] Column(int index)
    {
      // Unboxes each value as double, so this only suits columns read as doubles; the boxed int of
      // an S32 column throws InvalidCastException.
      return Rows.Select(row => (double)row[index]).ToArray();
    }
  }
}
