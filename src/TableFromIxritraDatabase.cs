using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Xml.Serialization;

using Ixritra.Core;
using Ixritra.Core.Interface.Voxi;

namespace Ixritra.Voxi.Serialization
{
  internal class TableFromIxritraDatabase : ITableBinaryFormatSource
  {
    private IDatabase database;
    private ILineList lines;
    private List<IChannel> channels;
    private int dataLength;
    private Dictionary<string, string> overrideNames;
    private Stream indexStream;

    /// <param name="_database">database containing data to extract</param>
    /// <param name="_lines">lines of data to extract</param>
    /// <param name="_channels">channels to get data from</param>
    /// <param name="columnOverides">column override names from the channels passed in. This needs to be ordered like the others, meta stuff, then each type of data(currently fwd, rms, and residual). order does not matter between different types of data since the number of channels per type does not get passed along, so it cant be inferred who belongs witch type of data</param>
    /// <param name="_indexStream">a seekable stream where index stuff will be stored</param>
    public TableFromIxritraDatabase(IDatabase _database, ILineList _lines, IChannelList _channels,
      List<KeyValuePair<string, string>> columnOverides, Stream _indexStream)
    {
      InitializeVariables(_database, _lines, _channels, columnOverides, _indexStream);
    }

    private void GetDataLength()
    {
      // The row count is the sum over lines of the first channel's length, so every channel is
      // assumed to have the same length per line.
      dataLength = 0;
      if (channels.Count() > 0)
      {
        for (int i = 0; i < lines.Count(); i++)
        {
          dataLength += database.GetDataLength(lines[i], channels[0]);
        }
      }
    }

    /// <summary>
    /// Channels are kept in the order of the override list rather than the database list, and
    /// entries with an empty override name or no matching channel are dropped.
    /// </summary>
    private void OrderChannels(IChannelList channelList, List<KeyValuePair<string, string>> columnList)
    {
      channels = new List<IChannel>();
      IChannel chan;
      foreach (KeyValuePair<string, string> kvp in columnList)
      {
        chan = null;
        foreach (IChannel c in channelList)
        {
          if (c.Name == kvp.Key && kvp.Value.Length > 0)
          {
            chan = c;
            break;
          }
        }
        if (chan != null)
        {
          channels.Add(chan);
        }
        //kvp.Value == "" -- don't enter the channel in the db
      }
    }

    private void InitializeVariables(IDatabase _database, ILineList _lines, IChannelList _channels,
      List<KeyValuePair<string, string>> columnOverides, Stream _indexStream)
    {
      database = _database;
      lines = _lines;
      indexStream = _indexStream;

      //to speed up lookups
      overrideNames = new Dictionary<string, string>();
      foreach (KeyValuePair<string, string> kvp in columnOverides)
      {
        // A duplicate channel name in the override list makes Add throw.
        overrideNames.Add(kvp.Key, kvp.Value);
      }

      OrderChannels(_channels, columnOverides);

      //split the channel list according to the 3 types of channels
      int nDataLen = (channels.Count - 3) / 3;
      if (channels.Count != 3 * nDataLen + 3)
      {
        throw new Exception("Invalid number of data channels being uploaded");
      }
      GetDataLength();
    }

    #region ITableBinaryFormatSource Members

    public uint NumberOfDataElements
    {
      get { return (uint)dataLength; }
    }

    public uint NumberOfColumns
    {
      get { return (uint)channels.Count(); }
    }

    public string GetColumnName(uint columnIndex)
    {
      string name = channels[(int)columnIndex].Name;
      if (overrideNames.ContainsKey(name))
      {
        name = overrideNames[name];
      }
      return name;
    }

    public BinaryFormat.IxritraBinaryType GetColumnType(uint columnIndex)
    {
      //convert the data from single to double, since data-sets dont support single type data
      BinaryFormat.IxritraBinaryType binaryType = channels[(int)columnIndex].Type;
      // F32 columns are announced as F64 because WriteLine widens FLOAT vectors to double.
      if (binaryType == BinaryFormat.IxritraBinaryType.F32)
      {
        binaryType = BinaryFormat.IxritraBinaryType.F64;
      }
      return binaryType;
    }

