/*
 * Serializable records for one line's run of rows, holding its name, row count, starting fiducial
 * and fiducial step; DataIndexList wraps them for XML index files.
 */
using System;

namespace Ixritra.Voxi.Serialization
{
  [Serializable]
  public class DataIndex
  {
    public String LineName;
    public int Length;
    public double FidStart;
    public double FidIncrement;

    public DataIndex()
    {
    }

    public DataIndex(String lineName, int length, double fidStart, double fidIncrement)
    {
      LineName = lineName;
      Length = length;
      FidStart = fidStart;
      FidIncrement = fidIncrement;
    }
  }

  [Serializable]
  public class DataIndexList
  {
    public DataIndex[] Indexes;
  }
}
