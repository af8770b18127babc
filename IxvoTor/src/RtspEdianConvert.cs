/*
 * Converts between big-endian bytes and numbers. The ConvertTo methods read unsigned integers and
 * a double at an offset, ConvertToOtherEdianStream turns an unsigned integer into bytes in
 * reversed host order, and SaveTempFile dumps a buffer to a file.
 */
using System;
using System.Text;
using System.IO;
using System.Net.Sockets;

namespace IxvoTor
{
    public class RtspEdianConvert
    {
        #region packet edian convert

        /// <summary>
        /// The most significant byte comes first: bytes 0x12, 0x34 at startindex give 0x1234.
        /// </summary>
        public static UInt16 ConvertToUInt16(byte[] buffer, int startindex)
        {
            return (UInt16)((buffer[startindex + 1]) | (buffer[startindex]) << 8);
        }

        public static UInt32 ConvertToUInt32(byte[] buffer, int startindex)
        {
            return (UInt32)((buffer[startindex + 3]) | ((UInt32)(buffer[startindex + 2])) << 8 | ((UInt32)(buffer[startindex + 1])) << 16
                | ((UInt32)(buffer[startindex + 0])) << 24);
        }

        public static UInt64 ConvertToUInt64(byte[] buffer, int startindex)
        {
            return (UInt64)(buffer[startindex + 7]) | (UInt64)(buffer[startindex + 6]) << 8 | (UInt64)(buffer[startindex + 5]) << 16
                | (UInt64)(buffer[startindex + 4]) << 24 | (UInt64)(buffer[startindex + 3]) << 32
                | (UInt64)(buffer[startindex + 2]) << 40 | (UInt64)(buffer[startindex + 1]) << 48
                | (UInt64)(buffer[startindex + 0]) << 56;
        }

        public static double ConvertToDouble(byte[] buffer, int startindex)
        {
            // Reversing the eight bytes into a copy lets BitConverter, which reads host order,
            // decode a big-endian double on a little-endian machine.
            byte[] b = new byte[8];
            for (int i = 0; i < 8; i++)
            {
                b[8-i-1] = buffer[i + startindex];
            }
            return BitConverter.ToDouble(b, 0);

        }

        public static void SaveTempFile(string fname, byte[] b, int len)
        {
            // FileMode.Create overwrites any existing file, and only the first len bytes are
            // written.
            FileStream fs = new FileStream(fname, FileMode.Create, FileAccess.Write, FileShare.None);
            fs.Write(b, 0, len);
            fs.Close();
        }

        public static byte[] ConvertToOtherEdianStream(object ivalue)
        {
            Type vtype = ivalue.GetType();

            byte[] b = null;
            try
            {
                // Only UInt16, UInt32 and UInt64 are handled. Any other type leaves b null, so the
                // reversal throws, the catch swallows it and null is returned.
                if (vtype == typeof(UInt32))
                    b = BitConverter.GetBytes((UInt32)ivalue);
                else if (vtype == typeof(UInt64))
                    b = BitConverter.GetBytes((UInt64)ivalue);
                else if (vtype == typeof(UInt16))
                    b = BitConverter.GetBytes((UInt16)ivalue);

                // Swapping the ends reverses host order: on a little-endian host, GetBytes turns
                // UInt16 0x1234 into 0x34, 0x12, and the swap makes it 0x12, 0x34.
                for (int i = 0; i < b.Length / 2; i++)
                {
                    int ci = b.Length - i - 1;
                    byte c = b[i];
                    b[i] = b[ci];
                    b[ci] = c;
                }
            }
            catch (Exception)
            {
            }

            return b;
        }

        #endregion

    }
}
