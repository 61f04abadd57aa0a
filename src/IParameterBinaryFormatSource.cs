/*
 * Exposes a parameter count and, by index, each parameter's name, binary type and value.
 */
namespace Ixritra.Voxi.Serialization
{
  public interface IParameterBinaryFormatSource
  {
    uint NumberOfParameters { get; }
    string GetParameterName(uint parameterIndex);
    BinaryFormat.IxritraBinaryType GetParameterType(uint parameterIndex);
    object GetParameterValue(uint parameterIndex);
  }
}
