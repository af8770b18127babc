using System;
using System.Collections;
using System.Collections.Generic;
using System.Text;
using System.Threading;
using System.Net;
using System.Net.Sockets;

using SolsaFen;

namespace LanveNia
{
    class ObderelDnsPacket
    {
        public System.Net.IPEndPoint m_requestPoint = null;

        public static ObderelDnsPacket Parse(byte[] packet)
        {
            ObderelDnsPacket data = new ObderelDnsPacket();
            try
            {
                data.ID = BitConverter.ToUInt16(packet, 0);
                data.OR = (packet[2] & 0x80) == 0 ? false : true;
                data.Opcode = (byte)((packet[2] >> 3) & 0x0f);
                data.AA = (packet[2] & 0x04) == 0 ? false : true;
                data.TC = (packet[2] & 0x02) == 0 ? false : true;
                data.RD = (packet[2] & 0x01) == 0 ? false : true;
                data.RA = (packet[3] & 0x80) == 0 ? false : true;
                data.Z = (byte)((packet[3] >> 4) & 0x0f);
                data.Rcode = (byte)(packet[3] & 0x0f);
                data.QueryCount = (ushort)(packet[4] << 8 | packet[5]);
                data.AnswerCount = (ushort)(packet[6] << 8 | packet[7]);
                data.AuthCount = (ushort)(packet[8] << 8 | packet[9]);
                data.AdditionalCount = (ushort)(packet[10] << 8 | packet[11]);

                int offset = 12;
                
                for (int loop = 0; loop < data.QueryCount; loop++)
                {
                    StringBuilder query = new StringBuilder();
                    while (offset < packet.Length)
                    {
                        if (packet[offset] == 0)
                        {
                            break;
                        }
                        query.Append(Encoding.ASCII.GetString(packet, offset + 1, packet[offset]));
                        query.Append('.');
                        offset += packet[offset] + 1;
                    }
                    offset++;
                    if (query.Length > 0)
                    {
                        ObderelDnsPacketData childdata = new ObderelDnsPacketData();
                        childdata.querydomain = query.ToString();
                        childdata.querydomain = childdata.querydomain.Remove(childdata.querydomain.Length - 1);//tail '.' remove
                        childdata.qType = BitConverter.ToUInt16(packet, offset);
                        childdata.qClass = BitConverter.ToUInt16(packet, offset + 2);

                        data.DataList.Add(childdata);
                        offset += 4;
                    }
                }
            }
            catch (Exception )
            {
                data = null;
            }
            return data;
        }
        public static byte[] CreateAnswer(ushort answerid, string AnswerDomain, string ip, int expireSec)
        {
            byte[] ret = null;
            try
            {
                string[] strips = ip.Split('.');
                string[] doms = AnswerDomain.Split('.');
                int len = 12 + AnswerDomain.Length + 2 + 4 + 2 + 2 + 2 + 4 + 2 + strips.Length;
                ret = new byte[len];
                ret[0] = (byte)(answerid & 0xff);
                ret[1] = (byte)(answerid >> 8);
                ret[2] = 0x81;
                ret[3] = 0x80;
                ret[4] = 0x00;
                ret[5] = 0x01;
                ret[6] = 0x00;
                ret[7] = 0x01;
                ret[8] = 0x00;
                ret[9] = 0x00;
                ret[10] = 0x00;
                ret[11] = 0x00;
                int offset = 12;
                foreach (string s in doms)
                {
                    byte[] bytes = Encoding.ASCII.GetBytes(s);
                    ret[offset] = (byte)bytes.Length;
                    offset++;
                    Buffer.BlockCopy(bytes, 0, ret, offset, bytes.Length);
                    offset += bytes.Length;
                }
                ret[offset] = (byte)0x00;
                offset++;
                ret[offset] = (byte)0x00;
                ret[offset + 1] = (byte)0x01;
                offset += 2;
                ret[offset] = (byte)0x00;
                ret[offset + 1] = (byte)0x01;
                offset += 2;
                ret[offset] = (byte)0xc0;
                ret[offset + 1] = (byte)0x0c;
                offset += 2;
                ret[offset] = (byte)0x00;
                ret[offset + 1] = (byte)0x01;
                offset += 2;
                ret[offset] = (byte)0x00;
                ret[offset + 1] = (byte)0x01;
                offset += 2;
                ret[offset] = (byte)0x00;
                ret[offset + 1] = (byte)0x00;
                ret[offset + 2] = (byte)0x00;
                ret[offset + 3] = (byte)expireSec;
                offset += 4;
                //4bytes
                ret[offset] = (byte)0x00;
                ret[offset + 1] = (byte)strips.Length;
                offset += 2;
                //2bytes
                for (int i = 0; i < strips.Length; i++)
                {
                    ret[offset] = Convert.ToByte(strips[i]);
                    offset++;//1 byte
                }

            }
            catch (Exception)
            {
                return null;
            }
            return ret;
        }
        //ID+Flags
        //Domain+qType+qClass
        //Domain+NameA+qType+qClass+Ttl+Datalen+IP


