/*
 * Round-trips a small text survey database through Conversion. Each test instance writes the
 * database into its own temporary directory, which Dispose deletes. Export turns the chosen
 * channels into an in-memory binary table plus an XML line index on disk. Tests read these back
 * with TableCollector and XmlSerializer, or feed them to TableToIxritraDatabaseChannel to append
 * result channels to the database.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Serialization;
using Ixritra.Core;
using Xunit;

namespace Ixritra.Voxi.Serialization.Tests
{
  public class TableConversionTests : IDisposable
  {
    private readonly string directory = Directory.CreateTempSubdirectory().FullName;
    private readonly string databasePath;
    private readonly string indexPath;

    public TableConversionTests()
    {
      databasePath = Path.Combine(directory, "survey.txt");
      indexPath = Path.Combine(directory, "survey.xml");
      // Seven typed channels, then two lines whose rows hold one value per channel in CHANNEL
      // order: L10 has two rows and L20 has one.
      File.WriteAllText(databasePath, string.Join("\n",
        "CHANNEL X REAL ft",
        "CHANNEL Y REAL m",
        "CHANNEL Lat REAL deg",
        "CHANNEL Grav FLOAT mGal 2",
        "CHANNEL Err FLOAT",
        "CHANNEL Flag INTEGER",
        "CHANNEL Alt REAL m",
        "LINE L10 100 2",
        "10 20 45.5 1.5 0.25 7 80",
        "20 30 45.75 2.5 0.5 8 81",
        "LINE L20 0 1",
        "30 40 46 3.5 0.75 9 82"));
    }

    public void Dispose()
    {
      Directory.Delete(directory, true);
    }

    private static List<KeyValuePair<string, string>> Columns(params string[] pairs)
    {
      // Splits each pair at '=' into channel and column; "Alt=" gives an empty column name, and
      // the first test expects that channel to be left out of the table.
      return pairs.Select(pair => pair.Split('=')).Select(p => new KeyValuePair<string, string>(p[0], p[1])).ToList();
    }

    /// <summary>
    /// Exports the survey with the given CHANNEL=COLUMN pairs, the index going to indexPath.
    /// </summary>
    private MemoryStream Export(params string[] pairs)
    {
      var table = new MemoryStream();
      using (var index = File.Create(indexPath))
      {
        Conversion.TableFileFromIxritraDatabase(databasePath, Columns(pairs), table, index);
      }
      // The index file is already closed here; rewinding lets readers start from the table's first
      // byte.
      table.Position = 0;
      return table;
    }

    [Fact]
    public void SurveyLinesExportToATableAndItsIndex()
    {
      var table = new TableCollector();
      // Columns follow the pair order, not the CHANNEL order.
      TableBinaryFormat.ReadTable(Export("Y=NORTH", "X=EAST", "Lat=LAT", "Grav=DAT", "Alt=", "Flag=ITYPE", "Err=ERR_DAT"), table);

      Assert.Equal(new[] { "NORTH", "EAST", "LAT", "DAT", "ITYPE", "ERR_DAT" }, table.Names);
      var f64 = BinaryFormat.IxritraBinaryType.F64;
      Assert.Equal(new[] { f64, f64, f64, f64, BinaryFormat.IxritraBinaryType.S32, f64 }, table.Types);
      Assert.Equal(new[] { 20.0, 30, 40 }, table.Column(0));
      // X is stored in ft and comes out in metres, 10 × 0.3048 = 3.048; rounding to nine places
      // absorbs floating-point error.
      Assert.Equal(new[] { 3.048, 6.096, 9.144 }, table.Column(1).Select(v => Math.Round(v, 9)));
      Assert.Equal(new[] { 45.5, 45.75, 46 }, table.Column(2));
      Assert.Equal(new[] { 1.5, 2.5, 3.5 }, table.Column(3));
      // ITYPE is the one S32 column, so its boxed ints are compared directly rather than through
      // Column.
      Assert.Equal(new object[] { 7, 8, 9 }, table.Rows.Select(row => row[4]));
      Assert.Equal(new[] { 0.25, 0.5, 0.75 }, table.Column(5));

      using (var index = File.OpenRead(indexPath))
      {
        var indexes = ((DataIndexList)new XmlSerializer(typeof(DataIndexList)).Deserialize(index)).Indexes;
        Assert.Equal(new[] { "L10:2:100:2", "L20:1:0:1" }, indexes.Select(i => string.Join(":", i.LineName, i.Length, i.FidStart, i.FidIncrement)));
      }
    }

    [Fact]
    public void ChannelCountMustBeThreeForEachDataKindPlusThree()
    {
      var error = Assert.Throws<Exception>(() => Export("X=EAST", "Y=NORTH", "Lat=ZOBS", "Grav=DAT"));
      Assert.Equal("Invalid number of data channels being uploaded", error.Message);
    }

    [Fact]
    public void ResultColumnsImportAsNewChannelsOnTheirLines()
    {
      // ITYPE, a four-byte column that is left out, stands between the result columns.
      Conversion.TableToIxritraDatabaseChannel(Export("X=EAST", "Y=NORTH", "Grav=GRAV_FWD", "Flag=ITYPE", "Err=MISFIT", "Lat=DAT"), databasePath, indexPath, "R1");

      using (IDatabase database = Database.OpenReadOnly(databasePath))
      using (ILineList lines = database.GetLines())
      using (IChannelList channels = database.GetChannels())
      {
        // The seven original channels stay first. Only GRAV_FWD and MISFIT are added, MISFIT with
        // the "_R1" suffix, while EAST, NORTH, ITYPE and DAT create no channel.
        Assert.Equal(new[] { "X", "Y", "Lat", "Grav", "Err", "Flag", "Alt", "GRAV_FWD", "MISFIT_R1" }, channels.Select(c => c.Name));
        var read = new List<string>();
        // Skip(7) keeps only the two appended channels; the callback runs once per line with one
        // vector per channel.
        database.ReadData(lines, channels.Skip(7).ToList(), (line, c, vectors, fidStart, fidIncrement, length) =>
          read.Add(string.Join(" ", line.Name, fidStart, fidIncrement, string.Join(",", vectors.Select(v => string.Join(";", v.GetDoubleArray()))))));
        // The Grav and Err values come back under each line's original fid start and increment.
        Assert.Equal(new[] { "L10 100 2 1.5;2.5,0.25;0.5", "L20 0 1 3.5,0.75" }, read);
      }
      Assert.Contains("CHANNEL MISFIT_R1 REAL - 5", File.ReadAllLines(databasePath));
    }

    [Theory]
    [InlineData("Flag=FLAG", "Non-Double channels not supported by measurement reader.")]
    [InlineData("Flag=ITYPE", "No valid data channel returned in inversion measurement result.")]
    public void ResultTableWithoutDoubleDataColumnsIsRefused(string flagColumn, string message)
    {
      // Both cases differ only in the column name given to the integer Flag channel, and that name
      // decides which error the import raises.
      var table = Export("X=EAST", "Y=NORTH", "Lat=ZOBS", "Grav=DAT", "Err=ERR_DAT", flagColumn);

      var error = Assert.Throws<Exception>(() => Conversion.TableToIxritraDatabaseChannel(table, databasePath, indexPath, "R1"));
      Assert.Equal(message, error.Message);
    }
  }
}
