/*
 * Receives a 3D array's axis order and three dimensions, and its cell values as a table.
 */
namespace Ixritra.Voxi.Serialization
{
  public interface IArray3DBinaryFormatDestination
  {
    void SetOrder(Array3DBinaryFormat.Array3DOrder order);

    void SetDimension(uint xCount, uint yCount, uint zCount);

    ITableBinaryFormatDestination Data { get; }
  }
}
