using System;
using System.Text;

namespace IxvoTor
{
    public class RtspUtil
    {
        public RtspUtil()
        {
        }

        /// <summary>
        /// Decodes len bytes of Base64 text into a string. Bytes not found in base64_table are
        /// skipped, and the first '=' ends the input. The output holds (len+3)/4*3+1 bytes, so 8
        /// input bytes give room for 6 decoded bytes plus a terminator.
        /// </summary>
        public static string decord_Base64(byte[] pcon, int len)
        {
            byte eql = (byte)'=';
            int srclen = len;
            int destlen = (srclen + 3) / 4 * 3 + 1;
            int tmp = 0;
            int cycle = 0;
            int destlen2 = 0;
            int outlen;
            //配列宣言
            byte[] destch = new byte[destlen];
            if (destch == null)
            {
                //確保できなかったら終了
                return null;
            }

            int i = 0;
            for (; i < srclen; )
            {
                tmp = pcon[i++];
                if (tmp == eql)
                {
                    break;
                }

                tmp = Array.IndexOf(base64_table, (byte)tmp);
                if (tmp == -1)
                {
                    continue;
                }

                // Each 6-bit value is spread across neighbouring output bytes, so four values fill
                // three bytes.
                switch (cycle % 4)
                {
                    case 0:
                        destch[destlen2] = (byte)(tmp << 2);
                        break;
                    case 1:
                        destch[destlen2++] |= (byte)(tmp >> 4);
                        destch[destlen2] = (byte)((tmp & 0x0f) << 4);
                        break;
                    case 2:
                        destch[destlen2++] |= (byte)(tmp >> 2);
                        destch[destlen2] = (byte)((tmp & 0x03) << 6);
                        break;
                    case 3:
                        destch[destlen2++] |= (byte)tmp;
                        break;
                }
                cycle++;
            }

            outlen = destlen2;
            //checkで回した文と同じ
            // The loop stopped at '=' when the last byte read is '='. tmp can't tell, as after a
            // digit it holds the digit's index, and '9' has index 61, the code of '='.
            if (i > 0 && pcon[i - 1] == eql)
            {
                // cycle%4 is the number of digits read in the last group. If '=' comes after 0 or
                // 1 of them, the result is an empty string.
                switch (cycle % 4)
                {
                    case 0:
                    case 1:
                        destch = null;
                        return "";
                    case 2:
                        destlen2++;
                        destch[destlen2++] = 0;

                        break;
                    case 3:
                        destch[destlen2++] = 0;
                        break;
                }
            }
            destch[destlen2] = 0;


            // ASCII decoding turns bytes above 0x7F into '?', so binary payloads do not come back
            // intact.
            return System.Text.Encoding.ASCII.GetString(destch, 0, outlen);
        }
        /// <summary>
        /// A byte's index in this table is its 6-bit value.
        /// </summary>
        static byte[] base64_table = new byte[]{
    /*-1*/ /* 0*/ /* 1*/ /* 2*/ /* 3*/ /* 4*/ /* 5*/ /* 6*/ /* 7*/ /* 8*/ /* 9*/
	/* 0*/  0x41, 0x42, 0x43, 0x44, 0x45, 0x46, 0x47, 0x48, 0x49, 0x4a,
	/*10*/  0x4b, 0x4c, 0x4d, 0x4e, 0x4f, 0x50, 0x51, 0x52, 0x53, 0x54,	
    /*20*/  0x55, 0x56, 0x57, 0x58, 0x59, 0x5a, 0x61, 0x62, 0x63, 0x64,	
	/*30*/  0x65, 0x66, 0x67, 0x68, 0x69, 0x6a, 0x6b, 0x6c, 0x6d, 0x6e,	
	/*40*/  0x6f, 0x70, 0x71, 0x72, 0x73, 0x74, 0x75, 0x76, 0x77, 0x78,	
	/*50*/  0x79, 0x7a, 0x30, 0x31, 0x32, 0x33, 0x34, 0x35, 0x36, 0x37,	
	/*60*/  0x38, 0x39, 0x2b, 0x2f, 0x00};
    }
}
