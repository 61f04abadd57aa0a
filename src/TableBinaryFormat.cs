/*
 * Writes and reads one table chunk in this layout: chunk header, the ASCII tag, version, row
 * count, column count, each column's name and type, the row data, and a chunk footer. WriteTable
 * pulls everything from an ITableBinaryFormatSource. ReadTable pushes the parsed header into an
 * ITableBinaryFormatDestination. It calls AddColumn for every column, then
 * SetNumberOfDataElements, and only then ReadData, so destinations can rely on knowing all columns
 * before rows arrive.
 */
using System.Text;
using System.IO;

namespace Ixritra.Voxi.Serialization
{
  public interface ITableBinaryFormatSource
  {
    uint NumberOfDataElements { get; }
    uint NumberOfColumns { get; }
    string GetColumnName(uint columnIndex);
    BinaryFormat.IxritraBinaryType GetColumnType(uint columnIndex);
    void WriteData(BinaryWriter writer);
  }

  public interface ITableBinaryFormatDestination
  {
    void SetNumberOfDataElements(uint numberOfDataElements);
    void AddColumn(string name, BinaryFormat.IxritraBinaryType type);
    void ReadData(BinaryReader reader);
  }

  public class TableBinaryFormat
  {
    private static readonly byte[] TableTag = Encoding.ASCII.GetBytes("TABL");
    private const uint TableVersion = 1;

    public static void WriteTable(Stream outputStream, ITableBinaryFormatSource source)
    {
      BinaryWriter writer = new BinaryWriter(outputStream);
      uint columnCount = source.NumberOfColumns;

      BinaryFormat.WriteChunkHeader(writer);

      writer.Write(TableTag);
      writer.Write(TableVersion);
      // The row count goes before the column count, and ReadTable reads them back in this same
      // order.
      writer.Write(source.NumberOfDataElements);
      writer.Write(columnCount);

      for (uint i = 0; i < columnCount; i++)
      {
        string name = source.GetColumnName(i);
        BinaryFormat.WriteValue(writer, BinaryFormat.IxritraBinaryType.Text, name);
        BinaryFormat.WriteType(writer, source.GetColumnType(i));
      }

      // The source writes its rows straight to the shared writer, so their byte layout must match
      // what the destination's ReadData consumes.
      source.WriteData(writer);
      BinaryFormat.WriteChunkFooter(writer);
    }

    public static void ReadTable(Stream inputStream, ITableBinaryFormatDestination destination)
    {
      BinaryReader reader = new BinaryReader(inputStream);
      BinaryFormat.ReadChunkHeader(reader);
      BinaryFormat.ReadHeader(reader, TableTag);
      BinaryFormat.ReadVersion(reader, TableVersion);
      uint dataCount = reader.ReadUInt32();
      uint columnCount = reader.ReadUInt32();

      for (uint i = 0; i < columnCount; i++)
      {
        string name = BinaryFormat.ReadValue(reader, BinaryFormat.IxritraBinaryType.Text) as string;
        BinaryFormat.IxritraBinaryType type = BinaryFormat.ReadType(reader);
        destination.AddColumn(name, type);
      }

      destination.SetNumberOfDataElements(dataCount);
      destination.ReadData(reader);

      BinaryFormat.ReadChunkFooter(reader);
    }
  }
}
