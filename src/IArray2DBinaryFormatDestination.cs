/*
 * Receives a 2D array's axis order and dimensions, and its cell values as a table.
 */
namespace Ixritra.Voxi.Serialization
{
  public interface IArray2DBinaryFormatDestination
  {
    void SetOrder(Array2DBinaryFormat.Array2DOrder order);

    void SetDimension(uint xCount, uint yCount);

    ITableBinaryFormatDestination Data2D { get; }
  }
}
