using System;

namespace IxvoTor
{
    /// <summary>
    /// The state of one received RTP track: the SSRC the server gave it, which the receiver
    /// reports name.
    /// </summary>
    public class RtspTrack
    {
        uint m_SSRCOnServerSide = 0;
        public uint SSRCOnServerSide { get { return m_SSRCOnServerSide; } }

        public void SetSSRCOnServerSide(uint ssrc)
        {
            m_SSRCOnServerSide = ssrc;
        }
    }
}
