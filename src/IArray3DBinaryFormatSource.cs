/*
 * Supplies a 3D array's three dimensions, axis order and cell values as one table.
 */
namespace Ixritra.Voxi.Serialization
{
  public interface IArray3DBinaryFormatSource
  {
    uint XCount { get; }
    uint YCount { get; }
    uint ZCount { get; }

    Array3DBinaryFormat.Array3DOrder Order { get; }

    ITableBinaryFormatSource Data { get; }
  }
}
