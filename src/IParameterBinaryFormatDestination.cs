/*
 * Accepts each named parameter along with its binary type and value.
 */
namespace Ixritra.Voxi.Serialization
{
  public interface IParameterBinaryFormatDestination
  {
    void AddParameter(string name, BinaryFormat.IxritraBinaryType type, object value);
  }
}