    private void WriteLine(BinaryWriter writer, ILine line, IList<IChannel> channels, IList<IVector> vectors, 
      double fidStart, double fidIncrement, int length)
    {

      object[] arrays = new object[channels.Count()];

      for (int j = 0; j < channels.Count(); j++)
      {
        arrays[j] = vectors[j].GetDataArray();
      }
      // Unit scaling is applied to the arrays in place before any row is written.
      AdjustLocationChannelUnitsToMeters(channels, vectors, arrays, length);
      for (int i = 0; i < length; i++)
      {
        for (int j = 0; j < channels.Count(); j++)
        {
          if (vectors[j].Type == Ixritra.Core.Data.DataType.REAL)
          {
            writer.Write(((double[])(arrays[j]))[i]);
          }
          else if (vectors[j].Type == Ixritra.Core.Data.DataType.INTEGER)
          {
            // INTEGER values are written as four-byte ints, so their announced column type has to
            // be a four-byte integer type for the reader to stay aligned.
            writer.Write(((int[])(arrays[j]))[i]);
          }
          else if (vectors[j].Type == Ixritra.Core.Data.DataType.FLOAT)
          {
            writer.Write(Convert.ToDouble(((float[])(arrays[j]))[i]));
          }
          else
          {
            throw new NotImplementedException();
          }
        }

      }
    }

    //voxel asumes metres for location units, adjust channels that use angular units
    private void AdjustLocationChannelUnitsToMeters(IList<IChannel> channels, IList<IVector> vectors, object[] arrays, int length)
    {
      double[] unitConveters = new double[channels.Count()];
      bool needsUnConversion = false;

      using (ICoordinateSystem coordiateSystem = CoordinateSystem.Create())
      {
        // The system is set to metres so that ConvertValueFromUnit gives the factor from a
        // channel's own unit to metres.
        coordiateSystem.SetGXFStrings("", "", "", "m", "");

        for (int j = 0; j < channels.Count(); j++)
        {
          unitConveters[j] = 1;

          System.String currentUnits = channels[j].GetUnits().ToLower();
          if (!System.String.IsNullOrEmpty(currentUnits) && !currentUnits.Equals("m"))
          {
            unitConveters[j] = coordiateSystem.ConvertValueFromUnit(
              channels[j].GetUnits(), 1);
            // Units the coordinate system cannot convert come back as the dummy value, and those
            // channels are left unscaled.
            if (unitConveters[j] == Ixritra.Core.Data.Dummy.Double)
            {
              unitConveters[j] = 1;
            }
            else
            {
              needsUnConversion = true;
            }
          }
        }
      }

      //not worth looping thru below for 90% of cases, return early
      if (!needsUnConversion)
      {
        return;
      }
      for (int i = 0; i < length; i++)
      {
        for (int j = 0; j < channels.Count(); j++)
        {
          // INTEGER channels are never scaled, even when they have a non-metre factor.
          if (unitConveters[j] != 1)
          {
            if (vectors[j].Type == Ixritra.Core.Data.DataType.REAL)
            {
              (((double[])(arrays[j]))[i]) *= unitConveters[j];
            }
            else if (vectors[j].Type == Ixritra.Core.Data.DataType.FLOAT)
            {
              (((float[])(arrays[j]))[i]) *= (float)unitConveters[j];
            }
          }
        }
      }
    }

    private void WriteIndexes(List<DataIndex> indexes)
    {
      XmlSerializer serializer = new XmlSerializer(typeof(DataIndexList));
      DataIndexList indexList = new DataIndexList();
      indexList.Indexes = indexes.ToArray();
      serializer.Serialize(indexStream, indexList);
    }

    /// <param name="writer">binary serialization stream writer</param>
    public void WriteData(BinaryWriter writer)
    {
      List<DataIndex> indexes = new List<DataIndex>();

      // With no channels, no index is written either, so the index stream stays empty.
      if (channels.Count() == 0)//no channels to write
      {
        return;
      }

      Database.ReadDataVector dataWriter = delegate (
        ILine line,
        IList<IChannel> _channels,
        IList<IVector> vectors,
        double fidStart,
        double fidIncrement,
        int length)
        {
          // One index entry is recorded per line callback in the order the rows are written; the
          // reader relies on that order to split the rows back into lines.
          indexes.Add(new DataIndex(line.Name, length, fidStart, fidIncrement));
          // This uses the reordered channel list from the field, not the delegate's argument, so
          // column order matches GetColumnName.
          WriteLine(writer, line, channels, vectors, fidStart, fidIncrement, length);
        };

      database.ReadData(lines, channels, dataWriter);

      WriteIndexes(indexes);
    }
    #endregion
  }
}
