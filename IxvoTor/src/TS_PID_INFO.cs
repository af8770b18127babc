/*
 * Records what one PID carries and maps a PES PID's stream type to a codec.
 */
using SolsaFen;

namespace IxvoTor
{
    public class TS_PID_INFO
    {
        public int PID = 0;

        public enum TS_PID_KIND {
            PAT,
            PMT,
            OTHER_PSI,
            PES,
            UNKNOWN,
        };
        public TS_PID_KIND PID_KIND = TS_PID_KIND.UNKNOWN;

        /// <summary>
        /// The PES being assembled for this PID; TS_DePacket queues or discards it and replaces it
        /// on each payload-unit-start packet.
        /// </summary>
        public PES_Packet m_cur_pespacket = null;

        public bool IsPES()
        {
            return (PID_KIND == TS_PID_KIND.PES);
        }

        /// <summary>
        /// Holds a TS_PAT for the PAT, a TS_PMT for a PMT, and a TS_PMT_StreamInfo for a PES PID.
        /// </summary>
        public object Table = null;	// PAT, PMT, PESMARKER

        public CodecKind GetCodec()
        {
            if (!IsPES())
                return CodecKind.Unknown;

            if (Table != null)
            {
                // The cast holds because TS_DePacket stores stream info only in the table of PES
                // PIDs.
                TS_PMT.TS_PMT_StreamInfo st = (TS_PMT.TS_PMT_StreamInfo)Table;

                switch (st.StreamType)
                {
                    // Under the MPEG-2 systems stream type assignments, 0x1b is H.264 video and
                    // 0x0f is AAC audio in ADTS framing.
                    case 0x1b:
                        {
                            return CodecKind.H264;
                        }
                    case 0xc0:
                        {
                            return CodecKind.AAC;
                        }
                    case 0x0f:
                        {
                            return CodecKind.AAC;
                        }
                    default:
                        {
                            return CodecKind.Unknown;
                        }
                }
            }
            else
                return CodecKind.Unknown;
        }
    };
}
