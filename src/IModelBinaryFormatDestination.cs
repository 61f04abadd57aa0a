/*
 * Groups what a model is read into: parameters, a cell spacing table, 2D topography and 3D data.
 */
namespace Ixritra.Voxi.Serialization
{
  public interface IModelBinaryFormatDestination
  {
    IParameterBinaryFormatDestination Parameters { get; }
    ITableBinaryFormatDestination CellSpacing { get; }
    IArray2DBinaryFormatDestination Topography { get; }
    IArray3DBinaryFormatDestination Data { get; }
  }
}
