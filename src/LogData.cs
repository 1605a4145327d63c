namespace IBUSLogger
{
  using System;
  using System.Linq;
  using System.Xml.Serialization;
  using System.Diagnostics;
  using System.Windows;
  using System.Windows.Controls;
  using System.Windows.Documents;
  using System.Collections.Generic;
  using System.Globalization;

  /// <summary>
  /// Represents a log entry containing packet time and data.
  /// </summary>
  [Serializable, XmlType("E")]
  public class LogEntry
  {
    /// <summary>
    /// Packet time.
    /// </summary>
    [XmlIgnore]
    public long Time;

    /// <summary>
    /// Packet data.
    /// </summary>
    [XmlIgnore]
    public byte Data;

    /// <summary>
    /// XML value for packet time.
    /// </summary>
    [XmlAttribute("T")]
    public string TimeValue { get { return (Time.ToString()); } set { Time = Int64.Parse(value); } }

    /// <summary>
    /// XML value for packet data.
    /// </summary>
    [XmlAttribute("B")]
    public string HexValue { get { return (Data.ToString("X2")); } set { Data = Byte.Parse(value, System.Globalization.NumberStyles.HexNumber); } }

    /// <summary>
    /// Text representation of the entry.
    /// </summary>
    /// <returns>Value and time.</returns>
    public override string ToString()
    {
      // Prints the byte as two uppercase hex digits, then the raw time.
      return (string.Format("{0:X2} {1}", Data, Time));
    }
  }

  /// <summary>
  /// A serialized log with packet dataa.
  /// </summary>
  [XmlType("LogData")]
  public class LogData
  {
    /// <summary>
    /// Creates an empty log.
    /// </summary>
    public LogData()
    {
      // Reserves room for 131072 entries up front to avoid repeated growth while recording.
      Entries = new List<LogEntry>(128 * 1024);
      // Time values are Stopwatch ticks; storing the tick rate lets a log recorded on another
      // machine be converted to seconds, e.g. 3000000 ticks at 10000000 per second is 0.3 s.
      this.Frequency = Stopwatch.Frequency;
    }

    /// <summary>
    /// Comments.
    /// </summary>
    [XmlElement("Information")]
    public string Info;

    /// <summary>
    /// Collection of packets.
    /// </summary>
    [XmlElement("Entries")]
    public List<LogEntry> Entries;

    /// <summary>
    /// Count.
    /// </summary>
    [XmlIgnore]
    public int Count { get { return (Entries.Count); } }

    /// <summary>
    /// Log frequency.
    /// </summary>
    public long Frequency { get; set; }
  }

  /// <summary>
  /// A packet to play.
  /// </summary>
  public class PlayEntry
  {
    public System.DateTime Time;
    public byte[] Data;
    public bool IsBad;

    public override string ToString()
    {
      return (string.Format("{0} {1} {2}", Time, BitConverter.ToString(Data), IsBad));
    }
  }
}
