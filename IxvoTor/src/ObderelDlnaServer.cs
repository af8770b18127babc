/*
 * Discovers UPnP/DLNA devices on the local network over SSDP and advertises this process as a
 * media server. Open starts an HTTP server on m_httpport and a background thread. That thread
 * binds UDP port 1900, joins the SSDP multicast group, multicasts M-SEARCH queries and alive
 * NOTIFY messages, and then keeps at most one asynchronous receive pending.
 * ObderelHttpParserForDLNA parses each received announcement or search answer, which is then
 * checked against its sender. If its USN is new and not this server's own, it becomes a
 * DlnaDeviceInfo. The device's description XML is downloaded and parsed before the device is added
 * to m_DevList and reported through the callback. Close tears the thread, socket and HTTP server
 * down, and Open calls it first so the object can be started again.
 */
using System;
using System.Collections.Generic;
using System.Text;
using LanveNia;
using System.Net;
using System.Net.Sockets;
using SolsaFen;
using System.Threading;
using System.IO;
using System.Xml;

namespace IxvoTor
{
    /// <summary>
    /// Thin wrapper over ObderelHttpParser that exposes the SSDP headers this server reads and
    /// derives the sender host and device GUID from them.
    /// </summary>
    class ObderelHttpParserForDLNA
    {
        /// <summary>
        /// Builds the wrapper around a parse of the whole datagram text; every property below reads
        /// from that parse.
        /// </summary>
        public static ObderelHttpParserForDLNA Parser(string msg)
        {
            ObderelHttpParserForDLNA parser = new ObderelHttpParserForDLNA();
            parser.m_parser = ObderelHttpParser.Parser(msg);
            return parser;
        }
        public string Method
        {
            get
            {
               return m_parser.Method;
            }
        }
        public string LOCATION
        {
            get { return m_parser.GetHeadProperty("LOCATION"); }
            set { m_parser.SetHeadProperty("LOCATION", value); }
        }
        public string USN
        {
            get { return m_parser.GetHeadProperty("USN"); }
            set { m_parser.SetHeadProperty("USN", value); }
        }

        /// <summary>
        /// Host part of the LOCATION URL; the Uri constructor throws if LOCATION is not an absolute
        /// URI, which the receive path rules out by checking IsLocationOfSender first.
        /// </summary>
        public string IP
        {
            get
            {
                Uri uri = new Uri(LOCATION);
                return uri.Host;
            }
        }
        /// <summary>
        /// Takes the text between the first five characters (the uuid: prefix) and the next colon.
        /// Take a USN made of uuid:, a 36-character GUID and ::upnp:rootdevice: the search from
        /// index 5 finds the colon at 41, so Substring(5, 36) is the GUID. With no later colon the
        /// rest of the string is used. A USN shorter than five characters, or a middle part that is
        /// not a GUID, throws.
        /// </summary>
        public Guid uuid
        {
            get
            {
                string str = USN;
                int pos = str.IndexOf(':', 5);
                if (pos > 0)
                {
                    str = str.Substring(5, pos - 5);
                }
                else
                {
                    str = str.Substring(5);
                }

                return new Guid(str);
            }
        }
        private ObderelHttpParser m_parser = null;
    }

