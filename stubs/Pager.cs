// Stand-in for the platform SDK's pagers (Ixritra.Core): a 3D grid of doubles held in memory,
// X fastest, then Y, then Z. Pager.Math hands the expressions on to NCalc.
using System;
using System.Collections.Generic;
using System.Linq;
using Ixritra.Core.Data;
using NCalc;

namespace Ixritra.Core
{
  public interface IPager : IDisposable
  {
    int CountX { get; }
    int CountY { get; }
    int CountZ { get; }
    void ReadX(int y, int z, IVector vector);
    void WriteX(int y, int z, IVector vector);
    void WriteY(int x, int z, IVector vector);
    void ReadZ(int x, int y, IVector vector);
    void WriteZ(int x, int y, IVector vector);
    void Fill(double value);
  }

  public static class Pager
  {
    /// <summary>
    /// A grid of the given size, every cell dummy.
    /// </summary>
    public static IPager Create(DataType type, int countX, int countY, int countZ)
    {
      return new Grid(type, countX, countY, countZ);
    }

    public static IPager CreateSimilarTo(IPager pager)
    {
      return new Grid(((Grid)pager).Type, pager.CountX, pager.CountY, pager.CountZ);
    }

    /// <summary>
    /// Runs the statements "NAME = expression;" in order, cell by cell, over the named pagers. A
    /// cell where a pager that the expression names is dummy gets the dummy. Besides NCalc's own
    /// functions, CLIP(x, min, max) clamps x, a DUMMY bound meaning no bound.
    /// </summary>
    public static void Math(Dictionary<string, IPager> pagers, string command)
    {
      var statements = new List<(Grid Target, Expression Expression, (string Name, Grid Grid)[] Inputs)>();
      foreach (string statement in command.Split(';').Select(s => s.Trim()).Where(s => s.Length > 0))
      {
        int equals = statement.IndexOf('=');
        Expression expression = new Expression(statement.Substring(equals + 1).Trim(), ExpressionOptions.IgnoreCaseAtBuiltInFunctions);
        expression.Parameters["DUMMY"] = Dummy.Double;
        expression.Functions["CLIP"] = args =>
        {
          double value = Convert.ToDouble(args.Evaluate(0));
          double min = Convert.ToDouble(args.Evaluate(1));
          double max = Convert.ToDouble(args.Evaluate(2));
          if (min != Dummy.Double && value < min)
            return min;
          if (max != Dummy.Double && value > max)
            return max;
          return value;
        };
        statements.Add(((Grid)pagers[statement.Substring(0, equals).Trim()], expression,
          expression.GetParameterNames().Where(pagers.ContainsKey).Select(name => (name, (Grid)pagers[name])).ToArray()));
      }

      Grid first = (Grid)pagers.Values.First();
      for (int cell = 0; cell < first.Cells.Length; cell++)
      {
        foreach (var statement in statements)
        {
          foreach (var input in statement.Inputs)
          {
            statement.Expression.Parameters[input.Name] = input.Grid.Cells[cell];
          }
          bool dummy = statement.Inputs.Any(input => input.Grid.Cells[cell] == Dummy.Double);
          statement.Target.Cells[cell] = dummy ? Dummy.Double : Convert.ToDouble(statement.Expression.Evaluate());
        }
      }
    }

    internal class Grid : IPager
    {
      internal Grid(DataType type, int countX, int countY, int countZ)
      {
        Type = type;
        CountX = countX;
        CountY = countY;
        CountZ = countZ;
        Cells = Enumerable.Repeat(Dummy.Double, countX * countY * countZ).ToArray();
      }

      internal DataType Type { get; private set; }
      internal double[] Cells { get; private set; }
      public int CountX { get; private set; }
      public int CountY { get; private set; }
      public int CountZ { get; private set; }

      private int Index(int x, int y, int z)
      {
        return x + CountX * (y + CountY * z);
      }

      private void Read(IVector vector, int count, Func<int, int> index)
      {
        vector.SetDoubleArray(Enumerable.Range(0, count).Select(i => Cells[index(i)]).ToArray());
      }

      private void Write(IVector vector, int count, Func<int, int> index)
      {
        double[] values = vector.GetDoubleArray();
        for (int i = 0; i < count; i++)
        {
          Cells[index(i)] = values[i];
        }
      }

      public void ReadX(int y, int z, IVector vector)
      {
        Read(vector, CountX, x => Index(x, y, z));
      }

      public void WriteX(int y, int z, IVector vector)
      {
        Write(vector, CountX, x => Index(x, y, z));
      }

      public void WriteY(int x, int z, IVector vector)
      {
        Write(vector, CountY, y => Index(x, y, z));
      }

      public void ReadZ(int x, int y, IVector vector)
      {
        Read(vector, CountZ, z => Index(x, y, z));
      }

      public void WriteZ(int x, int y, IVector vector)
      {
        Write(vector, CountZ, z => Index(x, y, z));
      }

      public void Fill(double value)
      {
        Cells = Enumerable.Repeat(value, Cells.Length).ToArray();
      }

      public void Dispose()
      {
      }
    }
  }
}