        public ushort ID = 0;
        public bool OR = false;
        public byte Opcode = 0;
        public bool AA = false;
        public bool TC = false;
        public bool RD = false;
        public bool RA = false;
        public byte Z = 0;
        public byte Rcode = 0;

        public ushort QueryCount = 0;
        public ushort AnswerCount = 0;
        public ushort AuthCount = 0;
        public ushort AdditionalCount = 0;
        public class ObderelDnsPacketData
        {
            public string querydomain = "";
            public ushort qType = 0;
            public ushort qClass = 0;
        }
        public List<ObderelDnsPacketData> DataList = new List<ObderelDnsPacketData>();

    }
    class AdvertisementInfo
    {
        public DateTime m_firstVisitTime = DateTime.Now;
    }
    public class ObderelDNS:SolsaFen.ObderelParentObj
    {
        public static bool m_ActiveAdvertisement = false;
        public static string m_AdvertisementString = "";

        static Hashtable m_AdvertisementCustomList = new Hashtable();
        public static void AddClientInfoForAdvertisementInfo(string ipstring)
        {
            lock (m_AdvertisementCustomList.SyncRoot)
            {
                if (m_AdvertisementCustomList.ContainsKey(ipstring) == false)
                {
                    AdvertisementInfo info = new AdvertisementInfo();
                    m_AdvertisementCustomList.Add(ipstring,info);
                }
            }
        }

        public static bool IsSeenAdvertisement(string ipstring)
        {
            bool ret = false;
            lock (m_AdvertisementCustomList.SyncRoot)
            {
                if (m_AdvertisementCustomList.ContainsKey(ipstring) == true)
                {
                    ret = true;
                }
            }
            return ret;
        }
        public static void SetAdvertisement(bool bactive, string adstring) { m_ActiveAdvertisement = bactive; m_AdvertisementString = adstring;}

        ThreadMonitor m_monitor_mainthread = null;

        ThreadMonitor m_monitor_mainthread_for_realdns = null;
 

        UdpClient m_udp_ClientSide = null;
        UdpClient m_udp_DnsSide = null;
        Hashtable m_hashForClientQuery = new Hashtable();
        Hashtable m_hashForDomainData = new Hashtable();

        Hashtable m_hashForIDDomain = new Hashtable();
        

       public string DNS { get { return m_dnsip; } set { m_dnsip = value; } }
        string m_dnsip = "";

        List<string> m_domainlist = new List<string>();
        public void SetDomainList(List<string> domainlist)
        {
            m_domainlist.Clear();
            m_domainlist.AddRange(domainlist);
        }
        public void AddDomainList(List<string> domainlist)
        {
            m_domainlist.AddRange(domainlist);
        }
        public string WifianIP { get { return m_wifianip; } set { m_wifianip = value; } }
        string m_wifianip = "";