    /// <summary>
    /// Holds the discovered device list and the SSDP socket; m_DevList is only ever appended to,
    /// from the receive callback.
    /// </summary>
    public class ObderelDlnaServer : ObderelParentObj
    {
        /// <summary>
        /// One discovered device: USN, Location and IP come from the SSDP message, and the other
        /// fields come from the description document that QueryDeviceDesc reads.
        /// </summary>
        public class DlnaDeviceInfo
        {
            /// <summary>
            /// Downloads the description at Location into a temporary file, keeps its raw text in
            /// m_Des and reads the first matching elements. Any failure is swallowed, such as an
            /// unreachable URL, malformed XML, or a missing root or device element (which leaves
            /// rootel or deviceel null). Fields then keep whatever was set before the failure, and
            /// the caller still adds the device.
            /// </summary>
            public void QueryDeviceDesc()
            {
                try
                {
                    System.Net.WebClient Client = new WebClient();
                    string tmpFile = Path.GetTempFileName();
                    Client.DownloadFile(Location, tmpFile);
                    Client.Dispose();

                    StreamReader streamReader = new StreamReader(tmpFile);
                    m_Des = streamReader.ReadToEnd();
                    streamReader.Close();

                    // A null resolver keeps the parser from fetching any external DTD or entity
                    // that the downloaded document refers to.
                    m_xmlForDesc.XmlResolver = null;
                    m_xmlForDesc.LoadXml(m_Des);
                    XmlNodeList list = null;
                    XmlElement rootel = null;
                    XmlElement deviceel = null;
                    XmlElement servicesel = null;

                    list = m_xmlForDesc.GetElementsByTagName("root");
                    if (list.Count > 0)
                    {
                        rootel = (XmlElement)(list[0]);
                        list = null;
                    }

                    // GetElementsByTagName searches all descendants, so this takes the first
                    // device in document order, which is the outermost one because embedded
                    // devices sit inside it.
                    list = rootel.GetElementsByTagName("device");
                    if (list.Count > 0)
                    {
                        deviceel = (XmlElement)(list[0]);
                        list = null;
                    }

                    // These lookups also search embedded devices, so a root device lacking its own
                    // manufacturer, modelName or deviceType element takes an embedded device's
                    // value; the same holds for the serviceList below.
                    list = deviceel.GetElementsByTagName("manufacturer");
                    if (list.Count > 0)
                     {
                            Manufacturer = list[0].InnerText;
                            list = null;
                     }

                     list = deviceel.GetElementsByTagName("modelName");
                     if (list.Count > 0)
                     {
                         m_ModelName = list[0].InnerText;
                         list = null;
                     }

                     list = deviceel.GetElementsByTagName("deviceType");
                     if (list.Count > 0)
                     {
                         m_DeviceType = list[0].InnerText;
                         list = null;
                     }

                    list = deviceel.GetElementsByTagName("serviceList");
                    if (list.Count > 0)
                    {
                        servicesel = (XmlElement)(list[0]);
                        list = null;

                        // Each child element of that serviceList becomes one DlnaServiceInfo; any
                        // of the four values it lacks stays an empty string.
                        foreach (XmlElement child in servicesel.ChildNodes)
                        {
                            DlnaServiceInfo sinfo = new DlnaServiceInfo();   
                            list = child.GetElementsByTagName("serviceType");
                            if (list.Count > 0)
                            {
                                sinfo.serviceType = list[0].InnerText;
                                list = null;
                            }


                            list = child.GetElementsByTagName("SCPDURL");
                            if (list.Count > 0)
                            {
                                sinfo.SCPDURL = list[0].InnerText;
                                list = null;
                            }

                            list = child.GetElementsByTagName("controlURL");
                            if (list.Count > 0)
                            {
                                sinfo.controlURL = list[0].InnerText;
                                list = null;
                            }
                            list = child.GetElementsByTagName("eventSubURL");
                            if (list.Count > 0)
                            {
                                sinfo.eventSubURL = list[0].InnerText;
                                list = null;
                            }
                            m_serviceList.Add(sinfo);
                        }
                    }
                    File.Delete(tmpFile);
                }
                catch (Exception)
                {
                }
            }

            public string deviceType
            { 
                get { return m_DeviceType; }
                set { m_DeviceType = value;}
            }
            public string Manufacturer
            {
                get { return m_Manufacturer;}
                set { m_Manufacturer = value;}
            }
            public string IP
            {
                get { return m_IP;}
                set { m_IP = value;}
            }
            public string USN
            {
                get { return m_USN; }
                set { m_USN = value; }
            }
            public string Description
            {
                get { return m_Des; }
                set { m_Des = value; }
            }
            public string ModelName
            {
                get { return m_ModelName; }
                set { m_ModelName = value; }
            }
            public List<DlnaServiceInfo> ServiceList
            {
                get { return m_serviceList; }
                set
                {
                    m_serviceList = value;
                }
            }

