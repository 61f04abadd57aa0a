// Stand-in for the platform SDK's data vectors (Ixritra.Core). A vector keeps its values as
// doubles and hands them out in its own type.
using System;
using Ixritra.Core.Data;

namespace Ixritra.Core
{
  public interface IVector : IDisposable
  {
    DataType Type { get; }
    void SetLength(int length);
    void SetDoubleArray(double[] values);
    double[] GetDoubleArray();
    object GetDataArray();
  }

  public static class Vector
  {
    public static IVector Create(DataType type)
    {
      return new DataVector(type);
    }

    private class DataVector : IVector
    {
      private double[] values = new double[0];

      public DataVector(DataType type)
      {
        Type = type;
      }

      public DataType Type { get; private set; }

      /// <summary>
      /// Keeps the values that fit; new places hold the dummy.
      /// </summary>
      public void SetLength(int length)
      {
        int old = values.Length;
        Array.Resize(ref values, length);
        for (int i = old; i < length; i++)
        {
          values[i] = Dummy.Double;
        }
      }

      /// <summary>
      /// Copies the array, whose length becomes the vector's.
      /// </summary>
      public void SetDoubleArray(double[] array)
      {
        values = (double[])array.Clone();
      }

      public double[] GetDoubleArray()
      {
        return (double[])values.Clone();
      }

      /// <summary>
      /// A new double[], float[] or int[] after the vector's type, dummies mapped to that type's
      /// dummy.
      /// </summary>
      public object GetDataArray()
      {
        switch (Type)
        {
          case DataType.FLOAT:
            // The double dummy narrows to the float dummy.
            return Array.ConvertAll(values, v => (float)v);
          case DataType.INTEGER:
            return Array.ConvertAll(values, v => v == Dummy.Double ? Dummy.Integer : (int)v);
          default:
            return GetDoubleArray();
        }
      }

      public void Dispose()
      {
      }
    }
  }
}
