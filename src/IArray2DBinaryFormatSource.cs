/*
 * Supplies a 2D array's dimensions, axis order and cell values as a table.
 */
namespace Ixritra.Voxi.Serialization
{
  public interface IArray2DBinaryFormatSource
  {
    uint XCount2D { get; }
    uint YCount2D { get; }

    Array2DBinaryFormat.Array2DOrder Order2D { get; }

    ITableBinaryFormatSource Data2D { get; }
  }
}