            /// <summary>
            /// Public backing fields mirror the properties above; Location has no property and is
            /// set directly by the receive callback.
            /// </summary>
            public string m_DeviceType = "";
            public string m_USN = "";
            public string Location = "";
            public string m_IP = "";
            public string m_Manufacturer = "";
            public string m_Des = "";
            public string m_ModelName = "";
            public List<DlnaServiceInfo> m_serviceList = new List<DlnaServiceInfo>();
            /// <summary>
            /// One document per device, reused on each call; LoadXml replaces its previous
            /// contents.
            /// </summary>
            private XmlDocument m_xmlForDesc = new XmlDocument();

        }

        /// <summary>
        /// Service entry from a device description; the URLs are stored exactly as written there,
        /// without resolving them against the device's Location.
        /// </summary>
        public class DlnaServiceInfo
        {
            public string serviceType
            {
                get { return m_type; }
                set { m_type = value; }
            }
            public string SCPDURL
            {
                get { return m_scpdurl; }
                set { m_scpdurl = value; }
            }
            public string controlURL
            {
                get { return m_controlurl; }
                set { m_controlurl = value; }
            }
            public string eventSubURL
            {
                get { return m_eventurl; }
                set { m_eventurl = value; }
            }

            string m_type = "";
            string m_scpdurl = "";
            string m_controlurl = "";
            string m_eventurl = "";
        }

        public enum DlnaCallbackKind
        {
            AddDevice = 0
        }
        /// <summary>
        /// Invoked from AddDevice on the thread that completes a UDP receive, not on the thread
        /// that called Open.
        /// </summary>
        public delegate void Callback_DlnaDevice(DlnaCallbackKind kind, DlnaDeviceInfo devinfo);

        /// <summary>
        /// Socket bound to UDP 1900 that both sends M-SEARCH and receives SSDP traffic; while it is
        /// null, the background thread takes that as the signal to create it.
        /// </summary>
        private UdpClient m_UPDSocketForUpnp = null;
       private ThreadMonitor m_UPDSocketForUpnp_Monitor=null;
       private ObderelMiniWebServer m_httpServer = null;
       /// <summary>
       /// Fixed identity used in this server's USN headers and compared with incoming uuids, so
       /// that this server's own messages are ignored when they are received back.
       /// </summary>
       private Guid m_ID = new Guid( "55BA0044-4A4A-42ab-BC84-D169608BE80F");
       private string m_UserAgent = "ObnoTroan/0.5.3.0, DLNADOC/1.50";
       private List<DlnaDeviceInfo> m_DevList=new List<DlnaDeviceInfo>();

       /// <summary>
       /// Port of the embedded HTTP server; the NOTIFY LOCATION URLs name the same port.
       /// </summary>
       private int m_httpport = 57012;
       private string m_UseIP="";
       /// <summary>
       /// Gate allowing a single pending BeginReceive: the thread starts a receive only while it is
       /// true and clears it first, and the callback sets it again when it finishes.
       /// </summary>
       private bool m_bUPDSocketForUpnpComplete = false;
       private string m_Manufacturer = "VelmeRel";
       /// <summary>
       /// The local address whose interface carries the SSDP multicast and that the NOTIFY
       /// messages name; Any leaves the interface to the system and names every host address.
       /// </summary>
       public static IPAddress SsdpInterface = IPAddress.Any;

