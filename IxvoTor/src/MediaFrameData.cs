using System;

namespace IxvoTor
{
    /// <summary>
    /// One sample read from a source file: its data, play time, duration and composition offset,
    /// in the track's timescale.
    /// </summary>
    public class MediaFrameData
    {
        public DataBuffer buffer = null;
        public ulong PlayTime = 0;
        public ulong dur = 0;
        public ulong OffsetTime = 0;
    }
}
