/*
 * Reads a result table back into a database as new channels, one per kept column. An XML index of
 * lines, loaded in the constructor, splits the rows. As the table reader drives it, AddColumn
 * records each kept column's byte offset and counts every column's width. ReadData then creates
 * the channels and copies each indexed line's rows. The row stream must hold exactly the indexed
 * lines, in the same order and lengths, because rows are consumed one after another.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Xml;
using System.Xml.Serialization;

using Ixritra.Core;

using Ixritra.GX.Controls.Helpers;

namespace Ixritra.Voxi.Serialization
{
  [Translation("core", "GX/Voxi")]
  internal class TableToDatabaseChannel : TranslateClass, ITableBinaryFormatDestination
  {
    private const int numLines = 1;

    /// <summary>
    /// One kept column: its name, binary type, position among kept columns, byte size, and byte
    /// offset within a full row.
    /// </summary>
    private class DataChannel
    {
      public string name;
      public BinaryFormat.IxritraBinaryType type;
      public int index;
      public int dataSize;
      public int dataOffset;

      public DataChannel(string name, BinaryFormat.IxritraBinaryType type, int index, int dataSize, int dataOffset)
      {
        this.name = name;
        this.type = type;
        this.index = index;
        this.dataSize = dataSize;
        this.dataOffset = dataOffset;
      }
    }

    string databaseFileName;

    string resultName;

    List<DataChannel> channels;

    DataIndexList indexList;

    /// <summary>
    /// channelOffset grows across all columns, skipped ones included, and ends as the byte width of
    /// one row.
    /// </summary>
    int channelOffset;
    int totalRows;

    public TableToDatabaseChannel(string databaseFileName, string indexFileName, string resultName)
    {
      this.databaseFileName = databaseFileName;
      this.resultName = resultName;
      indexList = ReadIndexes(indexFileName);
      channels = new List<DataChannel>();
    }

    #region ITableBinaryFormatDestination Members
    public void SetNumberOfDataElements(uint numberOfDataElements)
    {
      totalRows = (int)numberOfDataElements;
    }

    public void AddColumn(string name, BinaryFormat.IxritraBinaryType type)
    {
      int mySize = BinaryFormat.Size(type);
      // A column is skipped if its name contains the translated ITYPE text or equals one of the
      // listed names; its size still advances the offset.
      if (!(name.Contains(_n("ITYPE")) || name == "EAST" || name == "NORTH" || name == "ZOBS" || name == "DAT" || name == "ERR_DAT"))
      //do not include these channels
      {
        if (type != BinaryFormat.IxritraBinaryType.F64)
        {
          throw new Exception(_("Non-Double channels not supported by measurement reader."));
        }
        // Example: F64 columns EAST, NORTH, A_FWD with 8-byte sizes give A_FWD offset 16, and the
        // row width becomes 24.
        channels.Add(new DataChannel(name, type, channels.Count, mySize, channelOffset));
      }
      channelOffset += mySize;
    }

    private void FailIfNoDataChannels()
    {
      if (channels.Count == 0)
      {
        throw new Exception(_("No valid data channel returned in inversion measurement result."));
      }
    }

    private IChannelList CreateChannels(IDatabase database)
    {
      List<KeyValuePair<System.String, Ixritra.Core.Data.DataType>> channelIds = new List<KeyValuePair<System.String, Ixritra.Core.Data.DataType>>();

      System.String name;
      foreach (DataChannel ch in channels)
      {
        name = ch.name;
        // Names ending in _FWD are kept as they are; others get the result name appended, so RMS
        // with result R1 becomes RMS_R1.
        if (!name.EndsWith("_FWD"))
        {
          name = System.String.Format("{0}_{1}", ch.name, resultName);
        }
        channelIds.Add(
          new KeyValuePair<System.String, Ixritra.Core.Data.DataType>(name, Ixritra.Core.Data.DataType.REAL));
      }
      return database.CreateChannels(channelIds);
    }

    private void ReadIndexIntoDatabase(DataIndex index, BinaryReader reader, IDatabase database, 
      IChannelList databaseChannels)
    {
      // One line's rows are buffered per channel, because the stream is row-major while the
      // database takes whole channel vectors.
      double[][] chanData = new double[channels.Count][];
      for (int i = 0; i < channels.Count; i++)
      {
        chanData[i] = new double[index.Length];
      }

      for (int i = 0; i < index.Length; i++)
      {
        // Reading a full row, skipped columns included, keeps the stream aligned for the next row.
        byte[] row = reader.ReadBytes(channelOffset);
        for (int j = 0; j < channels.Count; j++)
        {
          chanData[j][i] = BitConverter.ToDouble(row, channels[j].dataOffset);
        }
      }

      using (ILine line = database.GetLine(index.LineName))
      {
        using (IVector vector = Vector.Create(Ixritra.Core.Data.DataType.REAL))
        {
          vector.SetLength(index.Length);
          for (int i = 0; i < channels.Count; i++)
          {
            vector.SetDoubleArray(chanData[i]);
            // Database channels are paired by position with the list built in CreateChannels.
            database.WriteData(line, databaseChannels[i], vector, index.FidStart, index.FidIncrement);
          }
        }
      }
    }
    private void LoadDataChannels(BinaryReader reader)
    {
      using (IDatabase database = Database.Open(databaseFileName))
      {
        using (IChannelList databaseChannels = CreateChannels(database))
        {
          foreach (DataIndex index in indexList.Indexes)
          {
            ReadIndexIntoDatabase(index, reader, database, databaseChannels);
          }
          databaseChannels.SetDecimals(5);
        }
      }
    }

    /// <param name="reader">binary serialization input stream</param>
    public void ReadData(BinaryReader reader)
    {
      FailIfNoDataChannels();
      LoadDataChannels(reader);
    }
    #endregion

    /// <param name="indexFileName">path to file containing index data</param>
    private static DataIndexList ReadIndexes(string indexFileName)
    {
      XmlSerializer serializer = new XmlSerializer(typeof(DataIndexList));
      XmlReaderSettings settings = new XmlReaderSettings();
      // DTD processing is prohibited and no resolver is set, so the index XML pulls in no external
      // entities.
      settings.DtdProcessing = DtdProcessing.Prohibit;
      settings.XmlResolver = null;

      using (FileStream fs = new FileStream(indexFileName, FileMode.Open, FileAccess.Read))
      using (XmlReader xmlReader = XmlReader.Create(fs, settings))
      {
        return (DataIndexList)serializer.Deserialize(xmlReader);
      }
    }
  }
}
