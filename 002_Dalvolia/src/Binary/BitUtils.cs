using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace Dalvolia.Binary
{

    /// <summary>
    /// Bunch of useful bit manipulation utility methods
    /// </summary>
    public sealed class BitUtils
    {

        /// <summary>
        /// Read N bytes from data at location offset, updating offset, little endian
        /// </summary>
        /// <param name="data"></param>
        /// <param name="offset"></param>
        /// <returns></returns>
        public static UInt64 ReadN(List<byte> data, ref int offset, int n)
        {
            // Little-endian: byte i is shifted left by 8*i bits. For example, the bytes 34 12 give
            // 0x1234.
            UInt64 res = 0;
            for (int i = 0; i < n; i++)
                res += (UInt64)data[i + offset] << 8 * i;

            offset += n;
            return res;
        }

        /// <summary>
        /// Read 2 bytes from data at location offset, updating offset, little endian
        /// </summary>
        /// <param name="data"></param>
        /// <param name="offset"></param>
        /// <returns></returns>
        public static UInt16 Read2(List<byte> data, ref int offset)
        {
            offset += 2;
            // Low byte first. For example, data 0x78,0x56 gives 0x5678.
            return (UInt16)(data[offset-2] + data[offset-1]*256);
        }
        /// <summary>
        /// Read 4 bytes from data at location offset, updating offset, little endian
        /// </summary>
        /// <param name="data"></param>
        /// <param name="offset"></param>
        /// <returns></returns>
        public static UInt32 Read4(List<byte> data, ref int offset)
        {
            return (UInt32)ReadN(data, ref offset, 4);
        }
        /// <summary>
        /// Read 8 bytes
        /// </summary>
        /// <param name="data"></param>
        /// <param name="offset"></param>
        /// <returns></returns>
        public static UInt64 Read8(List<byte> data, ref int offset)
        {
            return ReadN(data, ref offset, 8);
        }

        /// <summary>
        /// Return a trimmed string from n bytes
        /// </summary>
        /// <param name="data"></param>
        /// <param name="offset"></param>
        /// <param name="length"></param>
        /// <returns></returns>
        public static string ReadASCII(List<byte> data, ref int offset, int length)
        {
            var bytes = new byte[length];
            // CopyTo throws if fewer than length bytes remain after offset. In that case offset is
            // left unchanged.
            data.CopyTo(offset, bytes, 0, length);
            offset += length;
            // Only NUL characters are trimmed, at both ends; spaces are kept.
            return System.Text.Encoding.ASCII.GetString(bytes).Trim(new char[] { '\0' });
        }

        /// <summary>
        /// Return a trimmed string from null terminated bytes
        /// </summary>
        /// <param name="data"></param>
        /// <param name="offset"></param>
        /// <returns></returns>
        public static string ReadNullTerminatedASCII(List<byte> data, ref int offset)
        {
            var temp = new List<byte>();
            // If there is no 0 byte before the end, the indexer throws
            // ArgumentOutOfRangeException.
            while (data[offset] != 0)
            {
                temp.Add(data[offset++]);
            }
            // Skips the terminator, so offset ends just past the 0 byte.
            offset++;
            return System.Text.Encoding.ASCII.GetString(temp.ToArray()).Trim(new char[] { '\0' });
        }

        /// <summary>
        /// Format data starting a offset to lenght bytes as hex
        /// </summary>
        /// <param name="data"></param>
        /// <param name="startOffset"></param>
        /// <param name="length"></param>
        /// <returns></returns>
        public static string FormatHex(List<byte> data, int startOffset, int length)
        {
            StringBuilder sb = new StringBuilder();
            for (int i = startOffset; i < startOffset + length; i++)
                sb.AppendFormat("{0:X2} ", data[i]);
            return sb.ToString();
        }

        /// <summary>
        /// Format all of data as hex
        /// </summary>
        public static string FormatHex(List<byte> data)
        {
            return FormatHex(data, 0, data.Count);
        }


        /// <summary>
        /// Convert string of hex digits to bytes
        /// </summary>
        /// <param name="hex"></param>
        /// <returns></returns>
        public static List<byte> ConvertHexStringToBytes(string hex)
        {
            // Takes two characters starting at every even index. An odd-length string makes the
            // final Substring overrun and throw. A prefix such as "0x" is not stripped, and an
            // empty string gives an empty list.
            return Enumerable.Range(0, hex.Length)
                    .Where(x => 0 == x % 2)
                    .Select(x => Convert.ToByte(hex.Substring(x, 2), 16)).ToList();
        }
    }

}