       public string Manufacturer
       {
           get { return  m_Manufacturer;}
       }
       public Guid UUID
       {
           get { return m_ID; }
       }
        /// <summary>
        /// Case-insensitive linear search keyed on the full USN, so a device announcing several
        /// USNs (root device, device type, services) gets one entry per distinct USN.
        /// </summary>
        private DlnaDeviceInfo GetDeviceByUSN(string usn)
        {
            foreach (DlnaDeviceInfo info in m_DevList)
            {
                if ( String.Compare(usn,info.USN, true)==0 ) return info;
            }
            return null;
        }
        /// <summary>
        /// The device is appended before the callback runs, so the callback can already reach it
        /// through GetDeviceByIndex.
        /// </summary>
        private void AddDevice(DlnaDeviceInfo devinfo)
        {
            m_DevList.Add(devinfo);

            if (m_callback != null) m_callback(DlnaCallbackKind.AddDevice, devinfo);
        }
        /// <summary>
        /// Returns null instead of throwing for any index outside 0 to Count - 1.
        /// </summary>
        public DlnaDeviceInfo GetDeviceByIndex(int index)
        {
            if (index < 0 || m_DevList.Count <= index) return null;

            return m_DevList[index];
        }
        private Callback_DlnaDevice m_callback = null;

        /// <summary>
        /// Stops the receive thread and the HTTP server and drops their references so Open can
        /// create new ones; errors are logged and the base Close still runs.
        /// </summary>
        public override void Close()
        {
            try
            {
                if (m_UPDSocketForUpnp_Monitor != null)
                {
                    m_UPDSocketForUpnp_Monitor.Delete(true, m_UPDSocketForUpnp, null);
                    m_UPDSocketForUpnp_Monitor = null;
                    m_UPDSocketForUpnp = null;
                }

                if (m_httpServer != null)
                {
                    m_httpServer.Close();
                    m_httpServer = null;
                }
            }
            catch (Exception ex)
            {
                WriteLog(ex);
            }
            base.Close();
        }

        /// <summary>
        /// Resets any previous session through Close, then starts the HTTP server before the SSDP
        /// thread that advertises its port. Returns false, after logging, only when this setup
        /// throws; socket errors inside the thread are logged there and never reach the caller.
        /// </summary>
        public bool Open(Callback_DlnaDevice callback)
        {
            try
            {
                Close();

                m_callback = callback;

                m_httpServer = new ObderelMiniWebServer();
                m_httpServer.BindingLog(m_log);
                m_httpServer.DisplayLanguage("English");
                m_httpServer.Port = m_httpport;
                m_httpServer.SetDlnaServer(this);
                m_httpServer.Start();

                m_UPDSocketForUpnp_Monitor = new ThreadMonitor();
                m_UPDSocketForUpnp_Monitor.Create(new Thread(ThreadForUPDSocketForUpnp));

            }
            catch(Exception ex)
            {
                WriteLog(ex);
                return false;
            }
            return true;
        }

