/*
 * Runs a small DHCP server that hands out addresses sharing the first three bytes of the server's
 * own IPv4 address, each address being a slot in a 256-entry table indexed by the last byte. Open
 * builds the table, optionally reloads remembered MAC addresses from an INI-style file, and starts
 * two threads through ThreadMonitor objects. One thread receives requests on UDP port 67 and
 * answers them. The other expires stale offers and leases every five seconds. ParserForDHCPPacket
 * both decodes received packets and builds replies. Each table slot carries its own lock, and the
 * MAC access list is guarded by its SyncRoot.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Text;
using System.Net;

using System.Net.Sockets;
using SolsaFen;
using System.Threading;
using System.IO;

namespace LanveNia
{
    /// <summary>
    /// Logging goes through WriteLog, which this class does not define; Close finishes by calling
    /// the base type's Close.
    /// </summary>
    public class ObderelDHCPServer : ObderelParentObj
    {
        //-----------------------------------
        // 접근 통제
        //
        int m_AccessMethod = 0;  //0: disable, 1:allow, 2:deny
        /// <summary>
        /// Holds lowercased, dash-separated MAC prefixes built by SetAccessCtrl and scanned by
        /// ThreadForDhcp, each side under this list's SyncRoot.
        /// </summary>
        System.Collections.ArrayList m_AccessList = new System.Collections.ArrayList();

        /// <summary>
        /// ThreadForDhcp creates and binds this socket whenever it finds the field null, so setting
        /// it to null makes the next loop pass bind to the current m_ServerIP.
        /// </summary>
        UdpClient m_udp = null;
        /// <summary>
        /// An empty path turns SaveTable and LoadTable into no-ops, so nothing persists unless
        /// SetTableFilePath is called before Open.
        /// </summary>
        string m_tablefilepath = "";

        /// <summary>
        /// Owns the receive thread; the thread reads IsContinue and Sleep from this field, and
        /// Close and the ServerIP setter stop it through Delete.
        /// </summary>
        ThreadMonitor m_monitorDhcp = null;
        /// <summary>
        /// Owns the five-second expiry thread that runs ThreadMngClientTable.
        /// </summary>
        ThreadMonitor m_monitorMngClient = null;

        /// <summary>
        /// Slots stay null until Open fills the table, so table methods called earlier hit a null
        /// slot. GetMacAddresslist then returns an empty list, and SaveTable's error is logged.
        /// </summary>
        public ObderelDHCPServer()
        {
            m_DhcpClients[0] = null;
            m_DhcpClients[1] = null;
        }

        /// <summary>
        /// Replaces the whole access list under its lock, and the receive thread applies the new
        /// method and list to the next packet. Each line needs at least 12 characters, and
        /// characters after the twelfth are ignored. A shorter line throws IndexOutOfRangeException
        /// out of the method after the lock is released, which leaves only the entries added before
        /// it.
        /// </summary>
        public void SetAccessCtrl(int method, string list)
        {
            m_AccessMethod = method;

            //-------------------------------------------
            // MAC 주소 목록을 만듦
            //
            lock (m_AccessList.SyncRoot)
            {
                m_AccessList.Clear();

                // Only CRLF separates entries, so text with bare LF line ends becomes one line and
                // yields a single entry from its first 12 characters.
                string[] lines = list.Split(new string[] { "\r\n" }, StringSplitOptions.RemoveEmptyEntries);

                for (int i = 0; i < lines.Length; ++i)
                {
                    // Converts "001a2b3c4d5e" into "00-1a-2b-3c-4d-5e", which matches the first 17
                    // characters of a lowercased chaddr. The check in ThreadForDhcp is a prefix match.
                    string mac = string.Format("{0}{1}-{2}{3}-{4}{5}-{6}{7}-{8}{9}-{10}{11}",
                        lines[i][0],
                        lines[i][1],
                        lines[i][2],
                        lines[i][3],
                        lines[i][4],
                        lines[i][5],
                        lines[i][6],
                        lines[i][7],
                        lines[i][8],
                        lines[i][9],
                        lines[i][10],
                        lines[i][11]);

                    // Lowercased because the chaddr getter produces uppercase hex and
                    // ThreadForDhcp lowercases it before comparing.
                    m_AccessList.Add(mac.ToLower());
                }
            }
        }

        //---------------------------------------
        void SaveTable()
        {
            // Writes slots 1 to 255 under section "address", keyed by the slot index, with the MAC
            // string as value. Slot 0 is never stored. Slots with no MAC are written as empty
            // values, so a freshly built table clears the file's entries.
            if (m_tablefilepath.Length == 0)
                return;

            try
            {
                for (int i = 1; i < m_DhcpClients.Length; ++i)
                {
                    if( m_DhcpClients[i]!=null)
                        UtilWINAPI.WritePrivateProfileString("address",
                            i.ToString(),
                            m_DhcpClients[i].m_macaddress,
                            m_tablefilepath);
                }
            }
            catch (Exception elog)
            {
                WriteLog(elog); 
            }

        }

        //---------------------------------------
        void LoadTable()
        {
            // Reads back each key 1 to 255, defaulting to an empty string, so a missing key clears
            // that slot's MAC. Only MACs are restored and statuses stay as Open created them. A
            // remembered MAC still lets FindByMacAddress give that client its old address. The
            // slots must already exist, which Open ensures by building them first.
            if (m_tablefilepath.Length == 0)
                return;

            try
            {
                for (int i = 1; i < m_DhcpClients.Length; ++i)
                {
                    StringBuilder sb = new StringBuilder(256);
                    // Values longer than the 256-character buffer come back cut short.
                    UtilWINAPI.GetPrivateProfileString("address", i.ToString(), "", sb, sb.Capacity, m_tablefilepath);

                    m_DhcpClients[i].BeginEdit();
                    m_DhcpClients[i].m_macaddress = sb.ToString();
                    m_DhcpClients[i].EndEdit();

                    sb = null;
                }
            }
            catch (Exception elog)
            {
                WriteLog(elog);
            }

        }

        public void SetTableFilePath(string path)
        {
            m_tablefilepath = path;
        }

        DhcpServerStatus m_ServerStatus = DhcpServerStatus.NotWork;
        public DhcpServerStatus Status { get { return m_ServerStatus; } }
        /// <summary>
        /// Discards the previous table and builds all 256 slots anew, with each slot's m_LastIpPart
        /// equal to its index. It then either writes this empty table to the file or reloads MACs
        /// from it, marks the gateway slot, and starts both threads. With newconfig true, the
        /// stored MACs are overwritten with empty values. Status stays Open until the receive
        /// thread binds its socket.
        /// </summary>
        public void Open(bool newconfig)
        {
            m_ServerStatus = DhcpServerStatus.Open;


            for (int i = 0; i < m_DhcpClients.Length; ++i)
            {
                m_DhcpClients[i] = new DhcpClient();
                m_DhcpClients[i].m_LastIpPart = i;
            }

            if (newconfig)
                SaveTable();
            else
                LoadTable();

            // 게이트웨이는 사용못함.
            for (int i = 0; i < m_DhcpClients.Length; ++i)
            {

                if (m_DhcpClients[i].m_LastIpPart == m_ServerIP[3])
                {
                    m_DhcpClients[i].m_allocstatus = IPAllocStatus.UseGateway;
                }
            }

            StartThread();
        }

        void StartThread()
        {
            // 관리 모니터 : 핸들까지 닫으려면 쓰레드를 대기상태에서 깨어나게 하는 것이 필요함
            Thread mythread = new Thread(new ThreadStart(ThreadForDhcp));
            // Each monitor field is assigned before Create is called with its thread, so the
            // thread body finds its monitor already set when it reads IsContinue.
            m_monitorDhcp = new ThreadMonitor();
            m_monitorDhcp.Create(mythread);

            // 클라이언트 관리 모니터
            m_monitorMngClient = new ThreadMonitor();
            // The expiry thread is set up after the receive thread, and Close stops it first.
            m_monitorMngClient.Create(new Thread(new ThreadStart(ThreadMngClientTable)));
        }

        /// <summary>
        /// Sets status to Close, stops the expiry thread and then the receive thread, saves the
        /// table and returns status to NotWork. The receive thread's socket is handed to Delete
        /// along with its monitor. An exception skips the remaining steps but is logged, and
        /// base.Close still runs.
        /// </summary>
        public void Close()
        {
            try
            {
                WriteLog("[DHCP] Close()");

                m_ServerStatus = DhcpServerStatus.Close;

                if (m_monitorMngClient != null)
                {
                    m_monitorMngClient.Delete(true, null, null);
                    m_monitorMngClient = null;
                }

                if (m_monitorDhcp != null)
                {
                    m_monitorDhcp.Delete(true, m_udp, null);

                    m_monitorDhcp = null;
                    m_udp = null;
                }

                // The table is saved after both monitors have been deleted, so it holds the last
                // state the threads left.
                SaveTable();

                m_ServerStatus = DhcpServerStatus.NotWork;
            }
            catch (Exception e)
            {
                WriteLog(e);
            }

            base.Close();
            
        }

        // 미사용 관리 ip 
        void ThreadMngClientTable()
        {
            // Every five seconds, each non-gateway slot is checked under its own lock. A confirmed
            // slot older than the lease goes back to NoAlloc but keeps its MAC, so the same client
            // can get the same address again. An offered slot left unanswered for more than 10,000
            // ms becomes NoAlloc and loses its MAC. Slots with no MAC are left alone. An exception
            // in one pass is logged and the loop continues.
            while (m_monitorMngClient.IsContinue)
            {
                try
                {
                    m_monitorMngClient.Sleep(5000);

                    for (int i = 0; i < m_DhcpClients.Length; ++i)
                    {
                        if (m_DhcpClients[i].m_allocstatus == IPAllocStatus.UseGateway)
                            continue;

                        m_DhcpClients[i].BeginEdit();

                        // Environment.TickCount is an int that wraps to negative after about 24.9
                        // days. A stored tick ahead of the current one, such as 2,000,000,000
                        // against -2,000,000,000, is reset to now, which restarts that slot's
                        // timer from zero.
                        if (m_DhcpClients[i].m_allocTick > Environment.TickCount)
                            m_DhcpClients[i].m_allocTick = Environment.TickCount;

                        // Elapsed milliseconds since the slot was last offered or confirmed.
                        int interval = Environment.TickCount - (int)m_DhcpClients[i].m_allocTick;

                        if (m_DhcpClients[i].m_macaddress.Length > 0)
                        {
                            if (m_DhcpClients[i].m_allocstatus == IPAllocStatus.Confirm)
                            {                                
                                // The 24-hour lease is 86,400,000 ms here, while replies send it
                                // as 86,400 seconds.
                                if (interval > m_leaseTime.TotalMilliseconds)
                                {
                                    m_DhcpClients[i].m_allocstatus = IPAllocStatus.NoAlloc;
                                }
                            }
                            else if (m_DhcpClients[i].m_allocstatus == IPAllocStatus.Offer)
                            {                                
                                if (interval > 10000)
                                {
                                    m_DhcpClients[i].m_allocstatus = IPAllocStatus.NoAlloc;
                                    m_DhcpClients[i].m_macaddress = "";
                                }
                            }                            
                        }

                        m_DhcpClients[i].EndEdit();
                    }

                }
                catch (Exception e)
                {
                    WriteLog(e);
                }
            }

            // Reached once IsContinue turns false, letting the monitor know the thread has
            // finished.
            m_monitorMngClient.ThreadExit();
        }

        /// 엔진 설정 ////////////////////////////
        byte[] m_ServerIP = new Byte[] { 192, 168, 8, 1 };
        byte[] m_SubnetMask = new Byte[] { 255, 255, 255, 0 };
        byte[] m_dns0 = new Byte[] { 168, 126, 63, 1 };
        byte[] m_dns1 = new Byte[] { 168, 126, 63, 2 };

        /// <summary>
        /// Indexed by the last address byte. FindForOffer and FindByMacAddress search only from
        /// index 2, so slots 0 and 1 are never handed out.
        /// </summary>
        DhcpClient[] m_DhcpClients = new DhcpClient[256];
        /// <summary>
        /// Sent in replies as whole seconds and used by the expiry thread as milliseconds.
        /// </summary>
        TimeSpan m_leaseTime = new TimeSpan(24, 0, 0);
        bool m_bNeedNack = false;
        // Address the replies are broadcast to, since the clients have no address yet.
        public string ReplyIP = "255.255.255.255";

        ////////////////////////////////////////////

        private string getIp(Byte[] ipstream)
        {
            System.Text.StringBuilder sb = new StringBuilder();
            for (int i = 0; i < ipstream.Length; ++i)
            {
                sb.Append(ipstream[i].ToString());

                if (i + 1 == ipstream.Length)
                    break;

                sb.Append(".");
            }
            return sb.ToString();
        }
        private void setIp(string str, ref byte[] iparray)
        {
            // Each dot-separated part goes through Convert.ToByte, so "256" or "a" throws before
            // the target is assigned, leaving the old value. The array gets one byte per part,
            // whatever their count.
            string[] ips = str.Split('.');

            byte[] iparr = new Byte[ips.Length];


            for (int i = 0; i < ips.Length; ++i)
            {
                iparr[i] = Convert.ToByte(ips[i]);
            }
            iparray = iparr;
        }

        //
        // 서버에서 사용할 Ip 주소 정보
        //
        public string ServerIP
        {
            // Setting the current value does nothing. Before Open the address is only stored.
            // While the server runs, it stops both threads, saves the table and calls Open(false),
            // which rebuilds the slots, reloads the MACs and re-marks the gateway slot for the new
            // address. All statuses start again at NoAlloc.
            set
            {
                if (ServerIP != value)
                {
                    setIp(value, ref m_ServerIP);
                    if (m_monitorDhcp != null)
                    {
                        // The running threads and the socket on the old address stop first, and
                        // the clients' table is saved for Open to read back.
                        m_monitorMngClient.Delete(true, null, null);
                        m_monitorDhcp.Delete(true, m_udp, null);
                        m_udp = null;
                        SaveTable();
                        this.Open(false);
                    }
                }
            }
            get
            {
                return getIp(m_ServerIP);
            }
        }

        public string SubnetMask
        {
            set
            {
                // The mask, like the DNS values, needs no restart, because every reply reads these
                // properties when it is built.
                setIp(value, ref m_SubnetMask);
            }
            get
            {
                return getIp(m_SubnetMask);
            }
        }

        public string Dns0
        {
            set
            {
                setIp(value, ref m_dns0);
            }
            get
            {
                return getIp(m_dns0);
            }
        }

        public string Dns1
        {
            set
            {
                setIp(value, ref m_dns1);
            }
            get
            {
                return getIp(m_dns1);
            }
        }

        ////////////////////////////////////////////
        public List<string> GetMacAddresslist()
        {
            // Returns the MACs of confirmed slots, in the chaddr getter's uppercase 16-byte dashed
            // form. Any exception, such as a null slot before Open, ends the scan silently and
            // returns what was collected.
            List<string> liststr = new List<string>();

            try
            {
                for (int i = 0; i < m_DhcpClients.Length; ++i)
                {
                    if (m_DhcpClients[i].m_allocstatus == IPAllocStatus.Confirm)
                    {
                        liststr.Add(m_DhcpClients[i].m_macaddress);
                    }
                }
            }
            catch (Exception)
            {
            }
            return liststr;
        }

        /// <summary>
        /// The values are the one-byte DHCP message types carried in option 53. No is returned by
        /// Kind when that option is absent. Other message-type bytes cast to unnamed values, and
        /// ThreadForDhcp treats them as unknown.
        /// </summary>
        public enum DhcpPacketKind : int
        {
            No = ~99,
            Discovery = 1,
            Offer = 2,// DHCP is responding to a client request
            Request = 3,
            Ack = 5,
            NAck = 6,
            Inform = 8// Client has its own Ip address and is asking for information
        }
        /// <summary>
        /// A slot moves from NoAlloc to Offer in FindForOffer and to Confirm on a Request or
        /// Inform. The expiry thread moves it back to NoAlloc. UseGateway is set only by Open and
        /// never changes.
        /// </summary>
        public enum IPAllocStatus
        {
            NoAlloc = 0,
            Offer, // DhcpPacketKind.Offer을 보냈음.
            Confirm,// DhcpPacketKind.Ack를 보냈음.
            UseGateway
        }

        /// <summary>
        /// One address slot. Its fields are public, and writers bracket their changes with
        /// BeginEdit and EndEdit.
        /// </summary>
        public class DhcpClient
        {
            // 스레드 동기화 때문에 ....

            public void BeginEdit()
            {
                // Uses Monitor on a private object, so calls are reentrant on one thread and every
                // BeginEdit must be matched by EndEdit on the same thread.
                Monitor.Enter(m_lockobject);
            }
            public void EndEdit()
            {
                Monitor.Exit(m_lockobject);
            }

            object m_lockobject = new object();
            public int m_LastIpPart = 0;
            public string m_macaddress = "";
            public IPAllocStatus m_allocstatus = IPAllocStatus.NoAlloc;
            /// <summary>
            /// Holds the Environment.TickCount value, in milliseconds, from the last discovery,
            /// offer or request for this slot.
            /// </summary>
            public long m_allocTick = 0; // 할당한 시간
        }


        private DhcpClient FindForOffer( string macaddress)
        {
            DhcpClient retclientinfo=null;

            try
            {
                int i;

                for (i = 2; i < m_DhcpClients.Length; ++i )
                {
                    // UseGateway slots fail the NoAlloc test, so the server's own address is
                    // skipped by both passes.
                    if (m_DhcpClients[i].m_allocstatus == IPAllocStatus.NoAlloc &&
                        m_DhcpClients[i].m_macaddress.Length == 0)
                    {
                        retclientinfo = m_DhcpClients[i];
                        break;
                    }
                }
                if (retclientinfo == null)
                {
                    for (i = 2; i < m_DhcpClients.Length; ++i)
                    {
                        if (m_DhcpClients[i].m_allocstatus == IPAllocStatus.NoAlloc)
                        {
                            retclientinfo = m_DhcpClients[i];
                            break;
                        }
                    }
                }
                if (retclientinfo != null)
                {
                    retclientinfo.BeginEdit();
                    retclientinfo.m_allocstatus = IPAllocStatus.Offer;
                    retclientinfo.m_allocTick = Environment.TickCount;
                    retclientinfo.m_macaddress = macaddress;
                    retclientinfo.EndEdit();
                }
            }
            catch (Exception e)
            {
                WriteLog(e);
            }

            return retclientinfo;
        }

        private DhcpClient FindByMacAddress(string mac)
        {
            // Returns the lowest slot from 2 whose MAC equals the argument exactly, whatever its
            // status, including a NoAlloc slot that only remembers the client. The match is
            // case-sensitive. Stored MACs and lookups both come from the chaddr getter or the file
            // it filled, so they share one format. The result is null when no slot matches.
            for (int i = 2; i < m_DhcpClients.Length; ++i )
            {
                if (m_DhcpClients[i].m_allocstatus == IPAllocStatus.UseGateway)
                    continue;

                if (m_DhcpClients[i].m_macaddress == mac)
                    return m_DhcpClients[i];
            }
            return null;
        }

        public enum HardwareType : int
        {
            /// <summary>
            /// Replies always use Ethernet; the other values are not read here.
            /// </summary>
            Ethernet = 0x01,
            Experimental_Ethernet = 0x02,
            Amateur_Radio_AX_25 = 0x03,
            Proteon_ProNET_Token_Ring = 0x04,
            Chaos = 0x05,
            IEEE_802_Networks = 0x06,
            ARCNET = 0x07,
            Hyperchannel = 0x08,
            Lanstar = 0x09,
            Autonet_Short_Address = 0x0a,
            LocalTalk = 0x0b,
            LocalNet_IBM_PCNet_or_SYTEK_LocalNET = 0x0c,
            Ultra_link = 0x0d,
            SMDS = 0x0e,
            Frame_Relay = 0x0f,
            Asynchronous_Transmission_Mode = 0x10
        }
        public enum OpType : int
        {
            /// <summary>
            /// Requests arrive as BOOTREQUEST; every reply is built as BOOTREPLY.
            /// </summary>
            BOOTREQUEST = 1,
            BOOTREPLY = 2
        }
        /// <summary>
        /// Reading side: Parse keeps the received buffer, the fixed-field getters read from it at
        /// fixed offsets, and the options go into m_optiontable. Writing side: the fixed-field
        /// setters write into m_writestream at the same offsets, the option setters fill
        /// m_optiontable, and GetBytes appends everything after the header. The fixed-field getters
        /// need Parse to have run first, since m_data starts null.
        /// </summary>
        public class ParserForDHCPPacket
        {
            private byte[] m_data;
            /// <summary>
            /// Builds the 236-byte fixed header. op through hops take bytes 0 to 3, xid 4 to 7,
            /// secs and flags 8 to 11, and the four addresses 12 to 27. chaddr then takes 28 to 43,
            /// sname 44 to 107 and file 108 to 235. Every field must be set before GetBytes, which
            /// appends at the stream's end.
            /// </summary>
            MemoryStream m_writestream = new MemoryStream();
            /// <summary>
            /// Keyed by OptionMsgType, so each option appears at most once and a later value
            /// replaces an earlier one. Hashtable enumeration order is unspecified, so GetBytes
            /// emits the options in no fixed order.
            /// </summary>
            Hashtable m_optiontable = new Hashtable();

            private void setIp(OptionMsgType type , string str)
            {
                // Turns a dotted string into option bytes, one per part, so a joined pair of
                // addresses becomes eight bytes.
                string[] ips = str.Split('.');

                OptionPart item = new OptionPart();

                item.m_kind = type;
                item.m_data = new Byte[ips.Length];

                for (int i = 0; i < ips.Length; ++i)
                {
                    item.m_data[i] = Convert.ToByte(ips[i]);
                }

                if (m_optiontable.ContainsKey(type))
                {
                    m_optiontable[type] = item;
                }
                else
                {
                    m_optiontable.Add(type, item);
                }
            }

            private string getIp(OptionMsgType type)
            {
                // Joins an option's bytes with dots, or returns "" when the option is absent.
                if (m_optiontable.ContainsKey(type))
                {
                    OptionPart part = (OptionPart)m_optiontable[type];

                    System.Text.StringBuilder sb = new StringBuilder();
                    for (int i = 0; i < part.m_data.Length; ++i)
                    {
                        sb.Append(part.m_data[i].ToString());

                        if (i + 1 == part.m_data.Length)
                            break;

                        sb.Append(".");
                    }
                    return sb.ToString();
                }
                else
                    return "";
            }

            public DhcpPacketKind Kind
            {
                set
                {
                    // Stores option 53 with the single message-type byte.
                    OptionPart part = new OptionPart();

                    part.m_kind = OptionMsgType.DHCP_MsgType;
                    part.m_data = new Byte[1];

                    part.m_data[0] = (Byte)value;

                    if (m_optiontable.ContainsKey(OptionMsgType.DHCP_MsgType))
                    {
                        m_optiontable[OptionMsgType.DHCP_MsgType] = part;
                    }
                    else
                    {
                        m_optiontable.Add(OptionMsgType.DHCP_MsgType, part);
                    }
                }

                get
                {
                    // Reads only the option's first byte.
                    if (m_optiontable.ContainsKey(OptionMsgType.DHCP_MsgType))
                    {
                        OptionPart part = (OptionPart)m_optiontable[OptionMsgType.DHCP_MsgType];

                        return (DhcpPacketKind)part.m_data[0];
                    }
                    else
                        return DhcpPacketKind.No;
                }
            }

            public string DhcpServerIp
            {
                get
                {
                    // Option 54, server identifier, filled with the server's own address in every
                    // reply.
                    return getIp(OptionMsgType.DHCP_ServierIdentifier);
                    
                }
                set
                {
                    setIp(OptionMsgType.DHCP_ServierIdentifier, value);
                    return;
                }
            }
            public ulong LeaseTime
            {
                set
                {
                    // Values up to 0xFFFFFFFF go out as four bytes in network order: the swap
                    // reverses BitConverter's output, which is little-endian on a little-endian
                    // host. For example, 86,400 seconds (0x00015180) becomes 00 01 51 80. Larger
                    // values are stored as eight bytes in BitConverter order.
                    OptionPart part = new OptionPart();

                    part.m_kind = OptionMsgType.DHCP_LeaseTime;

                    if (value > 0xFFFFFFFF)
                    {
                        part.m_data = System.BitConverter.GetBytes(value);
                    }
                    else
                    {
                        part.m_data = System.BitConverter.GetBytes((uint)value);
                        Byte tmp = part.m_data[0];

                        part.m_data[0] = part.m_data[3];
                        part.m_data[3] = tmp;

                        tmp = part.m_data[1];
                        part.m_data[1] = part.m_data[2];
                        part.m_data[2] = tmp;
                    }

                    if (m_optiontable.ContainsKey(OptionMsgType.DHCP_LeaseTime))
                    {
                        m_optiontable[OptionMsgType.DHCP_LeaseTime] = part;
                    }
                    else
                    {
                        m_optiontable.Add(OptionMsgType.DHCP_LeaseTime, part);
                    }
                }
                get
                {
                    // Returns 0 when the option is absent or its length is neither 4 nor 8.
                    if (m_optiontable.ContainsKey(OptionMsgType.DHCP_LeaseTime))
                    {
                        OptionPart part = (OptionPart)m_optiontable[OptionMsgType.DHCP_LeaseTime];

                        if (part.m_data.Length == 4)
                        {
                            return System.BitConverter.ToUInt32(part.m_data, 0);
                        }
                        else
                            if (part.m_data.Length == 8)
                            {
                                return System.BitConverter.ToUInt64(part.m_data, 0);
                            }
                    }

                    return 0;
                }
            }

            public string SubnetMask
            {
                // Option 1, subnet mask.
                set { setIp(OptionMsgType.DHCP_SubnetMask, value); return; }
                get { return getIp(OptionMsgType.DHCP_SubnetMask); }
            }

            public string AllocClientIP
            {
                // Option 50, the requested address; the server never reads it.
                set { setIp(OptionMsgType.DHCP_RequestedIP, value); return; }
                get { return getIp(OptionMsgType.DHCP_RequestedIP); }
            }

            public string RouterIp
            {
                // Option 3, router; replies set it to the server's own address.
                set { setIp(OptionMsgType.DHCP_Router, value); return; }
                get { return getIp(OptionMsgType.DHCP_Router); }
            }

            public string[] DomainNameServer
            {
                // A four-byte option comes back as a single address, and a length other than four
                // or eight bytes gives null.
                get
                {
                    string str = getIp(OptionMsgType.DHCP_Dns);

                    string[] ips = str.Split('.');

                    if (ips.Length == 4)
                    {
                        string[] ret = new string[1];

                        ret[0] = str;

                        return ret;
                    }
                    else
                        if (ips.Length == 8)
                        {
                            string[] ret = new string[6];
                            ret[0] = string.Format("{0}.{1}.{2}.{3}", ips[0],ips[1],ips[2],ips[3]);
                            ret[1] = string.Format("{0}.{1}.{2}.{3}", "");
                            ret[2] = ips[4];
                            ret[3] = ips[5];
                            ret[4] = ips[6];
                            ret[5] = ips[7];
                            return ret;
                        }
                    return null;
                }
                set
                {
                    string str="";
                    for (int i = 0; i < value.Length; ++i)
                    {
                        str += value[i];

                        if (i + 1 == value.Length)
                            break;

                        str += ".";
                    }

                    setIp(OptionMsgType.DHCP_Dns, str);
                    return;
                }
            }

            public OpType op
            {
                get
                {
                    // Each fixed-field getter reads straight from the received buffer, so a packet
                    // shorter than the field's offset throws IndexOutOfRangeException.
                    return (OpType)m_data[0];
                }
                set
                {
                    // Each setter first moves to its field's offset, and MemoryStream zero-fills
                    // any gap, so the fields may be set in any order.
                    m_writestream.Position = 0;

                    m_writestream.WriteByte((Byte)value);
                }
            }


            public HardwareType htype
            {
                get { return (HardwareType)m_data[1]; }
                set
                {
                    m_writestream.Position = 1;

                    m_writestream.WriteByte((Byte)value);
                }
            }

            public Byte hlen
            {
                get { return m_data[2]; }
                set
                {
                    m_writestream.Position = 2;

                    m_writestream.WriteByte(value);
                }
            }

            public Byte hops
            {
                get { return m_data[3]; }
                set
                {
                    m_writestream.Position = 3;

                    m_writestream.WriteByte(value);
                }
            }

            public uint Xid
            {
                get
                {
                    // Xid is read and written with BitConverter's host order, so copying a
                    // request's Xid into a reply reproduces the same four bytes on the wire.
                    return System.BitConverter.ToUInt32(m_data, 4);
                }
                set
                {
                    m_writestream.Position = 4;

                    Byte[] tmp = System.BitConverter.GetBytes(value);

                    m_writestream.Write(tmp, 0, tmp.Length);
                }

            }

            public ushort Secs
            {
                get { return System.BitConverter.ToUInt16(m_data, 8); }
                set
                {
                    m_writestream.Position = 8;

                    Byte[] tmp = System.BitConverter.GetBytes(value);

                    m_writestream.Write(tmp, 0, tmp.Length);
                }

            }
            public ushort Flags
            {
                get { return System.BitConverter.ToUInt16(m_data, 10); }
                // Flags also round-trip byte for byte, so a reply keeps the client's broadcast bit
                // as sent.
                set
                {
                    m_writestream.Position = 10;

                    Byte[] tmp = System.BitConverter.GetBytes(value);

                    m_writestream.Write(tmp, 0, tmp.Length);
                }

            }
            public string ciaddr
            {
                get
                {
                    return string.Format("{0}.{1}.{2}.{3}", m_data[12], m_data[13], m_data[14], m_data[15]);
                }
                set
                {
                    // A string without exactly four dot-separated parts writes nothing, leaving
                    // the field's bytes as they were.
                    string[] ips = value.Split('.');

                    if (ips.Length == 4)
                    {
                        m_writestream.Position = 12;

                        m_writestream.WriteByte(Convert.ToByte(ips[0]));
                        m_writestream.WriteByte(Convert.ToByte(ips[1]));
                        m_writestream.WriteByte(Convert.ToByte(ips[2]));
                        m_writestream.WriteByte(Convert.ToByte(ips[3]));
                    }

                }
            }

            public string yiaddr
            {
                get
                {
                    return string.Format("{0}.{1}.{2}.{3}", m_data[16], m_data[17], m_data[18], m_data[19]);
                }
                set
                {
                    string[] ips = value.Split('.');

                    if (ips.Length == 4)
                    {
                        m_writestream.Position = 16;

                        m_writestream.WriteByte(Convert.ToByte(ips[0]));
                        m_writestream.WriteByte(Convert.ToByte(ips[1]));
                        m_writestream.WriteByte(Convert.ToByte(ips[2]));
                        m_writestream.WriteByte(Convert.ToByte(ips[3]));
                    }

                }
            }

            public string siaddr
            {
                get
                {
                    return string.Format("{0}.{1}.{2}.{3}", m_data[20], m_data[21], m_data[22], m_data[23]);
                }
                set
                {
                    string[] ips = value.Split('.');

                    if (ips.Length == 4)
                    {
                        m_writestream.Position = 20;

                        m_writestream.WriteByte(Convert.ToByte(ips[0]));
                        m_writestream.WriteByte(Convert.ToByte(ips[1]));
                        m_writestream.WriteByte(Convert.ToByte(ips[2]));
                        m_writestream.WriteByte(Convert.ToByte(ips[3]));
                    }

                }
            }

            public string giaddr
            {
                get
                {
                    return string.Format("{0}.{1}.{2}.{3}", m_data[24], m_data[25], m_data[26], m_data[27]);
                }
                set
                {
                    string[] ips = value.Split('.');

                    if (ips.Length == 4)
                    {
                        m_writestream.Position = 24;

                        m_writestream.WriteByte(Convert.ToByte(ips[0]));
                        m_writestream.WriteByte(Convert.ToByte(ips[1]));
                        m_writestream.WriteByte(Convert.ToByte(ips[2]));
                        m_writestream.WriteByte(Convert.ToByte(ips[3]));
                    }

                }
            }

            public string chaddr
            {
                get
                {
                    // Formats all 16 chaddr bytes as uppercase hex pairs joined by dashes. An
                    // Ethernet MAC 00:1A:2B:3C:4D:5E followed by ten zero bytes gives
                    // "00-1A-2B-3C-4D-5E-00-00-00-00-00-00-00-00-00-00". This string is the key
                    // for the slot table, the saved file and GetMacAddresslist.
                    return string.Format("{0:X02}-{1:X02}-{2:X02}-{3:X02}-{4:X02}-{5:X02}-{6:X02}-{7:X02}-{8:X02}-{9:X02}-{10:X02}-{11:X02}-{12:X02}-{13:X02}-{14:X02}-{15:X02}",
                        m_data[28], m_data[29], m_data[30], m_data[31], m_data[32], m_data[33], m_data[34], m_data[35],
                        m_data[36], m_data[37], m_data[38], m_data[39], m_data[40], m_data[41], m_data[42], m_data[43]);
                }
                set
                {
                    // Parses each dash-separated part as hex and zero-fills to 16 bytes, so the
                    // getter's output copies back unchanged.
                    string[] macParts = value.Split('-');


                    int i = 0;
                    m_writestream.Position = 28;
                    for (; i < macParts.Length; ++i)
                    {
                        m_writestream.WriteByte(Convert.ToByte(macParts[i], 16));
                    }

                    while (i < 16)
                    {
                        m_writestream.WriteByte(0);
                        i++;
                    }

                }
            }

            public string sname
            {
                get
                {
                    // Returns all 64 bytes, trailing NULs included.
                    return System.Text.Encoding.ASCII.GetString(m_data, 44, 64);
                }
                set
                {
                    // Writes the ASCII bytes, then zero-fills the rest of the 64-byte field, so ""
                    // gives 64 zeros.
                    Byte[] data = System.Text.Encoding.ASCII.GetBytes(value);
                    m_writestream.Position = 44;
                    m_writestream.Write(data, 0, data.Length);

                    int i = data.Length;
                    while (i < 64)
                    {
                        m_writestream.WriteByte(0);
                        i++;
                    }
                }
            }

            public string file
            {
                get
                {
                    return System.Text.Encoding.ASCII.GetString(m_data, 108, 128);
                }
                set
                {

                    // Like sname but for the 128-byte boot file field ending at offset 235, which
                    // is the last header byte written.
                    Byte[] data = System.Text.Encoding.ASCII.GetBytes(value);
                    m_writestream.Position = 108;
                    m_writestream.Write(data, 0, data.Length);


                    int i = data.Length;
                    while (i < 128)
                    {
                        m_writestream.WriteByte(0);
                        i++;
                    }
                }
            }

            public void Parse(Byte[] data)
            {
                // Keeps a reference to the caller's buffer rather than a copy. Options are parsed
                // only when the packet has at least 240 bytes and bytes 236 to 239 hold the fixed
                // four-byte value that DHCP places before its options. Otherwise the table stays
                // empty and Kind reports No.
                m_data = data;
                if (m_data.Length >= 240)
                {
                    if (m_data[236] == 99 && m_data[237] == 130 && m_data[238] == 83 && m_data[239] == 99)
                    {
                        int pos = 240;
                        // Walks code-length-value entries. A 255 byte ends the walk, a 0 byte is a
                        // one-byte pad, and an entry whose length byte or value would run past the
                        // buffer ends it as well. For example, bytes 53, 1, 3 at offset 240 store
                        // a message-type option holding 3, which Kind reads as Request, and pos
                        // moves on to 243.
                        while (pos < m_data.Length)
                        {
                            if (m_data[pos] == 255)
                                break;
                            if (m_data[pos] == 0)
                            {
                                pos++;
                                continue;
                            }
                            if (pos + 1 >= m_data.Length)
                                break;
                            if (pos + 2 + m_data[pos + 1] > m_data.Length)
                                break;
                            OptionPart part = new OptionPart();

                            try
                            {
                                part.m_kind = (OptionMsgType)m_data[pos];
                                part.m_data = new Byte[m_data[pos + 1]];


                                Buffer.BlockCopy(m_data, pos + 2, part.m_data, 0, part.m_data.Length);

                                pos = pos + 2 + part.m_data.Length;


                                // A repeated option code keeps the last occurrence.
                                if (m_optiontable.ContainsKey(part.m_kind))
                                {
                                    m_optiontable[part.m_kind] = part;
                                }
                                else
                                    m_optiontable.Add(part.m_kind, part);
                            }
                            catch (Exception)
                            {
                            }
                        }

                    }
                }

            }

            public Byte[] GetBytes()
            {
                // Seeks to the end of the header, then appends the same four fixed bytes that
                // Parse checks for, each option as code, length and value, and the end byte 255.
                // It pads to a multiple of four with zeros, adding four zeros when the length is
                // already aligned. Each call appends all of this again, so an instance is
                // serialized once.
                m_writestream.Flush();

                m_writestream.Seek(0, SeekOrigin.End);

                m_writestream.WriteByte(99);
                m_writestream.WriteByte(130);
                m_writestream.WriteByte(83);
                m_writestream.WriteByte(99);

                foreach (OptionMsgType key in m_optiontable.Keys)
                {
                    OptionPart part = (OptionPart)m_optiontable[key];
                    try
                    {
                        m_writestream.WriteByte((byte)part.m_kind);
                        m_writestream.WriteByte((byte)part.m_data.Length);
                        m_writestream.Write(part.m_data, 0, part.m_data.Length);
                    }
                    catch (Exception)
                    {
                    }
                }
                m_writestream.WriteByte(0xFF);

                // For an Offer: 236 + 4 = 240. Adding options of 3, 6, 6, 6, 10 and 6 bytes gives
                // 277, and the end byte gives 278. 278 % 4 = 2, so two zeros bring the packet to
                // 280 bytes.
                int pad = (int)(m_writestream.Length % 4);

                if (pad == 0)
                {
                    m_writestream.WriteByte(0);
                    m_writestream.WriteByte(0);
                    m_writestream.WriteByte(0);
                    m_writestream.WriteByte(0);
                }
                else
                {
                    pad = (4 - pad);
                    while (pad > 0)
                    {
                        m_writestream.WriteByte(0);
                        pad--;
                    }
                }

                m_writestream.Flush();
                return m_writestream.ToArray();
            }
        }

        /// <summary>
        /// A single option: its code and its value bytes, with the length taken from the array.
        /// </summary>
        public class OptionPart
        {
            public OptionMsgType m_kind = OptionMsgType.No;
            public byte[] m_data = null;
        }

        public enum OptionMsgType : int
        {
            /// <summary>
            /// Parse casts any option byte to this type, so codes not listed are still stored under
            /// unnamed values.
            /// </summary>
            No = 0, // for invalid option
            DHCP_SubnetMask = 1,
            DHCP_Router = 3,
            DHCP_Dns = 6,
            DHCP_HostName = 12,
            DHCP_DomainName = 15,
            DHCP_RequestedIP = 50,
            DHCP_LeaseTime = 51,
            DHCP_MsgType = 53,
            DHCP_ServierIdentifier = 54,
            DHCP_VendorClassIdentifier = 60,
            DHCP_ClientIdentifier = 61,
            DHCP_AutoConfig = 116
        }


        /// <summary>
        /// DHCP 엔진 쓰레드 : 접속제어
        /// </summary>
        void ThreadForDhcp()
        {

            // Main receive loop, run until the monitor stops it. It binds a socket when none
            // exists, blocks in Receive and parses the packet. It then applies MAC access control
            // and answers a Discovery with an Offer, and a Request or Inform with an Ack or a
            // Nack. Everything else gets no reply. An error inside the loop is logged and followed
            // by a one-second pause, so one bad packet does not end the thread.
            try
            {
                WriteLog("[DHCP]  시작");

                while (m_monitorDhcp.IsContinue)
                {
                    try
                    {
                        if (m_udp == null)
                        {
                            // IP Address changed됨.
                            try
                            {
                                // IPAddress accepts only 4 or 16 bytes, so a ServerIP with another
                                // part count fails here. So does an address not present on this
                                // host, and either failure leads to FaileCreateSocket and a retry
                                // every 200 ms.
                                IPAddress ip = new IPAddress(m_ServerIP);

                                IPEndPoint local = new IPEndPoint(ip, 67);

                                // server
                                m_udp = new UdpClient(local);

                                m_udp.EnableBroadcast = true;
                                // Both socket buffers are set to 100 KB.
                                m_udp.Client.ReceiveBufferSize = 1024 * 100;
                                m_udp.Client.SendBufferSize = 1024 * 100;

                                WriteLog("[DHCP] 소켓생성 , EnableBroadcast" + m_udp.EnableBroadcast.ToString());
                            }
                            catch (Exception)
                            {
                                m_ServerStatus = DhcpServerStatus.FaileCreateSocket;
                                m_monitorDhcp.Sleep(200);
                                continue;
                            }

                            m_ServerStatus = DhcpServerStatus.Work;
                        }

                        if (m_udp != null)
                        {
                            // Accepts packets from any sender; Receive fills in the sender's
                            // address and port, and the reply reuses that port.
                            IPEndPoint RemoteIpEndPoint = new IPEndPoint(IPAddress.Any, 0);

                            // Blocks until a message returns on this socket from a remote host.

                            Byte[] receiveBytes = m_udp.Receive(ref RemoteIpEndPoint);


                            ParserForDHCPPacket parser = new ParserForDHCPPacket();

                            parser.Parse(receiveBytes);

                            DhcpPacketKind kind = parser.Kind;

                            #region AccessControl
                            if (m_AccessMethod != 0)
                            {
                                bool find = false;

                                lock (m_AccessList.SyncRoot)
                                {
                                    for (int i = 0; i < m_AccessList.Count; ++i)
                                    {
                                        // A prefix match: the 17-character entry
                                        // "00-1a-2b-3c-4d-5e" matches any lowercased chaddr
                                        // starting with it, ignoring the trailing padding bytes.
                                        if (parser.chaddr.ToLower().IndexOf((string)m_AccessList[i]) == 0)
                                        {
                                            find = true;
                                        }
                                    }
                                }

                                // 배치 모드 이고 찾았으면 계속 진행

                                // 배치 모드 이고 찾았고
                                // 차단모드이면 차단

                                if (m_AccessMethod == 1 && !find)
                                {
                                    // Allow mode with no match: the packet is dropped without any
                                    // reply.
                                    receiveBytes = null;
                                    parser = null;
                                    continue;
                                }
                                else
                                    // 차단 모드이고 찾았으면 차단
                                    if (m_AccessMethod == 2 && find)
                                    {
                                        // Deny mode with a match: the packet is dropped in the
                                        // same way.
                                        receiveBytes = null;
                                        parser = null;
                                        continue;
                                    }
                            }
                            #endregion

                            // parser is client packet

                            // send packet
                            ParserForDHCPPacket sendpacket = new ParserForDHCPPacket();

                            // Every fixed field is written, so the header is exactly 236 bytes
                            // before GetBytes appends the options.
                            sendpacket.op = OpType.BOOTREPLY;
                            sendpacket.htype = HardwareType.Ethernet;
                            sendpacket.hlen = 6;
                            sendpacket.hops = 0;

                            // Xid and Flags are copied from the request so the client can match
                            // the reply and keep its broadcast flag. chaddr is copied as well so
                            // the reply is addressed to the same hardware address.
                            sendpacket.Xid = parser.Xid;
                            sendpacket.Secs = 0;
                            sendpacket.Flags = parser.Flags;
                            sendpacket.ciaddr = "0.0.0.0";
                            sendpacket.yiaddr = "0.0.0.0";
                            sendpacket.siaddr = "0.0.0.0";
                            sendpacket.giaddr = "0.0.0.0";
                            sendpacket.chaddr = parser.chaddr;
                            sendpacket.sname = "";
                            sendpacket.file = "";

                            bool bSendNack = false;

                            WriteLog("[DHCP] xid=" + parser.Xid + " chaddr=" + parser.chaddr + " RemoteEndPoint=" + RemoteIpEndPoint.Address.ToString());

                            if (kind == DhcpPacketKind.Discovery)
                            {
                                // A known client keeps its slot whatever its status, so a repeated
                                // Discovery offers the same address. A slot found this way keeps
                                // its current status, so a remembered NoAlloc slot is not marked
                                // Offer; only its tick is refreshed. An unknown client gets a
                                // fresh slot from FindForOffer.
                                DhcpClient finddhcpclient = FindByMacAddress(parser.chaddr);

                                if (finddhcpclient == null)
                                    finddhcpclient = FindForOffer(parser.chaddr);

                                if (finddhcpclient != null)
                                {
                                    WriteLog("[DHCP] Discovery " + finddhcpclient.m_LastIpPart);

                                    finddhcpclient.BeginEdit();
                                    finddhcpclient.m_allocTick = Environment.TickCount;
                                    finddhcpclient.EndEdit();

                                    sendpacket.yiaddr = string.Format("{0}.{1}.{2}.{3}",
                                        m_ServerIP[0],
                                        m_ServerIP[1],
                                        m_ServerIP[2],
                                        finddhcpclient.m_LastIpPart);

                                    sendpacket.Kind = DhcpPacketKind.Offer;
                                    sendpacket.DhcpServerIp = ServerIP;
                                    // Sent as 86,400 seconds for the 24-hour lease.
                                    sendpacket.LeaseTime = (UInt64)m_leaseTime.TotalSeconds;
                                    sendpacket.SubnetMask = SubnetMask;
                                    sendpacket.DomainNameServer = new string[] { Dns0, Dns1 };
                                    sendpacket.RouterIp = ServerIP;
                                }
                                else
                                {
                                    // When the pool is full, no reply is sent and the client
                                    // simply waits.
                                    sendpacket = null;
                                }
                            }
                            else
                                if (kind == DhcpPacketKind.Request /*종전사용번호 요청*/
                                    || kind == DhcpPacketKind.Inform)
                                {
                                    // Request and Inform are handled alike. The client's existing
                                    // slot, or a new one, is marked Confirm with a fresh tick, and
                                    // the Ack carries the same options as an Offer. The address
                                    // given is always the slot's own, whatever the client asked
                                    // for.
                                    DhcpClient finddhcpclient = FindByMacAddress(parser.chaddr);

                                    if (finddhcpclient == null)
                                        finddhcpclient = FindForOffer(parser.chaddr);

                                    if (finddhcpclient != null)
                                    {
                                        finddhcpclient.BeginEdit();
                                        finddhcpclient.m_allocTick = Environment.TickCount;
                                        finddhcpclient.m_allocstatus = IPAllocStatus.Confirm;
                                        finddhcpclient.EndEdit();

                                        WriteLog("[DHCP] Request " + finddhcpclient.m_LastIpPart);

                                        sendpacket.Kind = DhcpPacketKind.Ack;
                                        sendpacket.DhcpServerIp = ServerIP;
                                        sendpacket.LeaseTime = (UInt64)m_leaseTime.TotalSeconds;
                                        sendpacket.SubnetMask = SubnetMask;
                                        sendpacket.DomainNameServer = new string[] { Dns0, Dns1 };
                                        sendpacket.RouterIp = ServerIP;

                                        WriteLog("[DHCP] Ack " + finddhcpclient.m_LastIpPart);
                                        //Inform이면~~~
                                        if (kind == DhcpPacketKind.Inform)
                                        {
                                            sendpacket.yiaddr = string.Format("{0}.{1}.{2}.{3}",
                                        m_ServerIP[0],
                                        m_ServerIP[1],
                                        m_ServerIP[2],
                                        finddhcpclient.m_LastIpPart);
                                        }
                                        else
                                        {
                                            sendpacket.yiaddr = string.Format("{0}.{1}.{2}.{3}",
                                        m_ServerIP[0],
                                        m_ServerIP[1],
                                        m_ServerIP[2],
                                        finddhcpclient.m_LastIpPart);
                                        }
                                    }
                                    else
                                    {
                                        // A Nack is sent only when neither a matching slot nor a
                                        // free slot exists.
                                        bSendNack = true;
                                        sendpacket = null;  // request이면	NACK을 보내고 새 일을 시작

                                    }

                                    // The whole table is written after every Request or Inform,
                                    // including those answered with a Nack.
                                    SaveTable();

                                }
                                else
                                {
                                    // Unknown packet
                                    WriteLog("[DHCP] Unknown Packet" + (int)parser.Kind);
                                    // Packets with no message-type option or an unhandled type are
                                    // dropped.
                                    sendpacket = null;
                                }

                            if (bSendNack)
                            {
                                WriteLog("[DHCP] Send Nack packet");
                                SendNack(m_udp, parser, RemoteIpEndPoint);
                            }

                            if (sendpacket != null)
                            {
                                Byte[] replyBytes = sendpacket.GetBytes();
                                // Sent to ReplyIP, by default the limited broadcast address, at
                                // the port the request came from.
                                m_udp.Send(replyBytes, replyBytes.Length, ReplyIP, RemoteIpEndPoint.Port);
                                replyBytes = null;
                            }

                            parser = null;
                        }
                    }
                    catch (Exception e)
                    {
                        WriteLog(e);
                        Thread.Sleep(1000);
                    }
                }
                // Reached when IsContinue turns false; the socket is closed before the thread
                // reports its exit.
                m_udp.Close();
            }
            catch (Exception e)
            {
                WriteLog(e);
            }

            WriteLog("[DHCP]  종료");

            m_udp = null;

            // Lets the monitor know the receive thread has finished, after the socket field has
            // been cleared.
            m_monitorDhcp.ThreadExit();
        }

        public enum DhcpServerStatus
        {
            /// <summary>
            /// Open sets Open, a successful bind sets Work and a failed bind sets
            /// FaileCreateSocket. Close sets Close while shutting down and NotWork when done.
            /// </summary>
            NotWork = 0,
            Open = 1,
            Work = 2,
            Close = 3,
            FaileCreateSocket = 4
        }
        private void SendNack(UdpClient udp, ParserForDHCPPacket parser, IPEndPoint RemoteIpEndPoint)
        {
            try
            {
                // Builds a NAK that echoes the client's Xid, Flags, ciaddr and chaddr, leaves
                // yiaddr zero, and carries only the message-type and server-identifier options. It
                // is sent through m_udp to ReplyIP at the client's port, and any error is logged
                // rather than thrown.
                ParserForDHCPPacket sendpacket = new ParserForDHCPPacket();

                sendpacket.op = OpType.BOOTREPLY;
                sendpacket.htype = HardwareType.Ethernet;
                sendpacket.hlen = 6;
                sendpacket.hops = 0;

                sendpacket.Xid = parser.Xid;
                sendpacket.Secs = 0;
                sendpacket.Flags = parser.Flags;
                sendpacket.ciaddr = parser.ciaddr;
                sendpacket.yiaddr = "0.0.0.0";
                sendpacket.siaddr = "0.0.0.0";
                sendpacket.giaddr = "0.0.0.0";
                sendpacket.chaddr = parser.chaddr;
                sendpacket.sname = "";
                sendpacket.file = "";
                sendpacket.Kind = DhcpPacketKind.NAck;

                sendpacket.DhcpServerIp = ServerIP;

                WriteLog("[DHCP] Nack " + parser.ciaddr);
                // send

                Byte[] replyBytes = sendpacket.GetBytes();

                m_udp.Send(replyBytes, replyBytes.Length, ReplyIP, RemoteIpEndPoint.Port);
                replyBytes = null;
            }
            catch (Exception e)
            {
                WriteLog(e);
            }
        }

    }
}
