/*
 * Groups four LanveNia UDP references, split into rtp and rtcp pairs, all starting null.
 */
using LanveNia;
namespace IxvoTor
{
    public class RelayInfo
    {
        public UDP m_V_rtp= null;
        public UDP m_V_rtcp= null;
        public UDP m_A_rtp= null;
        public UDP m_A_rtcp= null;
    }
}
