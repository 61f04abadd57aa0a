/*
 * Round-trips parameters and a cell-size table through their binary formats, and checks that bad
 * cell sizes and a parameter stream with one damaged byte are refused. WriteParameters gives each
 * test a fresh stream rewound to its start, so the damage cases can copy it and change one byte.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using Xunit;

namespace Ixritra.Voxi.Serialization.Tests
{
  public class FormatTests
  {
    /// <summary>
    /// NAME has no entry in the type map, unlike ORIGINX and COUNT. The stream is rewound because
    /// writing leaves it at its end.
    /// </summary>
    private static MemoryStream WriteParameters()
    {
      var values = new Dictionary<string, string> { { "NAME", "survey" }, { "ORIGINX", "1.5" }, { "COUNT", "3" } };
      var types = new Dictionary<string, BinaryFormat.IxritraBinaryType>
      {
        { "ORIGINX", BinaryFormat.IxritraBinaryType.F64 }, { "COUNT", BinaryFormat.IxritraBinaryType.S32 },
      };
      var stream = new MemoryStream();
      ParameterBinaryFormat.WriteParameters(stream, new ParameterFromDictionary<string>(values, types));
      stream.Position = 0;
      return stream;
    }

    [Fact]
    public void ParametersComeBackWithTheirNamesValuesAndTypes()
    {
      var destination = new ParameterToDictionary<string>();
      ParameterBinaryFormat.ReadParameters(WriteParameters(), destination);

      // Keys and values must come back in the order written, with the values as the strings given.
      Assert.Equal(new[] { "NAME", "ORIGINX", "COUNT" }, destination.ListOfParameters.Keys);
      Assert.Equal(new[] { "survey", "1.5", "3" }, destination.ListOfParameters.Values);
      Assert.Equal(BinaryFormat.IxritraBinaryType.F64, destination.ListOfTypes["ORIGINX"]);
      Assert.Equal(BinaryFormat.IxritraBinaryType.S32, destination.ListOfTypes["COUNT"]);
      Assert.False(destination.ListOfTypes.ContainsKey("NAME"));
    }

    [Fact]
    public void TableComesBackWithItsColumnAndRows()
    {
      var stream = new MemoryStream();
      // Three axes of 2, 1 and 3 sizes go in. The one column read back holds all six: the X sizes
      // first, then Y, then Z.
      TableBinaryFormat.WriteTable(stream, new TableFromVoxelCollectionCells(new[] { 10.0, 20 }, new[] { 5.0 }, new[] { 1.0, 2, 3 }));
      stream.Position = 0;
      var table = new TableCollector();
      TableBinaryFormat.ReadTable(stream, table);

      Assert.Equal(new[] { "cellsize" }, table.Names);
      Assert.Equal(new[] { BinaryFormat.IxritraBinaryType.F64 }, table.Types);
      Assert.Equal(new[] { 10.0, 20, 5, 1, 2, 3 }, table.Column(0));
      // The reader must consume the whole stream and leave no trailing bytes.
      Assert.Equal(stream.Length, stream.Position);
    }

    [Fact]
    public void CellSizesMustBeGivenAndPositive()
    {
      // An empty Y axis and a zero Z size are refused when the table is built, each with its own
      // message.
      var error = Assert.Throws<ArgumentException>(() => new TableFromVoxelCollectionCells(new[] { 1.0 }, new double[0], new[] { 1.0 }));
      Assert.Equal("Dimensions should be above zero.", error.Message);
      error = Assert.Throws<ArgumentException>(() => new TableFromVoxelCollectionCells(new[] { 1.0 }, new[] { 1.0 }, new[] { 0.0 }));
      Assert.Equal("Cell size should be above zero.", error.Message);
    }

    // The parameter stream: header 0-7, tag 8-11, version 12-15, count 16-19, then the first
    // name's length 20-23 and its 8 bytes, its type code at 32; the footer ends the stream.
    [Theory]
    [InlineData(0, 0, "Expecting start of data chunk marker.")]
    [InlineData(8, (byte)'X', "Expecting expected tag.")]
    [InlineData(12, 2, "Data chunk version number not supported.")]
    [InlineData(32, 12, null)]
    [InlineData(-1, 0, "Expecting end of data chunk marker.")]
    public void DamagedParameterStreamIsRefused(int offset, byte value, string message)
    {
      byte[] bytes = WriteParameters().ToArray();
      // A negative offset counts from the end, so -1 is the stream's last byte, inside the footer.
      // Each case changes only that one byte.
      bytes[offset < 0 ? bytes.Length + offset : offset] = value;

      var error = Assert.Throws<SerializationException>(() => ParameterBinaryFormat.ReadParameters(new MemoryStream(bytes), new ParameterToDictionary<string>()));
      // For the type-code case only the exception type is pinned, not its text.
      if (message != null)
      {
        Assert.Equal(message, error.Message);
      }
    }
  }
}