        Queue m_request_datalist = new Queue();

        public bool Open()
        {
            m_monitor_mainthread = new ThreadMonitor();
            m_monitor_mainthread.Create(new Thread(new ThreadStart(ThreadForClient)));
            m_monitor_mainthread_for_realdns = new ThreadMonitor();
            m_monitor_mainthread_for_realdns.Create(new Thread(new ThreadStart(ThreadForRealDns)));
            
            return true;
        }
        void ThreadForRealDns()
        {
            try
            {
                while (m_monitor_mainthread_for_realdns.IsContinue)
                {
                    if (m_udp_DnsSide == null)
                    {
                        try
                        {
                            if (m_dnsip.Length > 0)
                            {
                                m_udp_DnsSide = new UdpClient(m_dnsip, 53);
                                m_udp_DnsSide.Client.ReceiveBufferSize = 1024 * 100;
                                m_udp_DnsSide.Client.SendBufferSize = 1024 * 100;
                            }
                            else
                            {
                                m_monitor_mainthread_for_realdns.Sleep(1000);
                            }
                        }
                        catch (Exception e)
                        {
                            WriteLog( e);
                            m_monitor_mainthread_for_realdns.Sleep(1000);
                            continue;
                        }

                    }
                    else
                    {
                        try
                        {
                            IPEndPoint requestPoint = new IPEndPoint(IPAddress.Any, 0);
                            byte[] packet = null;
                            try
                            {
                                packet = m_udp_DnsSide.Receive(ref requestPoint);

                            }
                            catch (Exception e)
                            {
                                WriteLog( e);
                                m_udp_DnsSide.Close();
                                m_udp_DnsSide = null;
                                continue;
                            }
                            IPEndPoint upstream = m_udp_DnsSide.Client.RemoteEndPoint as IPEndPoint;
                            if (upstream != null && !upstream.Equals(requestPoint))
                            {
                                WriteLog("[DNS] response from unexpected endpoint : " + requestPoint.ToString());
                                continue;
                            }
                            UInt16 id = BitConverter.ToUInt16(packet, 0);
                            lock (m_hashForIDDomain.SyncRoot)
                            {
                                if (m_hashForIDDomain.ContainsKey(id))
                                {
                                    string domain = (string)m_hashForIDDomain[id];

                                    ObderelDnsPacket response = ObderelDnsPacket.Parse(packet);
                                    if (response != null && response.DataList.Count > 0
                                        && string.Equals(response.DataList[0].querydomain, domain, StringComparison.OrdinalIgnoreCase))
                                    {
                                        lock(m_hashForDomainData.SyncRoot)
                                        {
                                        if (m_hashForDomainData.ContainsKey(domain))
                                        {
                                            m_hashForDomainData[domain] = packet;
                                        }
                                        else
                                        {
                                            m_hashForDomainData.Add(domain, packet);
                                        }
                                       

                                    }
                                    m_hashForIDDomain.Remove(id);
                                    }

                                }

                            }

                            if (m_hashForClientQuery.ContainsKey(id))
                            {
                                IPEndPoint ep = (IPEndPoint)m_hashForClientQuery[id];

                                if (m_udp_ClientSide != null)
                                {
                                    WriteLog( "[Domain Response From Real] " + id.ToString());
                                    m_udp_ClientSide.Send(packet, packet.Length, ep);
                                }
                                
                                lock (m_hashForClientQuery.SyncRoot)
                                {
                                    m_hashForClientQuery.Remove(id);
                                }

                            }
                        }
                        catch (Exception e)
                        {
                            WriteLog(e);
                            
                            continue;
                        }
                    }
                }
            }
            catch (Exception e)
            {
                WriteLog( e);
            }
            
            WriteLog("[DNS ] thread Real DNS exit");
            m_udp_DnsSide = null;
                m_monitor_mainthread_for_realdns.ThreadExit();



        }
        private static void ReceiveCallbackFromClient(IAsyncResult ar)
        {
            try
            {
                IPEndPoint requestPoint = new IPEndPoint(IPAddress.Any, 0);
                UdpClient tempsoc = (UdpClient)ar.AsyncState;
                byte[] requestArrayPacket = tempsoc.EndReceive(ar, ref requestPoint);
            }
            catch (Exception)
            {

            }
        }
        
