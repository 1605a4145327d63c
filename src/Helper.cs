namespace IBUSLogger
{
  using System;

  /// <summary>
  /// Collection of methods.
  /// </summary>
  public static class Helper
  {
    /// <summary>
    /// Convert string to byte array.
    /// </summary>
    public static byte[] StringToByteArray(string hex)
    {
      // Appending one space makes every byte take three characters, so "A1 B2" becomes "A1 B2 "
      // (length 6, two bytes) and the length check below works.
      hex = hex.TrimEnd() + " ";

      // Text that is not whole "XX " groups returns null instead of a partial array.
      if ((hex.Length % 3) > 0) return null;

      byte[] arr = new byte[hex.Length / 3];

      int j = 0;
      for (int i = 0; i < arr.Length; i++)
      {
        // Lowercase or non-hex characters give -1, which makes the value negative, so the range
        // check below rejects them.
        int byteValue = (GetHexVal(hex[j++]) << 4) | GetHexVal(hex[j++]);

        if ((byteValue < 0) || (byteValue > 255))
        {
          return null;
        }

        arr[i] = (byte)byteValue;
        // Skips the separator character after each pair.
        j++;
      }

      return (arr);
    }

    /// <summary>
    /// Convert hex value to number.
    /// </summary>
    /// <param name="hex">Hex value.</param>
    /// <returns>Numeric equivalent.</returns>
    public static int GetHexVal(char hex)
    {
      int val = hex;

      // Maps '0'-'9' by subtracting 48 and 'A'-'F' by subtracting 55, so 'B' (66) gives 11.
      // Any other character gives -1.
      if ((val >= 48) && (val <= 57)) return (val - 48);
      if ((val >= 65) && (val <= 70)) return (val - 55);
      return (-1);
    }
  }
}
