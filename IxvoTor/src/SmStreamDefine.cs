using System;

namespace IxvoTor
{
    /// <summary>
    /// Constants of the MPEG-2 transport stream.
    /// </summary>
    public class SmStreamDefine
    {
        public const byte TS_SYNCBYTE = 0x47;
    }
}
