/*
 * Holds a byte list and a read cursor; callers read forward with NextByte and peek ahead with
 * DataByte without moving the cursor.
 */
namespace Dalvolia.Binary
{
    using System.Collections.Generic;

    public class ByteStream
    {
        internal List<byte> Data { get; set; } // bytes to process
        internal ulong DataIndex { get; set; } // where to read next byte
        internal byte NextByte()
        {
            return Data[(int) DataIndex++];
        }

        /// <summary>
        /// Negative when startLocation lies beyond the end of Data.
        /// </summary>
        internal int BytesLeft { get { return Data.Count - (int) DataIndex; } }
        internal byte DataByte(int offset)
        {
            return Data[(int) DataIndex + offset];
        }

        public ByteStream(List<byte> data, ulong startLocation = 0UL)
        {
            Data = data;
            DataIndex = startLocation;
        }
    }
}
