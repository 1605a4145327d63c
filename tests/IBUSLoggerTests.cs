/*
 * Checks three data jobs without WPF: a LogData round trip through gzip-compressed indented XML,
 * parsing spaced hex text into bytes with Helper.StringToByteArray, and an XML round trip of a
 * Translations list. Each test builds its input in memory, runs the serializer or parser, and
 * compares the result with the input, sharing no state with the others.
 */
namespace IBUSLogger.Tests
{
  using System.IO;
  using System.IO.Compression;
  using System.Linq;
  using System.Text;
  using System.Xml;
  using System.Xml.Serialization;
  using Xunit;

  /// <summary>
  /// One test for each job that runs without WPF.
  /// </summary>
  public class IBUSLoggerTests
  {
    /// <summary>
    /// Record writes LogData.gz as SaveLog does; Export reads it back as ReadLogData does.
    /// </summary>
    [Fact]
    public void RecordedLogComesBackForExport()
    {
      // Info holds a CR LF pair, so the equality check below also shows that line break survives
      // the XML round trip.
      var log = new LogData() { Info = "IBUS Logger V1.0.18\r\nTime = now", Frequency = 3579545 };
      log.Entries.Add(new LogEntry() { Data = 0x80, Time = 638000000000000001 });
      log.Entries.Add(new LogEntry() { Data = 0x05, Time = 638000000000000002 });
      log.Entries.Add(new LogEntry() { Data = 0xBF, Time = 638000000000010000 });

      var file = new MemoryStream();
      // Both using blocks must end before file.ToArray() runs, because disposing the GZipStream
      // writes the rest of the compressed data; reading earlier would give a cut-off gzip stream.
      using (var stream = new GZipStream(file, CompressionMode.Compress))
      using (var writer = new XmlTextWriter(stream, Encoding.Default))
      {
        writer.Formatting = Formatting.Indented;
        new XmlSerializer(typeof(LogData)).Serialize(writer, log);
      }

      LogData read;
      // A new MemoryStream wraps the copied bytes, since disposing the compressing GZipStream also
      // closed the first one.
      using (var stream = new GZipStream(new MemoryStream(file.ToArray()), CompressionMode.Decompress))
      using (var reader = new XmlTextReader(stream))
      {
        read = new XmlSerializer(typeof(LogData)).Deserialize(reader) as LogData;
      }

      Assert.Equal(log.Info, read.Info);
      Assert.Equal(3579545, read.Frequency);
      Assert.Equal(new byte[] { 0x80, 0x05, 0xBF }, read.Entries.Select(e => e.Data));
      Assert.Equal(log.Entries.Select(e => e.Time), read.Entries.Select(e => e.Time));
    }

    /// <summary>
    /// Play reads the data part of a report line into bytes.
    /// </summary>
    [Fact]
    public void ReportDataTurnsIntoBytes()
    {
      var speed = new byte[] { 0x80, 0x05, 0xBF, 0x18, 0x32, 0x00, 0x5E };

      Assert.Equal(speed, Helper.StringToByteArray("80 05 BF 18 32 00 5E"));
      // Trailing spaces are accepted, while an odd digit count, a non-hex character or lowercase
      // hex each give null.
      Assert.Equal(speed, Helper.StringToByteArray("80 05 BF 18 32 00 5E   "));
      Assert.Null(Helper.StringToByteArray("80 05 B"));
      Assert.Null(Helper.StringToByteArray("G0 05"));
      Assert.Null(Helper.StringToByteArray("80 0a"));
    }

    /// <summary>
    /// Translations keep each function and its data, written as spaced hex.
    /// </summary>
    [Fact]
    public void TranslationsComeBackFromXml()
    {
      var list = new Translations()
      {
        new Translation() { Function = "Lock", Data = new byte[] { 0x0A, 0x1B } },
        new Translation() { Function = "Speed", Data = new byte[] { 0x80, 0x05, 0xBF, 0x18 } },
      };

      var writer = new StringWriter();
      new XmlSerializer(typeof(Translations)).Serialize(writer, list);
      var read = (Translations)new XmlSerializer(typeof(Translations)).Deserialize(new StringReader(writer.ToString()));

      // Data is written as an attribute in uppercase, space-separated hex.
      Assert.Contains("Data=\"0A 1B\"", writer.ToString());
      Assert.Equal(new[] { "Lock", "Speed" }, read.Select(t => t.Function));
      Assert.Equal(list.Select(t => t.Data), read.Select(t => t.Data));
    }
  }
}
