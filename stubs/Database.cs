// Stand-in for the platform SDK's survey database (Ixritra.Core, Ixritra.Core.Interface.Voxi). A
// database is a plain text file (see the README): its channels, then each line with its fid start,
// fid increment and one row of values per fiducial. Every channel spans all the rows of a line.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Ixritra.Core.Data;
using Ixritra.Core.Interface.Voxi;
using Ixritra.Voxi.Serialization;

namespace Ixritra.Core.Interface.Voxi
{
  public interface IChannel
  {
    string Name { get; }
    BinaryFormat.IxritraBinaryType Type { get; }
    string GetUnits();
  }
}

namespace Ixritra.Core
{
  public interface ILine : IDisposable
  {
    string Name { get; }
  }

  public interface ILineList : IDisposable, IEnumerable<ILine>
  {
    ILine this[int index] { get; }
  }

  public interface IChannelList : IDisposable, IEnumerable<IChannel>
  {
    IChannel this[int index] { get; }
    void SetDecimals(int decimals);
  }

  public interface IDatabase : IDisposable
  {
    ILineList GetLines();
    IChannelList GetChannels();
    int GetDataLength(ILine line, IChannel channel);
    void ReadData(IEnumerable<ILine> lines, IList<IChannel> channels, Database.ReadDataVector callback);
    IChannelList CreateChannels(List<KeyValuePair<string, DataType>> channels);
    ILine GetLine(string name);
    void WriteData(ILine line, IChannel channel, IVector vector, double fidStart, double fidIncrement);
  }

  public static class Database
  {
    public delegate void ReadDataVector(ILine line, IList<IChannel> channels, IList<IVector> vectors,
      double fidStart, double fidIncrement, int length);

    public static IDatabase OpenReadOnly(string path)
    {
      return new TextDatabase(path, false);
    }

    /// <summary>
    /// The database is saved back to its file when disposed.
    /// </summary>
    public static IDatabase Open(string path)
    {
      return new TextDatabase(path, true);
    }

    private class Channel : IChannel
    {
      public string Name { get; set; }
      public DataType DataType { get; set; }
      public string Units { get; set; }
      public int? Decimals { get; set; }
      public BinaryFormat.IxritraBinaryType Type { get { return DataType.ToBinaryType(); } }

      public string GetUnits()
      {
        return Units;
      }
    }

    private class Line : ILine
    {
      public string Name { get; set; }
      public double FidStart { get; set; }
      public double FidIncrement { get; set; }
      public int Length { get; set; }
      public Dictionary<IChannel, double[]> Values = new Dictionary<IChannel, double[]>();

      /// <summary>
      /// The channel's values on this line, dummies where it has none.
      /// </summary>
      public double[] GetValues(IChannel channel)
      {
        double[] values;
        Values.TryGetValue(channel, out values);
        return Enumerable.Range(0, Length).Select(i => values != null && i < values.Length ? values[i] : Dummy.Double).ToArray();
      }

      public void Dispose()
      {
      }
    }

    private class LineList : List<ILine>, ILineList
    {
      public LineList(IEnumerable<ILine> lines) : base(lines)
      {
      }

      public void Dispose()
      {
      }
    }

    private class ChannelList : List<IChannel>, IChannelList
    {
      public ChannelList(IEnumerable<IChannel> channels) : base(channels)
      {
      }

      public void SetDecimals(int decimals)
      {
        foreach (Channel channel in this)
        {
          channel.Decimals = decimals;
        }
      }

      public void Dispose()
      {
      }
    }

    private class TextDatabase : IDatabase
    {
      private readonly string path;
      private readonly bool save;
      private readonly List<Channel> channels = new List<Channel>();
      private readonly List<Line> lines = new List<Line>();

      public TextDatabase(string path, bool save)
      {
        this.path = path;
        this.save = save;
        Line line = null;
        List<double[]> rows = new List<double[]>();
        foreach (string[] tokens in DataTypes.ReadTokens(path))
        {
          if (tokens[0] == "CHANNEL")
          {
            channels.Add(new Channel
            {
              Name = tokens[1],
              DataType = (DataType)Enum.Parse(typeof(DataType), tokens[2]),
              Units = tokens.Length > 3 && tokens[3] != "-" ? tokens[3] : "",
              Decimals = tokens.Length > 4 ? int.Parse(tokens[4]) : (int?)null,
            });
          }
          else if (tokens[0] == "LINE")
          {
            AddRows(line, rows);
            line = new Line { Name = tokens[1], FidStart = DataTypes.ParseValue(tokens[2]), FidIncrement = DataTypes.ParseValue(tokens[3]) };
            lines.Add(line);
          }
          else
          {
            rows.Add(tokens.Select(DataTypes.ParseValue).ToArray());
          }
        }
        AddRows(line, rows);
      }