        private void GetSelfIP()
        {
            IPAddress[] localIPs;

            localIPs = Dns.GetHostAddresses(Dns.GetHostName());

            if (localIPs != null && localIPs.Length > 0)
            {
                for (int i = 0; i < localIPs.Length; i++)
                {
                    string ip = localIPs[i].ToString();
                }
            }
        }
        /// <summary>
        /// Runs until the monitor stops it. While the socket is null, a pass builds and announces
        /// it. After that, each pass starts a receive only if the previous one has finished and
        /// then sleeps 100 ms, so a new receive can start up to that long after the last one ended.
        /// </summary>
        private void ThreadForUPDSocketForUpnp()
        {
            try
            {
                while (m_UPDSocketForUpnp_Monitor.IsContinue)
                {
                    if (m_UPDSocketForUpnp == null)
                    {
                        try
                        {
                            GetSelfIP();

                            // Set before the socket exists so the first pass through the other
                            // branch issues the initial BeginReceive.
                            m_bUPDSocketForUpnpComplete = true;

                            IPEndPoint localEp = new IPEndPoint(IPAddress.Any, 1900);
                            m_UPDSocketForUpnp = new UdpClient();
                            m_UPDSocketForUpnp.ExclusiveAddressUse = true;
                            // Address reuse lets this socket share port 1900 with other SSDP
                            // listeners on the same host.
                            m_UPDSocketForUpnp.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ExclusiveAddressUse, false);
                            m_UPDSocketForUpnp.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
                            m_UPDSocketForUpnp.EnableBroadcast = true;
                            // 10485760 bytes is 10 MiB, room to queue datagrams while no receive
                            // is pending or a description is being downloaded.
                            m_UPDSocketForUpnp.Client.ReceiveBufferSize = 10485760;
                            m_UPDSocketForUpnp.Client.Bind(localEp);
                            // Joining on SsdpInterface picks the interface whose multicast traffic
                            // arrives here; Any lets the system choose.
                            m_UPDSocketForUpnp.JoinMulticastGroup(IPAddress.Parse("239.255.255.250"), SsdpInterface);

                            // Each search ends with a 500 ms pause, so the four take about two
                            // seconds before the NOTIFY goes out; no receive is pending yet, so
                            // replies queue in the receive buffer meanwhile.
                            SearchDevice();
                            SearchDevice();
                            SearchDevice();
                            SearchDevice();

                            // NOTIFY is sent once each time this socket is set up.
                            SendNotify();
                        }
                        catch (Exception ex)
                        {
                            WriteLog(ex);
                            // After a setup failure the pass pauses 100 ms before the loop runs
                            // again.
                            m_UPDSocketForUpnp_Monitor.Sleep(100);
                        }
                    }
                    else
                    {
                        if (m_bUPDSocketForUpnpComplete)
                        {
                            m_bUPDSocketForUpnpComplete = false;
                            m_UPDSocketForUpnp.BeginReceive(new AsyncCallback(UPDSocketForUpnp_ReceiveCallback), null);
                        }

                        m_UPDSocketForUpnp_Monitor.Sleep(100);
                    }
                }
            }
            catch(Exception ex)
            {
                WriteLog(ex);
            }

            // Reached both on a normal stop and after an unexpected exception, so the monitor
            // learns the thread ended either way.
            m_UPDSocketForUpnp_Monitor.ThreadExit();
        }

