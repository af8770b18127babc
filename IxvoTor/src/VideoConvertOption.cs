using System;

namespace IxvoTor
{
    /// <summary>
    /// The output of a Source_convert: frame size, bitrate and key frame cycle of the H.264
    /// encoder.
    /// </summary>
    public class VideoConvertOption
    {
        public int width = 0;
        public int height = 0;
        public int bitrate = 0;
        public int keyframe_cycle = 0;

        public void Set(int width, int height, int bitrate, int keyframe_cycle)
        {
            this.width = width;
            this.height = height;
            this.bitrate = bitrate;
            this.keyframe_cycle = keyframe_cycle;
        }
    }
}