      private void AddRows(Line line, List<double[]> rows)
      {
        if (line == null)
        {
          return;
        }
        line.Length = rows.Count;
        for (int c = 0; c < channels.Count; c++)
        {
          line.Values[channels[c]] = rows.Select(row => c < row.Length ? row[c] : Dummy.Double).ToArray();
        }
        rows.Clear();
      }

      public ILineList GetLines()
      {
        return new LineList(lines);
      }

      public IChannelList GetChannels()
      {
        return new ChannelList(channels);
      }

      public int GetDataLength(ILine line, IChannel channel)
      {
        return ((Line)line).Length;
      }

      /// <summary>
      /// Calls back once per line, with one vector per channel in the channel's type.
      /// </summary>
      public void ReadData(IEnumerable<ILine> readLines, IList<IChannel> readChannels, ReadDataVector callback)
      {
        foreach (Line line in readLines)
        {
          List<IVector> vectors = new List<IVector>();
          foreach (Channel channel in readChannels)
          {
            IVector vector = Vector.Create(channel.DataType);
            vector.SetDoubleArray(line.GetValues(channel));
            vectors.Add(vector);
          }
          callback(line, readChannels, vectors, line.FidStart, line.FidIncrement, line.Length);
          vectors.ForEach(vector => vector.Dispose());
        }
      }

      /// <summary>
      /// Creates each channel not yet there and gives all of them in the order asked.
      /// </summary>
      public IChannelList CreateChannels(List<KeyValuePair<string, DataType>> newChannels)
      {
        List<IChannel> result = new List<IChannel>();
        foreach (KeyValuePair<string, DataType> newChannel in newChannels)
        {
          Channel channel = channels.FirstOrDefault(c => c.Name == newChannel.Key);
          if (channel == null)
          {
            channel = new Channel { Name = newChannel.Key, DataType = newChannel.Value, Units = "" };
            channels.Add(channel);
          }
          result.Add(channel);
        }
        return new ChannelList(result);
      }

      public ILine GetLine(string name)
      {
        Line line = lines.FirstOrDefault(l => l.Name == name);
        if (line == null)
        {
          line = new Line { Name = name };
          lines.Add(line);
        }
        return line;
      }

      /// <summary>
      /// Stores the values from the line's first row on. A line keeps one fid start and increment:
      /// an empty line takes the ones given, a line with rows must already have them.
      /// </summary>
      public void WriteData(ILine iline, IChannel channel, IVector vector, double fidStart, double fidIncrement)
      {
        Line line = (Line)iline;
        double[] values = vector.GetDoubleArray();
        if (line.Length == 0)
        {
          line.FidStart = fidStart;
          line.FidIncrement = fidIncrement;
        }
        else if (line.FidStart != fidStart || line.FidIncrement != fidIncrement)
        {
          throw new ArgumentException("The stand-in database keeps one fid start and increment per line.");
        }
        line.Length = Math.Max(line.Length, values.Length);
        line.Values[channel] = values;
      }

      public void Dispose()
      {
        if (!save)
        {
          return;
        }
        List<string> text = new List<string>();
        foreach (Channel channel in channels)
        {
          text.Add(string.Join(" ", "CHANNEL", channel.Name, channel.DataType.Name(), channel.Units.Length > 0 ? channel.Units : "-", channel.Decimals).TrimEnd());
        }
        foreach (Line line in lines)
        {
          text.Add(string.Join(" ", "LINE", line.Name, DataTypes.FormatValue(line.FidStart), DataTypes.FormatValue(line.FidIncrement)));
          double[][] values = channels.Select(line.GetValues).ToArray();
          for (int i = 0; i < line.Length; i++)
          {
            text.Add(string.Join(" ", values.Select(v => DataTypes.FormatValue(v[i]))));
          }
        }
        File.WriteAllLines(path, text);
      }
    }
  }
}
