/*
 * Converts 32-bit integers to and from big-endian bytes by reversing BitConverter output on
 * little-endian machines, and prefixes arrays with their length in that order so a reader can call
 * ExtractInteger at index 0 to get it back.
 */
using System;

namespace FiddlerOrchestra.Utilities {
  public static class ArrayUtilities {
    public static readonly int Int32SizeInBytes = sizeof(int);

    /// <summary>
    /// Example: a 3-byte array gives a 7-byte result starting 00 00 00 03.
    /// </summary>
    public static byte[] PrependWithArrayLength(this byte[] array) {
      byte[] prefixBytes = BitConverter.GetBytes(array.Length);
      FixEndianessIfNeeded(prefixBytes);

      byte[] result = new byte[prefixBytes.Length + array.Length];
      Array.Copy(prefixBytes, result, prefixBytes.Length);
      Array.Copy(array, 0, result, prefixBytes.Length, array.Length);

      return result;
    }

    public static int ExtractInteger(this byte[] buffer, int index) {
      var intBytes = new byte[Int32SizeInBytes];
      // Copying first keeps the in-place reversal off the caller's buffer; this throws if fewer
      // than four bytes follow index.
      Array.Copy(buffer, index, intBytes, 0, intBytes.Length);
      return GetInteger(intBytes);
    }

    public static int GetInteger(byte[] integerBytes) {
      if (integerBytes.Length != Int32SizeInBytes) {
        throw new ArgumentException(string.Format("{0} should have length of {1}", nameof(integerBytes), Int32SizeInBytes));
      }

      // Reverses the passed array in place, so callers of GetInteger see their bytes reordered.
      FixEndianessIfNeeded(integerBytes);
      return BitConverter.ToInt32(integerBytes, 0);
    }

    public static byte[] GetBytes(int value) {
      var result = BitConverter.GetBytes(value);
      FixEndianessIfNeeded(result);
      return result;
    }

    private static void FixEndianessIfNeeded(byte[] array) {
      if (BitConverter.IsLittleEndian) {
        Array.Reverse(array);
      }
    }
  }
}