        void ThreadForClient()
        {
            try
            {
                byte[] ip = null;
                while (m_monitor_mainthread.IsContinue)
                {
                    if (m_udp_ClientSide == null)
                    {
                        try
                        {

                            string[] strips = m_wifianip.Split('.');
                            ip = new byte[strips.Length];
                            for (int i = 0; i < strips.Length; i++)
                            {
                                ip[i] = Convert.ToByte(strips[i]);

                            }
                            {
                                WriteLog("[DNS] Binding IP : " + m_wifianip);
                                IPAddress localIp = new IPAddress(ip);
                                IPEndPoint local = new IPEndPoint(localIp, 53);
                                while (m_monitor_mainthread.IsContinue == true)
                                {
                                    try
                                    {
                                        m_udp_ClientSide = new UdpClient(local);
                                        m_udp_ClientSide.Client.ReceiveBufferSize = 1024 * 100;
                                        m_udp_ClientSide.Client.SendBufferSize = 1024 * 100;
                                        WriteLog("[DNS] Create Socket : Success");
                                        break;

                                    }
                                    catch (SocketException )
                                    {
                                        m_udp_ClientSide = null;
                                    }
					            }
                                strips = null;
                            }
                        }
                        catch (Exception)
                        {

                            m_monitor_mainthread.Sleep(100);
                            m_udp_ClientSide = null;
                            continue;
                        }
                    }
                    else
                    {
                        try
                        {
                            IPEndPoint requestPoint = new IPEndPoint(IPAddress.Any, 0);
                            byte[] requestArrayPacket = null;
                            
                            try
                            {
                                requestArrayPacket = m_udp_ClientSide.Receive(ref requestPoint);
                            }
                            catch(Exception e)
                            {
                                SocketException se = (SocketException)e;
                                WriteLog("[ socket error code ] " + se.SocketErrorCode);
                                if (se.SocketErrorCode == SocketError.ConnectionReset)
                                    continue;
                                WriteLog(e);
                                m_udp_ClientSide.Close();
                                m_udp_ClientSide = null;
                            }

                            if (requestArrayPacket != null && m_udp_ClientSide != null)
                            {
                                byte[] clientIp = requestPoint.Address.GetAddressBytes();
                                try
                                {

                                    int i = 0;
                                    for (i = 0; i < 3; i++)
                                    {
                                        if (clientIp[i] != ip[i])
                                            break;
                                    }
                                    clientIp = null;
                                    if (i != 3)//no request
                                        continue;
                                }
                                catch (Exception)
                                {
                                }
                                WriteLog("[DNS] request endpoint : " + requestPoint.Address.ToString());

                                ObderelDnsPacket packet = ObderelDnsPacket.Parse(requestArrayPacket);
                                packet.m_requestPoint = requestPoint;

                                if (packet.DataList.Count > 0)
                                {
                                    ObderelDnsPacket.ObderelDnsPacketData question = packet.DataList[0];
                                    WriteLog("[Domain Request] " + question.querydomain);
                                    if (m_domainlist.Count > 0)
                                    {
                                        bool bhasdomain = false;
                                        foreach (string s in m_domainlist)
                                        {
                                            if(question.querydomain.ToLower() == s.ToLower())
                                            {
                                                bhasdomain = true;
                                            }
                                        }
                                        if (bhasdomain)
                                        {
                                            byte[] message = ObderelDnsPacket.CreateAnswer(packet.ID, question.querydomain, m_wifianip, 60);
                                            m_udp_ClientSide.Send(message, message.Length, requestPoint);

                                            continue;
                                        }
                                    }
                                    if (m_ActiveAdvertisement)
                                    {
                                        string ipstring = requestPoint.Address.ToString();
                                        if (m_AdvertisementCustomList.ContainsKey(ipstring) == false)
                                        {
                                            WriteLog("[DNS ] AD : Not Included : " + ipstring + "  " + m_wifianip);
                                            byte[] message = ObderelDnsPacket.CreateAnswer(packet.ID, question.querydomain, m_wifianip, 1);
                                            m_udp_ClientSide.Send(message, message.Length, requestPoint);
                                            continue;
                                        }
                                    }
                                    UInt16 id = BitConverter.ToUInt16(requestArrayPacket, 0);

                                    bool sentFromCache = false;
                                    lock (m_hashForDomainData.SyncRoot)
                                    {
                                        if (m_hashForDomainData.ContainsKey(question.querydomain))
                                        {
                                            {
                                                byte[] cachedResponse = (byte[])m_hashForDomainData[question.querydomain];
                                                cachedResponse[0] = requestArrayPacket[0];
                                                cachedResponse[1] = requestArrayPacket[1];
                                                WriteLog( "[Domain Response From Cashe] " + question.querydomain);
                                                m_udp_ClientSide.Send(cachedResponse, cachedResponse.Length, requestPoint);
                                                sentFromCache = true;

                                            }

                                        }

                                    }
                                    if (sentFromCache == false)
                                    {

                                        if (m_hashForClientQuery.ContainsKey(id))
                                        {
                                            m_hashForClientQuery[id] = requestPoint;
                                        }
                                        else
                                        {

                                            lock (m_hashForClientQuery.SyncRoot)
                                            {
                                                m_hashForClientQuery.Add(id, requestPoint);
                                            }
                                        }
                                    }
                                   if (m_udp_DnsSide != null)
                                    {
                                        WriteLog("[Domain Request To Real DNS ] " + question.querydomain + "  " + id.ToString());
                                         {
                                             try
                                             {
                                                 lock (m_hashForIDDomain.SyncRoot)
                                                 {
                                                     if (m_hashForIDDomain.ContainsKey(id) == false)
                                                         m_hashForIDDomain.Add(id, question.querydomain);
                                                 }
                                                 m_udp_DnsSide.Send(requestArrayPacket, requestArrayPacket.Length);
                                             }
                                             catch (Exception e)
                                             {
                                                 WriteLog( e);
                                                 UdpClient temp = m_udp_DnsSide;
                                                 m_udp_DnsSide = null;
                                                 temp.Close();
                                             }
                                         }
                                    }
                                    else
                                    {
                                        WriteLog("[DNS] DnsSide Socket is null");
                                    }
                                }
                            }
                        }
                        catch (Exception e)
                        {
                            WriteLog( e);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                WriteLog( e);
            }
            m_udp_ClientSide = null;
            WriteLog("[DNS ] thread client exit");
            m_monitor_mainthread.ThreadExit();

        }

        public override void Close()
        {
            try
            {
                WriteLog("[DNS] Close()");
                if (m_monitor_mainthread != null)
                {
                    m_monitor_mainthread.Delete(true, m_udp_ClientSide, null);
                    m_monitor_mainthread = null;
                    m_udp_ClientSide = null;
                }

                if (m_monitor_mainthread_for_realdns != null)
                {
                    m_monitor_mainthread_for_realdns.Delete(true, m_udp_DnsSide, null);
                    m_monitor_mainthread_for_realdns = null;
                    m_udp_DnsSide = null;
                }
                m_hashForDomainData.Clear();
                m_hashForIDDomain.Clear();
                m_hashForClientQuery.Clear();
            }
            catch (Exception e)
            {
                WriteLog(e);
            }
            base.Close();
            
        }
    }
}
