/*
 * Groups what a model is written from: parameters, cell spacing, 2D topography and 3D data.
 */
namespace Ixritra.Voxi.Serialization
{
  public interface IModelBinaryFormatSource
  {
    IParameterBinaryFormatSource Parameters { get; }
    ITableBinaryFormatSource CellSpacing { get; }
    IArray2DBinaryFormatSource Topography { get; }
    IArray3DBinaryFormatSource Data { get; }
  }
}
