// Stand-in for the platform SDK's value types (Ixritra.Core.Data).
namespace Ixritra.Core.Data
{
  /// <summary>
  /// The platform's value types. DOUBLE and Double are other names of REAL.
  /// </summary>
  public enum DataType
  {
    REAL,
    FLOAT,
    INTEGER,
    DOUBLE = REAL,
    Double = REAL,
  }

  /// <summary>
  /// The "no value" constants: finite values that no real datum takes, so callers compare them
  /// with ==.
  /// </summary>
  public static class Dummy
  {
    public const double Double = -1.0E32;
    internal const int Integer = int.MinValue;
  }
}

namespace Ixritra.Core
{
  using System;
  using System.Collections.Generic;
  using System.IO;
  using System.Linq;
  using Ixritra.Core.Data;
  using Ixritra.Voxi.Serialization;

  internal static class DataTypes
  {
    /// <summary>
    /// REAL gives F64, FLOAT F32 and INTEGER S32.
    /// </summary>
    internal static BinaryFormat.IxritraBinaryType ToBinaryType(this DataType type)
    {
      switch (type)
      {
        case DataType.FLOAT:
          return BinaryFormat.IxritraBinaryType.F32;
        case DataType.INTEGER:
          return BinaryFormat.IxritraBinaryType.S32;
        default:
          return BinaryFormat.IxritraBinaryType.F64;
      }
    }

    /// <summary>
    /// The type's name in the stand-in's text files.
    /// </summary>
    internal static string Name(this DataType type)
    {
      return type == DataType.REAL ? "REAL" : type.ToString();
    }

    /// <summary>
    /// A value of the stand-in's text files: "*" is the dummy.
    /// </summary>
    internal static double ParseValue(string token)
    {
      return token == "*" ? Dummy.Double : double.Parse(token, System.Globalization.CultureInfo.InvariantCulture);
    }

    internal static string FormatValue(double value)
    {
      return value == Dummy.Double ? "*" : value.ToString("R", System.Globalization.CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// The tokens of each line of a stand-in text file, blank lines and "#" comments left out.
    /// </summary>
    internal static IEnumerable<string[]> ReadTokens(string path)
    {
      return File.ReadAllLines(path).Select(text => text.Split((char[])null, StringSplitOptions.RemoveEmptyEntries))
        .Where(tokens => tokens.Length > 0 && !tokens[0].StartsWith("#"));
    }
  }
}
