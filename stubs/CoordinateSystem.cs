// Stand-in for the platform SDK's coordinate systems and points (Ixritra.Core). It keeps the GXF
// strings it is given and converts lengths between the units it knows (m, cm, km, ft); a new
// system is in metres.
using System;
using System.Collections.Generic;
using System.Linq;
using Ixritra.Core.Data;

namespace Ixritra.Core
{
  public interface ICoordinateSystem : IDisposable
  {
    void SetGXFStrings(string name, string datum, string projection, string units, string localDatum);
    double ConvertValueToUnit(string unit, double value);
    double ConvertValueFromUnit(string unit, double value);
    ICoordinateSystem Clone();
    bool IsExactlySameAs(ICoordinateSystem other);
  }

  public static class CoordinateSystem
  {
    /// <summary>
    /// Metres in one of each length unit the stand-in knows.
    /// </summary>
    private static readonly Dictionary<string, double> Metres = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase)
    {
      { "m", 1 }, { "cm", 0.01 }, { "km", 1000 }, { "ft", 0.3048 },
    };

    public static ICoordinateSystem Create()
    {
      return new GXFCoordinateSystem();
    }

    internal class GXFCoordinateSystem : ICoordinateSystem
    {
      private string[] strings = { "", "", "", "m", "" };

      internal string Units { get { return strings[3]; } }

      public void SetGXFStrings(string name, string datum, string projection, string units, string localDatum)
      {
        strings = new string[] { name, datum, projection, units, localDatum };
      }

      /// <summary>
      /// A value in this system's units into the unit, the dummy when either is unknown.
      /// </summary>
      public double ConvertValueToUnit(string unit, double value)
      {
        return Convert(Units, unit, value);
      }

      /// <summary>
      /// A value in the unit into this system's units, the dummy when either is unknown.
      /// </summary>
      public double ConvertValueFromUnit(string unit, double value)
      {
        return Convert(unit, Units, value);
      }

      private static double Convert(string fromUnit, string toUnit, double value)
      {
        double from, to;
        if (!Metres.TryGetValue(fromUnit, out from) || !Metres.TryGetValue(toUnit, out to))
        {
          return Dummy.Double;
        }
        return value * from / to;
      }

      public ICoordinateSystem Clone()
      {
        GXFCoordinateSystem clone = new GXFCoordinateSystem();
        clone.strings = (string[])strings.Clone();
        return clone;
      }

      public bool IsExactlySameAs(ICoordinateSystem other)
      {
        GXFCoordinateSystem system = other as GXFCoordinateSystem;
        return system != null && strings.SequenceEqual(system.strings);
      }

      public void Dispose()
      {
      }
    }
  }

  public class Point3D
  {
    public Point3D(double x, double y, double z)
    {
      X = x;
      Y = y;
      Z = z;
    }

    public double X { get; private set; }
    public double Y { get; private set; }
    public double Z { get; private set; }
  }
}
