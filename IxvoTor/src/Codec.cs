/*
 * Classifies a CodecKind: H264 and MP4V count as video, AAC and MP4A as audio, and every other
 * kind as neither.
 */
namespace IxvoTor
{
    /// <summary>
    /// 코덱 관련 기본 클래스, 상수 선언등....
    /// </summary>
    public class Codec
    {
        public static bool IsVideo(CodecKind co)
        {
            if (co == CodecKind.H264 || co == CodecKind.MP4V)
                return true;
            else
                return false;
        }
        public static bool IsAudio(CodecKind co)
        {
            if (co == CodecKind.AAC || co == CodecKind.MP4A)
                return true;
            else
                return false;
        }
    }
}