        /// <summary>
        /// Handles one datagram: it is decoded as ASCII, parsed as an HTTP-style message and may
        /// register a new device. QueryDeviceDesc downloads synchronously here, so no further
        /// receive starts until that download finishes.
        /// </summary>
        private void UPDSocketForUpnp_ReceiveCallback(IAsyncResult ar)
        {
            try
            {
                IPEndPoint epRecv = new IPEndPoint(IPAddress.Any, 0);
                byte[] data = m_UPDSocketForUpnp.EndReceive(ar, ref epRecv);
                string strData = Encoding.ASCII.GetString(data);
                ObderelHttpParserForDLNA parser = ObderelHttpParserForDLNA.Parser(strData);
                data = null;


                // NOTIFY messages and the answers to this server's M-SEARCH are handled; queries are
                // ignored.
                if (parser.Method.ToLower() == "notify" || parser.Method.StartsWith("HTTP/"))
                {
                    // Requires a LOCATION that is an http or https URL whose host is the
                    // datagram's source address.
                    if (parser.LOCATION != "" && parser.USN != "" && IsLocationOfSender(parser.LOCATION, epRecv.Address))
                    {
                        // Skips this server's own messages by GUID, then any device whose exact
                        // USN is already listed.
                        if (m_ID != parser.uuid)
                        {
                            if (GetDeviceByUSN(parser.USN) == null)
                            {
                                DlnaDeviceInfo devinfo = new DlnaDeviceInfo();
                                devinfo.USN = parser.USN;
                                devinfo.Location = parser.LOCATION;
                                devinfo.IP = parser.IP;
                                devinfo.QueryDeviceDesc();

                                AddDevice(devinfo);
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                WriteLog(ex);
            }

            // Reopens the gate on every path, including after errors, so the receive thread keeps
            // issuing receives.
            m_bUPDSocketForUpnpComplete = true;
        }

        /// <summary>
        /// Accepts only absolute http or https URLs whose host is a literal IP equal to the sender;
        /// a host name, or an IP other than the source address, is rejected.
        /// </summary>
        private static bool IsLocationOfSender(string location, IPAddress sender)
        {
            Uri uri;
            if (!Uri.TryCreate(location, UriKind.Absolute, out uri)) return false;
            if (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps) return false;

            IPAddress host;
            if (!IPAddress.TryParse(uri.Host, out host)) return false;

            return host.Equals(sender);
        }

        /// <summary>
        /// Multicasts one M-SEARCH for root devices, then blocks the calling thread for 500 ms.
        /// </summary>
        private void SearchDevice()
        {
            try
            {
                // Sent from the listening socket: the devices answer to the search's source port.
                UdpClient socket = m_UPDSocketForUpnp;
                // The address bytes of SsdpInterface choose the outgoing multicast interface; for
                // Any the system's default interface is used.
                socket.Client.SetSocketOption(SocketOptionLevel.IP, SocketOptionName.MulticastInterface, SsdpInterface.GetAddressBytes());

                StringBuilder response = new StringBuilder();
                response.AppendFormat("M-SEARCH * HTTP/1.1\r\n");
                response.AppendFormat("ST: upnp:rootdevice\r\n");
                response.AppendFormat("MAN: \"ssdp:discover\"\r\n");
                response.AppendFormat("User-Agent: {0}\r\n", m_UserAgent);
                response.AppendFormat("HOST: 239.255.255.250:1900\r\n");
                response.Append("\r\n");

                IPEndPoint multicast = new IPEndPoint(IPAddress.Parse("239.255.255.250"), 1900);
                byte[] data = Encoding.ASCII.GetBytes(response.ToString());

                socket.Send(data, data.Length, multicast);

                Thread.Sleep(500);

                data = null;

            }
            catch (Exception ex)
            {
                WriteLog(ex);
            }

        }
        /// <summary>
        /// Announces this server with ssdp:alive messages from a temporary socket on an ephemeral
        /// port. For every address in LocalIPs it sends four datagrams, one each for
        /// upnp:rootdevice, MediaServer:1, ContentDirectory:1 and ConnectionManager:1, all pointing
        /// at the same description URL. A host with two addresses therefore sends eight. A failure
        /// for one address is logged and the remaining addresses are still announced.
        /// </summary>
        private void SendNotify()
        {
            try
            {
                UdpClient socket = new UdpClient();
                socket.Client.SetSocketOption(SocketOptionLevel.IP, SocketOptionName.MulticastInterface, SsdpInterface.GetAddressBytes());
                IPEndPoint multicast = new IPEndPoint(IPAddress.Parse("239.255.255.250"), 1900);

                // With SsdpInterface at Any, every address the host name resolves to is announced;
                // otherwise only the configured one is.
                IPAddress[] LocalIPs = SsdpInterface.Equals(IPAddress.Any) ? Dns.GetHostAddresses(Dns.GetHostName()) : new IPAddress[] { SsdpInterface };

                for (int i = 0; i < LocalIPs.Length; i++)
                {
                    try
                    {
                        string strIP = LocalIPs[i].ToString();

                        // Each address gets its own LOCATION, so the URL names the very address it
                        // is advertised for.
                        string strLocation = String.Format("http://{0}:{1}/dlnadevicedesc.xml", strIP, m_httpport);

                        StringBuilder response = new StringBuilder();
                        response.AppendFormat("NOTIFY * HTTP/1.1\r\n");
                        response.AppendFormat("LOCATION: {0}\r\n", strLocation);
                        response.AppendFormat("HOST: 239.255.255.250:1900\r\n", "");
                        response.AppendFormat("SERVER: WINDOWS/5.1 UPnP/1.0 DLNADOC/1.50 VelmeRel/1.1.1.1\r\n");
                        response.AppendFormat("USN: uuid:{0}::upnp:rootdevice\r\n", m_ID);
                        // max-age=1800 tells receivers to keep the entry for 1800 seconds, that is
                        // 30 minutes.
                        response.AppendFormat("CACHE-CONTROL: max-age=1800\r\n");
                        response.AppendFormat("NT: upnp:rootdevice\r\n");
                        response.AppendFormat("NTS: ssdp:alive\r\n");
                        response.Append("\r\n");

                        byte[] data = Encoding.ASCII.GetBytes(response.ToString());

                        socket.Send(data, data.Length, multicast);
                        data = null;

                        response = new StringBuilder();
                        response.AppendFormat("NOTIFY * HTTP/1.1\r\n");
                        response.AppendFormat("LOCATION: {0}\r\n", strLocation);
                        response.AppendFormat("HOST: 239.255.255.250:1900\r\n", "");
                        response.AppendFormat("SERVER: WINDOWS/5.1 UPnP/1.0 DLNADOC/1.50 VelmeRel/1.1.1.1\r\n");
                        response.AppendFormat("USN: uuid:{0}::urn:schemas-upnp-org:device:MediaServer:1\r\n", m_ID);
                        response.AppendFormat("CACHE-CONTROL: max-age=1800\r\n");
                        response.AppendFormat("NT: urn:schemas-upnp-org:device:MediaServer:1\r\n", m_ID);
                        response.AppendFormat("NTS: ssdp:alive\r\n");
                        response.Append("\r\n");

                        data = Encoding.ASCII.GetBytes(response.ToString());

                        socket.Send(data, data.Length, multicast);
                        data = null;


                        response = new StringBuilder();
                        response.AppendFormat("NOTIFY * HTTP/1.1\r\n");
                        response.AppendFormat("LOCATION: {0}\r\n", strLocation);
                        response.AppendFormat("HOST: 239.255.255.250:1900\r\n", "");
                        response.AppendFormat("SERVER: WINDOWS/5.1 UPnP/1.0 DLNADOC/1.50 VelmeRel/1.1.1.1\r\n");
                        response.AppendFormat("USN: uuid:{0}::urn:schemas-upnp-org:service:ContentDirectory:1\r\n", m_ID);
                        response.AppendFormat("CACHE-CONTROL: max-age=1800\r\n");
                        response.AppendFormat("NT: urn:schemas-upnp-org:service:ContentDirectory:1\r\n", m_ID);
                        response.AppendFormat("NTS: ssdp:alive\r\n");
                        response.Append("\r\n");

                        data = Encoding.ASCII.GetBytes(response.ToString());

                        socket.Send(data, data.Length, multicast);
                        data = null;

                        response = new StringBuilder();
                        response.AppendFormat("NOTIFY * HTTP/1.1\r\n");
                        response.AppendFormat("LOCATION: {0}\r\n", strLocation);
                        response.AppendFormat("HOST: 239.255.255.250:1900\r\n", "");
                        response.AppendFormat("SERVER: WINDOWS/5.1 UPnP/1.0 DLNADOC/1.50 VelmeRel/1.1.1.1\r\n");
                        response.AppendFormat("USN: uuid:{0}::urn:schemas-upnp-org:service:ConnectionManager:1\r\n", m_ID);
                        response.AppendFormat("CACHE-CONTROL: max-age=1800\r\n");
                        response.AppendFormat("NT: urn:schemas-upnp-org:service:ConnectionManager:1\r\n", m_ID);
                        response.AppendFormat("NTS: ssdp:alive\r\n");
                        response.Append("\r\n");

                        data = Encoding.ASCII.GetBytes(response.ToString());

                        socket.Send(data, data.Length, multicast);
                        data = null;
                    }
                    catch (Exception ex)
                    {
                        WriteLog(ex);
                    }
                }
                socket.Close();
            }
            catch (Exception ex)
            {
                WriteLog(ex);
            }
        }
    }
}
