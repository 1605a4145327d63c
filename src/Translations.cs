using System;
using System.Collections.Generic;
using System.Xml.Serialization;

namespace IBUSLogger
{
  /// <summary>
  /// A list of translataion items.
  /// </summary>
  public class Translations : List<Translation>
  {
    /// <summary>
    /// A list of translataion items.
    /// </summary>
    public Translations() { }
  }

  /// <summary>
  /// Represents a translation item with identifier and binary data.
  /// </summary>
  public class Translation
  {
    /// <summary>
    /// Creates an empty translation item.
    /// </summary>
    public Translation() { }

    /// <summary>
    /// Identifier.
    /// </summary>
    [XmlAttribute]
    public string Function;

    /// <summary>
    /// String binary data.
    /// </summary>
    [XmlAttribute("Data")]
    public string DataBinary
    {
      // Writes bytes as "0A 1B", the same spaced format StringToByteArray reads back.
      get { return ((Data == null) ? null : BitConverter.ToString(Data).Replace('-', ' ')); }
      // Malformed text leaves Data null, and the getter then writes no attribute.
      set { Data = Helper.StringToByteArray(value); }
    }

    /// <summary>
    /// Binary data.
    /// </summary>
    [XmlIgnore]
    public byte[] Data; 
  }
}
