/*
 * Demultiplexes transport stream packets one at a time. AppendPacket files each packet under its
 * PID, learns the program map PIDs from the PAT on PID 0, and then registers each PMT's elementary
 * PIDs as PES streams. Packets on PES PIDs are gathered into one PES_Packet per PID. A finished
 * packet is queued when the next payload-unit-start packet arrives on that PID. Callers feed
 * packets through AppendPacket and drain results in arrival order with GetCompletedPES, and the
 * PID table is the state the two share.
 */
using System.Collections.Generic;

namespace IxvoTor
{
    public class TS_DePacket
    {
        public bool IsPATExist = false;

        /// <summary>
        /// Indexed directly by PID, so 8192 slots cover every 13-bit PID value; a slot stays null
        /// until a packet or a PMT entry names that PID.
        /// </summary>
        public TS_PID_INFO[] m_pid_table = new TS_PID_INFO[8192];

        /// <summary>
        /// Finished PES packets, oldest first; GetCompletedPES takes from the front.
        /// </summary>
        System.Collections.Generic.List<PES_Packet> m_PES_list = new System.Collections.Generic.List<PES_Packet>();

        public PES_Packet GetCompletedPES()
        {
            // Returns null instead of waiting when nothing has completed yet.
            if (m_PES_list.Count == 0)
                return null;

            PES_Packet PES = m_PES_list[0];
            m_PES_list.RemoveAt(0);

            return PES;
        }

        public void End()
        {
        }

        /// <summary>
        /// Appends a packet.
        /// </summary>
        public TS_PID_INFO AppendPacket(TsPacket ts)
        {
            TS_PID_INFO pidinfo = m_pid_table[ts.m_PID];

            if (pidinfo == null)
            {
                pidinfo = new TS_PID_INFO();
                m_pid_table[ts.m_PID] = pidinfo;
                
                pidinfo.PID = ts.m_PID;
            }

            // ＰＡＴだったら、ＰＭＴを調べて・・・。それ以外は???。
            if (ts.m_PID == 0)
            {
                // PATテーブルを解析する
                TS_PAT pat = new TS_PAT();
                pat.Set(ts.m_data, ts.m_ESOffset);

                IsPATExist = true;

                // Only the first PAT is kept; later PAT packets are still parsed and still set
                // IsPATExist, but they never replace the stored table.
                if (pidinfo.Table == null)
                {
                    pidinfo.Table = pat;
                    pidinfo.PID_KIND = TS_PID_INFO.TS_PID_KIND.PAT;
                }
            }
            else if (pidinfo.PID_KIND == TS_PID_INFO.TS_PID_KIND.UNKNOWN)
            {
                // A non-PAT PID cannot be classified before PID 0 has been seen, so the packet is
                // dropped and null is returned.
                if (m_pid_table[0] == null) return null;

                TS_PAT pat = (TS_PAT)m_pid_table[0].Table;
                // このTSはPMTであるはずだ・・・・本当にそうか？
                if (pat.m_hash.ContainsValue(ts.m_PID))
                {
                    // A PID listed as a PMT PID in the PAT becomes a PMT, and since its kind
                    // leaves UNKNOWN, only its first packet is ever parsed; PIDs the PAT does not
                    // list stay UNKNOWN and are checked again on every packet.
                    pidinfo.PID_KIND = TS_PID_INFO.TS_PID_KIND.PMT;
                    // PMTテーブルにマークする
                    TS_PMT pmt = new TS_PMT();
                    pidinfo.Table = pmt;
                    pmt.Set(ts.m_data, ts.m_ESOffset + 1);

                    foreach (int pid in pmt.m_hash_element.Keys)
                    {
                        TS_PMT.TS_PMT_StreamInfo st = (TS_PMT.TS_PMT_StreamInfo)pmt.m_hash_element[pid];

                        // Elementary PIDs that are already known as PAT, PMT or PES keep their
                        // existing kind and table.
                        if (m_pid_table[pid] == null)
                        {
                            m_pid_table[pid] = new TS_PID_INFO();

                            m_pid_table[pid].PID = pid;
                            m_pid_table[pid].PID_KIND = TS_PID_INFO.TS_PID_KIND.PES;
                            m_pid_table[pid].Table = st;
                        }
                        else if (m_pid_table[pid].PID_KIND == TS_PID_INFO.TS_PID_KIND.UNKNOWN)
                        {
                            m_pid_table[pid].PID_KIND = TS_PID_INFO.TS_PID_KIND.PES;
                            m_pid_table[pid].Table = st;
                        }
                    }
                }
            }
            else if (pidinfo.PID_KIND == TS_PID_INFO.TS_PID_KIND.PES)
            {
                ts.m_pidInfo = pidinfo;

                // A payload-unit-start packet closes the PES in progress on this PID and opens a
                // new one; continuation packets seen before the first start are dropped.
                if (ts.m_PayloadUnitStart == 1)
                {
                    // 前のPESが完成したので、代表に渡しちゃいます。
                    if (pidinfo.m_cur_pespacket != null)
                    {
                        // 不正なPESは追加しない。
                        if (pidinfo.m_cur_pespacket.EndAppend())
                        {
                            m_PES_list.Add(pidinfo.m_cur_pespacket);
                        }
                        pidinfo.m_cur_pespacket = null;
                    }


				    pidinfo.m_cur_pespacket = new PES_Packet();

				    pidinfo.m_cur_pespacket.BeginAppend(ts, pidinfo);
                }
                else
                {
                    if (pidinfo.m_cur_pespacket != null)
                    {
                        pidinfo.m_cur_pespacket.Append(ts);
                    }
                }
            }

            // Null only when no PAT has been seen yet; otherwise this is the table slot for the
            // packet's PID.
            return pidinfo;
        }
    }
}
