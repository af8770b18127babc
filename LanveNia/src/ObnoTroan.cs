/*
 * Runs the WiFi manager's worker loop. Every second ThreadForProcess rescans the connections and
 * CheckObderelDevice picks and vets the USB WiFi device. Then either ProcessAP shares a wired
 * connection to it and starts the hosted network and servers, or ProcessStation scans and joins a
 * stored network. The UI thread reads the status properties, answers waiting states through
 * Continue and switches modes through SetWorkMode, which first calls StopProcess and so
 * RestoreNetwork. RestoreNetwork is the one undo path: stop, removal of either adapter and every
 * ICS failure reach it, and the flags it clears decide what the next pass does.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.NetworkInformation;
using System.Text;
using System.Threading;
using NETCONLib;
using SolsaFen;

namespace LanveNia
{
    /// <summary>
    /// The WiFi manager. A thread finds the USB WiFi device and, in AP mode, shares the internet
    /// connection to it, starts the access point and the DHCP and DNS servers; in station mode it
    /// scans the networks and connects the device. The settings are read by name from the
    /// program's settings at each step, so changed settings apply at the next start.
    /// </summary>
    public class ObnoTroan : ObderelParentObj
    {
        /// <summary>
        /// Set once by GetOS into NetAdapterInfo.OnOs; StartAP uses it to choose the default
        /// password.
        /// </summary>
        public enum OnOS
        {
            unknown, xp, vista, win7
        }

        public enum WorkMode
        {
            AP, Station
        }

        /// <summary>
        /// The steps of the connecting process carry their progress in percent (0..100); every
        /// other state lies outside that range and leaves the progress bar where it is.
        /// </summary>
        public enum WifianProcessStatus
        {
            ChekingEquipment = 5,
            Authenticating = 10,
            Authenticated = 15,
            DownloadingFromInternet = 20,
            SearchingInternetSharingDevice = 30,
            FoundedInternetSharingDevice = 40,
            CheckingEThernetConnectivity = 50,
            CheckingInternetConnectivity = 60,
            SettingInternetSharing = 70,
            RetryingInternetSharing = 75,
            AskingIsConnectedICS = 85,
            WifianCompleted = 100,

            /// <summary>
            /// The members after this one take 201, 202 and so on in order, so they all stay above
            /// 100.
            /// </summary>
            NoObderelDevice = 200,
            OnlyOneEquipmentConnected,
            CouldNotFindICSDevice,
            WorkModeConnected,
            AuthFailed,
            UpdateAsking,
            UpdateAccepted,
            UpdateLastChanceForBundle,
            CouldtNotProcessSDCard,
            CouldtNotProcessSDCard_designedNotNeedRemove,
            ObderelDevRemoved,
            ObderelDevBusy,
            ObderelDevNotSupported,
            ObderelDevNotReady,
            ICSDeviceRemoved,
            LostEThernetConnectivty,
            LostInternetConnectivity,
            RebootNeed,
            PossibleExceptAP,
            ICSError,
            TryingICS,
            PassedMintCheckTime,
            ICSCouldNotGetConnection,
            ICSGotPartialMessagePleaseWait,
            ConnectingICS,
            ContinueFromConnectingICS
        }

        /// <summary>
        /// Kept in m_IcsErrorKind by ICSFailed; it goes back to None after a successful share and
        /// in StopProcess.
        /// </summary>
        public enum ICSError
        {
            None,
            NeedRemoveConnection,
            NoReplyComponentFromFirewall,
            MayFirewallBlockReturnMessage,
            MayFirewallBlockGetMessage,
            EnableSharingFailed
        }

        /// <summary>
        /// With 3, the first and second failures retry on later passes, and the third leaves the
        /// process at ICSCouldNotGetConnection.
        /// </summary>
        const int MaxICSRetry = 3;

        public MngOEM m_oem = new MngOEM();

        SettingsBase m_setting = null;
        ThreadMonitor m_monitor = null;
        /// <summary>
        /// Serves both the connection list in GetAdapterList and the sharing configurations in
        /// SetSharing, so both walk the same EnumEveryConnection.
        /// </summary>
        NetSharingManagerClass m_ics = new NetSharingManagerClass();
        WlanClient m_wlan = new WlanClient();
        ObderelDHCPServer m_dhcp = null;
        ObderelDNS m_dns = null;
        /// <summary>
        /// Holds only the configurations this manager enabled; RestoreNetwork disables each of them
        /// and then clears the list.
        /// </summary>
        List<INetSharingConfiguration> m_SharedConfigs = new List<INetSharingConfiguration>();
        /// <summary>
        /// Also the lock object; ProcessStation replaces the contents under it and GetBssList
        /// copies under it.
        /// </summary>
        List<BssInfo> m_BssList = new List<BssInfo>();

        NetAdapterInfo m_ObderelDev = null;
        NetAdapterInfo m_ICSDev = null;
        /// <summary>
        /// Makes the state and OEM check run once per device. It is reset when a different ID
        /// appears, when the device leaves and in StopProcess.
        /// </summary>
        bool m_bDevChecked = false;
        /// <summary>
        /// Tells RestoreNetwork to stop the hosted network rather than disconnect a station
        /// profile, and tells ProcessAP to monitor instead of starting again.
        /// </summary>
        bool m_bAPStarted = false;
        /// <summary>
        /// Written by Continue on the caller's thread and read by WaitContinue on the worker
        /// thread.
        /// </summary>
        bool m_bContinue = false;

        WorkMode m_CurWorkMode = WorkMode.AP;
        WifianProcessStatus m_ProcessStatus = WifianProcessStatus.NoObderelDevice;
        ICSError m_IcsErrorKind = ICSError.None;
        /// <summary>
        /// Counts ICS failures since the last successful share or StopProcess; ICSFailed compares
        /// it with MaxICSRetry.
        /// </summary>
        int m_ICSErrorCount = 0;
        string m_CurrentObderelDevIP = "";
        string m_ConnectedProfileName = "";

        /// <summary>
        /// Starts the process in the WorkMode the settings hold.
        /// </summary>
        public ObnoTroan(SettingsBase setting, LogMsg log)
        {
            // The setting and OnOs must be set before SetWorkMode, because that starts the worker
            // thread, which reads both. Any WorkMode value other than "Station", including a
            // missing one, gives AP.
            m_setting = setting;
            BindingLog(log);
            m_oem.BindingLog(log);
            NetAdapterInfo.OnOs = GetOS();
            SetWorkMode(GetSetting("WorkMode") == WorkMode.Station.ToString() ? WorkMode.Station : WorkMode.AP, false);
        }

        #region 상태
        public WorkMode CurWorkMode { get { return m_CurWorkMode; } }
        public WifianProcessStatus ProcessStatus { get { return m_ProcessStatus; } }
        public string CurrentObderelDevIP { get { return m_CurrentObderelDevIP; } }
        public string ConnectedProfileName { get { return m_ConnectedProfileName; } }
        public int ICSErrorCount { get { return m_ICSErrorCount; } }
        public ICSError IcsErrorKind { get { return m_IcsErrorKind; } }

        public bool IsICSDeviceConnected
        {
            get
            {
                // A local copy, because the worker thread may set m_ICSDev to null between the
                // null check and the read.
                NetAdapterInfo ics = m_ICSDev;
                return ics != null && ics.Connected;
            }
        }

        public NetAdapterInfo GetICSDevice() { return m_ICSDev; }
        public NetAdapterInfo GetObderelDevice() { return m_ObderelDev; }

        /// <summary>
        /// The networks the last scan found (station mode).
        /// </summary>
        public List<BssInfo> GetBssList()
        {
            // The copy lets the caller iterate while the worker thread replaces the list.
            lock (m_BssList) return new List<BssInfo>(m_BssList);
        }

        void SetStatus(WifianProcessStatus status)
        {
            // Logs only a change, so a status repeated on every pass writes one line.
            if (m_ProcessStatus != status) WriteLog("[WIFI] " + status);
            m_ProcessStatus = status;
        }
        #endregion

        #region 설정
        /// <summary>
        /// A missing setting reads as an empty string, which callers treat as "use the default".
        /// </summary>
        string GetSetting(string name)
        {
            object o = m_setting[name];
            return o == null ? "" : o.ToString();
        }

        /// <summary>
        /// A missing setting converts to 0; a non-numeric one throws, and on the worker thread the
        /// loop's catch logs it.
        /// </summary>
        int GetSettingInt(string name)
        {
            return Convert.ToInt32(m_setting[name]);
        }

        bool GetSettingBool(string name)
        {
            return Convert.ToBoolean(m_setting[name]);
        }

        /// <summary>
        /// Major version 5 gives xp and 6.0 gives vista. Any later version, such as 6.1 or 10.0,
        /// gives win7. Non-NT platforms give unknown.
        /// </summary>
        static OnOS GetOS()
        {
            OperatingSystem os = Environment.OSVersion;
            if (os.Platform != PlatformID.Win32NT) return OnOS.unknown;
            if (os.Version.Major == 5) return OnOS.xp;
            if (os.Version.Major == 6 && os.Version.Minor == 0) return OnOS.vista;
            return os.Version.Major >= 6 ? OnOS.win7 : OnOS.unknown;
        }
        #endregion

        #region 작동모드, 종료
        /// <summary>
        /// Restores the network of the running mode and starts the process in the given one. With
        /// bWaitSetting the process is not started: it waits in WorkModeConnected until the mode is
        /// set again without it, once the settings have been made.
        /// </summary>
        public void SetWorkMode(WorkMode mode, bool bWaitSetting)
        {
            // StopProcess runs before the new mode is stored, so RestoreNetwork undoes the
            // settings of the mode that was running. With bWaitSetting, m_monitor stays null, so
            // no worker thread runs.
            StopProcess();
            m_CurWorkMode = mode;
            if (bWaitSetting)
            {
                SetStatus(WifianProcessStatus.WorkModeConnected);
                return;
            }
            m_monitor = new ThreadMonitor();
            m_monitor.Create(new Thread(new ThreadStart(ThreadForProcess)));
        }

        void StopProcess()
        {
            if (m_monitor != null)
            {
                m_monitor.Delete();
                m_monitor = null;
            }
            RestoreNetwork();
            // These resets make the next start check the device again and begin the ICS retries
            // from zero.
            m_bDevChecked = false;
            m_ICSErrorCount = 0;
            m_IcsErrorKind = ICSError.None;
        }

        /// <summary>
        /// The user's answer in a state that waits for it (ConnectingICS, RebootNeed, ...).
        /// </summary>
        public void Continue()
        {
            // The flag is set before the event is signalled. The monitor is copied to a local
            // because SetWorkMode may set m_monitor to null meanwhile.
            m_bContinue = true;
            ThreadMonitor monitor = m_monitor;
            if (monitor != null) monitor.SetEvent();
        }

        /// <summary>
        /// Clears the flag first, so a press made before this wait does not count, then polls each
        /// second. It returns false when the monitor stops, and callers abandon their step in that
        /// case.
        /// </summary>
        bool WaitContinue()
        {
            m_bContinue = false;
            while (m_monitor.IsContinue && !m_bContinue)
            {
                m_monitor.Sleep(1000);
            }
            return m_bContinue && m_monitor.IsContinue;
        }

        /// <summary>
        /// Checks the device against the OEM tables again; only a device an OEM lists passes.
        /// </summary>
        public void RegAuth()
        {
            // Runs on the caller's thread with a fresh adapter list. Unlike CheckObderelDevice, it
            // reads m_IsAuthDevice to choose between Authenticated and AuthFailed.
            SetStatus(WifianProcessStatus.Authenticating);
            NetAdapterInfo dev = FindObderelDevice(GetAdapterList());
            if (dev != null) m_oem.Init(dev);
            SetStatus(dev != null && m_oem.m_IsAuthDevice ? WifianProcessStatus.Authenticated : WifianProcessStatus.AuthFailed);
        }

        /// <summary>
        /// Stops the process and restores the network on another thread, then sets UpdateAccepted,
        /// which closes the window.
        /// </summary>
        public void CloseOnNewThread()
        {
            // The window asks again on every tick until UpdateAccepted; the close runs once.
            if (m_CloseThread != null) return;
            m_CloseThread = new Thread(new ThreadStart(ThreadForClose));
            m_CloseThread.Start();
        }
        /// <summary>
        /// Never set back to null, so only the first call to CloseOnNewThread starts a thread.
        /// </summary>
        Thread m_CloseThread = null;

        void ThreadForClose()
        {
            try
            {
                // The order is to stop the process and restore the network, end the OEM process,
                // then start the exit program. UpdateAccepted is set after the catch, so the
                // window closes even when a step throws.
                StopProcess();
                m_oem.EndProcessOEM();
                // Close on the returned Process releases only the handle; the started program
                // keeps running.
                if (File.Exists(m_oem.m_ExitRunProgramPath)) Process.Start(m_oem.m_ExitRunProgramPath).Close();
            }
            catch (Exception e)
            {
                WriteLog(e);
            }
            SetStatus(WifianProcessStatus.UpdateAccepted);
        }

        /// <summary>
        /// Stops the servers and the access point or the station connection, and takes back the
        /// sharing this manager set.
        /// </summary>
        void RestoreNetwork()
        {
            try
            {
                // The servers close first, then the WiFi side, then the sharing. The fields after
                // the catch are cleared even when a step threw, so the next pass starts from a
                // clean state.
                if (m_dns != null)
                {
                    m_dns.Close();
                    m_dns = null;
                }
                if (m_dhcp != null)
                {
                    m_dhcp.Close();
                    m_dhcp = null;
                }
                if (m_ObderelDev != null)
                {
                    WlanClient.WlanInterface wi = GetWlanInterface(m_ObderelDev);
                    if (wi != null)
                    {
                        // Disconnect is called only in station mode and only when a profile was
                        // connected.
                        if (m_bAPStarted) wi.StopHostedNetwork();
                        else if (m_ConnectedProfileName.Length > 0) wi.Disconnect();
                    }
                }
                foreach (INetSharingConfiguration cfg in m_SharedConfigs)
                {
                    cfg.DisableSharing();
                }
            }
            catch (Exception e)
            {
                WriteLog(e);
            }
            m_SharedConfigs.Clear();
            m_bAPStarted = false;
            m_ConnectedProfileName = "";
            m_CurrentObderelDevIP = "";
        }
        #endregion

        #region 아답터
        /// <summary>
        /// The network connections, each with its PnP id (which gives the device kind), address,
        /// DNS servers and MAC address.
        /// </summary>
        public List<NetAdapterInfo> GetAdapterList()
        {
            List<NetAdapterInfo> list = new List<NetAdapterInfo>();
            // Each connection is paired with the NetworkInterface of the same name. A connection
            // with no match keeps NetAdapterInfo's default address fields.
            NetworkInterface[] nics = NetHost.Interfaces();
            foreach (INetConnection con in m_ics.EnumEveryConnection)
            {
                INetConnectionProps props = m_ics.get_NetConnectionProps(con);
                NetAdapterInfo info = new NetAdapterInfo();
                info.SetLog(m_log);
                info.ID = new Guid(props.Guid);
                info.ConnectionName = props.Name;
                info.DeviceName = props.DeviceName;
                info.ConnectStatus = props.Status;
                info.Connected = info.ConnectStatus == tagNETCON_STATUS.NCS_CONNECTED;

                foreach (NetworkInterface nic in nics)
                {
                    if (nic.Name != info.ConnectionName) continue;
                    info.SetPnpInstanceID(NetHost.PnpInstanceID(nic));
                    string[] addr = NetHost.GetAddress(nic);
                    info.IP = addr[0];
                    info.SubNet = addr[1];
                    IPInterfaceProperties ipprops = nic.GetIPProperties();
                    if (ipprops.DnsAddresses.Count > 0) info.DNS1 = ipprops.DnsAddresses[0].ToString();
                    if (ipprops.DnsAddresses.Count > 1) info.DNS2 = ipprops.DnsAddresses[1].ToString();
                    // InternetShared here only means the interface has a gateway; FindICSDevice
                    // and MonitorAP use it as the internet check.
                    info.InternetShared = ipprops.GatewayAddresses.Count > 0;
                    // The MAC bytes become colon-separated hex, for example bytes 00 1A 2B give
                    // "00:1A:2B".
                    info.SetMacaddress(BitConverter.ToString(nic.GetPhysicalAddress().GetAddressBytes()).Replace('-', ':'));
                }
                list.Add(info);
            }
            return list;
        }

        static NetAdapterInfo FindObderelDevice(List<NetAdapterInfo> list)
        {
            foreach (NetAdapterInfo info in list)
            {
                // Only the first connection whose kind is not NoObderelDev is used; any further
                // device is ignored.
                if (info.ObderelDevKind != LanveNiaAdapterKind.NoObderelDev) return info;
            }
            return null;
        }

        static NetAdapterInfo FindByID(List<NetAdapterInfo> list, Guid id)
        {
            foreach (NetAdapterInfo info in list)
            {
                if (info.ID == id) return info;
            }
            return null;
        }

        WlanClient.WlanInterface GetWlanInterface(NetAdapterInfo dev)
        {
            foreach (WlanClient.WlanInterface wi in m_wlan.Interfaces)
            {
                // The WLAN interface GUID is matched against the connection GUID stored in ID;
                // null means the device has no WLAN interface.
                if (wi.InterfaceGuid == dev.ID) return wi;
            }
            return null;
        }
        #endregion

        #region 프로세스
        /// <summary>
        /// Each pass takes a fresh adapter list, and an exception only ends that pass. The loop
        /// ends when the monitor stops, then reports the exit.
        /// </summary>
        void ThreadForProcess()
        {
            while (m_monitor.IsContinue)
            {
                try
                {
                    List<NetAdapterInfo> list = GetAdapterList();
                    if (CheckObderelDevice(list))
                    {
                        if (m_CurWorkMode == WorkMode.AP) ProcessAP(list);
                        else ProcessStation();
                    }
                }
                catch (Exception e)
                {
                    WriteLog(e);
                }
                m_monitor.Sleep(1000);
            }
            m_monitor.ThreadExit();
        }

        /// <summary>
        /// Finds the supported USB WiFi device. A device that leaves takes the access point with
        /// it (ObderelDevRemoved); a new one is checked once: its state and the OEM tables.
        /// </summary>
        bool CheckObderelDevice(List<NetAdapterInfo> list)
        {
            NetAdapterInfo dev = FindObderelDevice(list);
            if (dev == null)
            {
                // Only the pass that sees the device leave restores the network. Later passes
                // without a device keep ObderelDevRemoved on screen instead of replacing it with
                // NoObderelDevice.
                if (m_ObderelDev != null)
                {
                    RestoreNetwork();
                    m_ObderelDev = null;
                    m_bDevChecked = false;
                    SetStatus(WifianProcessStatus.ObderelDevRemoved);
                }
                else if (m_ProcessStatus != WifianProcessStatus.ObderelDevRemoved)
                {
                    SetStatus(WifianProcessStatus.NoObderelDevice);
                }
                return false;
            }

            // A first device, or one with a different ID, counts as an insertion and is checked
            // again.
            if (m_ObderelDev == null || m_ObderelDev.ID != dev.ID)
            {
                m_oem.AddDeviceInsertCount();
                m_bDevChecked = false;
            }
            m_ObderelDev = dev;
            if (m_bDevChecked) return true;

            SetStatus(WifianProcessStatus.ChekingEquipment);
            DeviceStatus ds = dev.CheckDeviceStatus();
            if (ds == DeviceStatus.need_restart)
            {
                // 재부팅 전에는 동작하지 않을 수 있음: 사용자가 계속을 누르면 진행
                SetStatus(WifianProcessStatus.RebootNeed);
                // While the monitor runs, the user has to press Continue to get past RebootNeed; a
                // stop returns false.
                if (!WaitContinue()) return false;
            }
            else if (ds != DeviceStatus.working)
            {
                SetStatus(WifianProcessStatus.ObderelDevNotReady);
                return false;
            }

            SetStatus(WifianProcessStatus.Authenticating);
            m_oem.Init(dev);
            SetStatus(WifianProcessStatus.Authenticated);
            m_bDevChecked = true;
            return true;
        }

        void ProcessAP(List<NetAdapterInfo> list)
        {
            // After ICSCouldNotGetConnection nothing more is tried until another step changes the
            // status.
            if (m_ProcessStatus == WifianProcessStatus.ICSCouldNotGetConnection) return;

            // Once the access point runs, each pass only watches the internet adapter.
            if (m_bAPStarted)
            {
                MonitorAP(list);
                return;
            }
            // Find, share and start must succeed in this order. A false from any of them ends the
            // pass, and the next pass starts again from the search.
            if (!FindICSDevice(list)) return;
            if (!SetSharing()) return;
            if (!StartAP()) return;

            // Success clears the failure count, so later failures get the full MaxICSRetry again.
            m_ICSErrorCount = 0;
            m_IcsErrorKind = ICSError.None;
            SetStatus(WifianProcessStatus.WifianCompleted);
        }

        /// <summary>
        /// The adapter with the internet connection: the one ShareDevice names, else a connected
        /// one with a gateway, else any other connected one.
        /// </summary>
        bool FindICSDevice(List<NetAdapterInfo> list)
        {
            // After ICSDeviceRemoved, that status stays shown while the search repeats, until an
            // adapter is found.
            if (m_ProcessStatus != WifianProcessStatus.ICSDeviceRemoved)
                SetStatus(WifianProcessStatus.SearchingInternetSharingDevice);

            string share = GetSetting("ShareDevice");
            NetAdapterInfo ics = null;
            foreach (NetAdapterInfo info in list)
            {
                // The WiFi device itself can never be the internet adapter.
                if (info.ID == m_ObderelDev.ID) continue;
                // With ShareDevice set, only a name match counts, the last match wins and its link
                // is checked below. Without it, the first connected adapter is taken and replaced
                // once by one with a gateway. For A (no gateway), B (gateway) and C (gateway), the
                // choice goes from A to B and stays on B.
                if (share.Length > 0)
                {
                    if (info.ConnectionName == share) ics = info;
                }
                else if (info.Connected && (ics == null || (!ics.InternetShared && info.InternetShared)))
                {
                    ics = info;
                }
            }
            if (ics == null)
            {
                if (m_ProcessStatus != WifianProcessStatus.ICSDeviceRemoved)
                    SetStatus(share.Length > 0 ? WifianProcessStatus.CouldNotFindICSDevice : WifianProcessStatus.OnlyOneEquipmentConnected);
                return false;
            }
            ics.ICSDevice = true;
            // The upper-case test finds a bridge PnP id in any letter case.
            ics.SetBridgeDevice(ics.PnpInstanceID.ToUpper().Contains("MS_BRIDGEMP"));
            m_ICSDev = ics;
            SetStatus(WifianProcessStatus.FoundedInternetSharingDevice);

            // The status moves through 40, 50 and 60 in one pass. The result is false when the
            // adapter is not connected or has no gateway, and m_ICSDev stays set in that case.
            SetStatus(WifianProcessStatus.CheckingEThernetConnectivity);
            if (!ics.Connected) return false;
            SetStatus(WifianProcessStatus.CheckingInternetConnectivity);
            return ics.InternetShared;
        }

        /// <summary>
        /// Shares the internet adapter (public) to the device (private). Sharing found on other
        /// connections is taken off once the user agrees (ConnectingICS, Continue).
        /// </summary>
        bool SetSharing()
        {
            SetStatus(WifianProcessStatus.SettingInternetSharing);
            // A missing sharing component counts as an ICS failure and goes toward MaxICSRetry.
            if (!m_ics.SharingInstalled) return ICSFailed(ICSError.NoReplyComponentFromFirewall);

            INetSharingConfiguration pub = null;
            INetSharingConfiguration pri = null;
            List<INetSharingConfiguration> others = new List<INetSharingConfiguration>();
            foreach (INetConnection con in m_ics.EnumEveryConnection)
            {
                INetConnectionProps props = m_ics.get_NetConnectionProps(con);
                INetSharingConfiguration cfg = m_ics.get_INetSharingConfigurationForINetConnection(con);
                // Configurations are matched by connection name. Only connections other than the
                // two used here that already share are collected in others.
                if (props.Name == m_ICSDev.ConnectionName) pub = cfg;
                else if (props.Name == m_ObderelDev.ConnectionName) pri = cfg;
                else if (cfg.SharingEnabled) others.Add(cfg);
            }
            // A missing configuration returns false without counting a failure, so the next pass
            // simply tries again.
            if (pub == null || pri == null) return false;

            if (others.Count > 0)
            {
                SetStatus(WifianProcessStatus.ConnectingICS);
                // Without an answer the pass ends, and the next pass asks again.
                if (!WaitContinue()) return false;
                SetStatus(WifianProcessStatus.ContinueFromConnectingICS);
                try
                {
                    // These are not added to m_SharedConfigs, so RestoreNetwork leaves them
                    // switched off.
                    foreach (INetSharingConfiguration cfg in others) cfg.DisableSharing();
                }
                catch (Exception e)
                {
                    WriteLog(e);
                    return ICSFailed(ICSError.NeedRemoveConnection);
                }
            }

            try
            {
                pub.EnableSharing(tagSHARINGCONNECTIONTYPE.ICSSHARINGTYPE_PUBLIC);
                // Each configuration is added right after its own EnableSharing succeeds. If the
                // private side fails, RestoreNetwork in ICSFailed still disables the public side.
                m_SharedConfigs.Add(pub);
                pri.EnableSharing(tagSHARINGCONNECTIONTYPE.ICSSHARINGTYPE_PRIVATE);
                m_SharedConfigs.Add(pri);
            }
            catch (Exception e)
            {
                WriteLog(e);
                return ICSFailed(ICSError.EnableSharingFailed);
            }

            SetStatus(WifianProcessStatus.AskingIsConnectedICS);
            // The sharing state is read back after enabling, and a side that did not take counts
            // as a failure.
            if (!pub.SharingEnabled || !pri.SharingEnabled) return ICSFailed(ICSError.EnableSharingFailed);
            m_ICSDev.beSetiedICS = true;
            return true;
        }

        /// <summary>
        /// Counts a failure and retries; after MaxICSRetry the process stops at
        /// ICSCouldNotGetConnection until the device or the mode changes.
        /// </summary>
        bool ICSFailed(ICSError kind)
        {
            // Always returns false, so callers can return its result directly. Failures 1 and 2
            // restore the network, show ICSError, wait a second and show RetryingInternetSharing.
            // Failure 3 leaves ICSCouldNotGetConnection.
            RestoreNetwork();
            m_IcsErrorKind = kind;
            m_ICSErrorCount++;
            SetStatus(WifianProcessStatus.ICSError);
            if (m_ICSErrorCount >= MaxICSRetry)
            {
                SetStatus(WifianProcessStatus.ICSCouldNotGetConnection);
                return false;
            }
            m_monitor.Sleep(1000);
            SetStatus(WifianProcessStatus.RetryingInternetSharing);
            return false;
        }

        /// <summary>
        /// Gives the device the address from the IP setting, starts the access point with the
        /// profile settings, then the DHCP and DNS servers on that address.
        /// </summary>
        bool StartAP()
        {
            WlanClient.WlanInterface wi = GetWlanInterface(m_ObderelDev);
            if (wi == null)
            {
                SetStatus(WifianProcessStatus.ObderelDevNotSupported);
                return false;
            }

            string ip = GetSetting("IP");
            string mask = GetSetting("SubNetMask");
            // The device gets its static address before the hosted network starts. The same IP and
            // mask later configure the DHCP and DNS servers.
            NetHost.SetAddress(m_ObderelDev.ConnectionName, ip, mask);

            // the channel must lie in the range of the country region; else its first channel
            int region = GetSettingInt("CountryRegionCode");
            // A region outside the table falls back to entry 0. For a range of 1 to 11, a Channel
            // of 13 or 0 becomes 1.
            ObderelWirelessChannel range = ObderelWirelessChannel.stcChannelList[region >= 0 && region < ObderelWirelessChannel.stcChannelList.Length ? region : 0];
            int channel = GetSettingInt("Channel");
            if (channel < range.StartChannel || channel > range.EndChannel) channel = range.StartChannel;

            string ssid = GetSetting("ProfileName");
            if (ssid.Length == 0) ssid = m_oem.DefaultSSID;
            string pwd = GetSetting("ProfilePwd");
            // An empty ProfilePwd takes the OEM default for the OS; an unknown OS gets the WIN7
            // default.
            if (pwd.Length == 0) pwd = NetAdapterInfo.OnOs == OnOS.xp ? m_oem.DefaultPWDXP : NetAdapterInfo.OnOs == OnOS.vista ? m_oem.DefaultPWDVISTA : m_oem.DefaultPWDWIN7;

            try
            {
                // ProfileAuthKind is an integer setting cast to the enum; a missing setting gives
                // value 0.
                wi.StartHostedNetwork(ssid, pwd, (Ics.ProfileAuthentication)GetSettingInt("ProfileAuthKind"), channel);
            }
            catch (Exception e)
            {
                WriteLog(e);
                // Any failure to start is reported as ObderelDevBusy, and the next pass tries
                // again.
                SetStatus(WifianProcessStatus.ObderelDevBusy);
                return false;
            }
            // Set as soon as the network runs, so RestoreNetwork stops it and later passes go to
            // MonitorAP.
            m_bAPStarted = true;

            // A fresh list is read to show the address the device actually has now, rather than
            // the setting.
            NetAdapterInfo dev = FindByID(GetAdapterList(), m_ObderelDev.ID);
            if (dev != null) m_CurrentObderelDevIP = dev.IP;

            string dns0 = GetSetting("APDns0");
            string dns1 = GetSetting("APDns1");
            m_dhcp = new ObderelDHCPServer();
            m_dhcp.BindingLog(m_log);
            m_dhcp.ServerIP = ip;
            m_dhcp.SubnetMask = mask;
            // An empty APDns0 makes clients use the access point itself; an empty APDns1 repeats
            // the first server.
            m_dhcp.Dns0 = dns0.Length > 0 ? dns0 : ip;
            m_dhcp.Dns1 = dns1.Length > 0 ? dns1 : m_dhcp.Dns0;
            m_dhcp.SetAccessCtrl(GetSettingInt("AccessCtrlMethod"), GetSetting("AccessCtrlList"));
            // replies go to the broadcast address of the access point's network
            byte[] bcast = IPAddress.Parse(ip).GetAddressBytes();
            byte[] bmask = IPAddress.Parse(mask).GetAddressBytes();
            for (int i = 0; i < 4; i++) bcast[i] |= (byte)~bmask[i];
            m_dhcp.ReplyIP = new IPAddress(bcast).ToString();
            m_dhcp.Open(true);

            List<string> domains = new List<string>();
            // When UseRenraroDNS is on, the DnsRenraroDomain entry comes first and the OEM list is
            // appended after it.
            if (GetSettingBool("UseRenraroDNS")) domains.Add(GetSetting("DnsRenraroDomain"));
            m_dns = new ObderelDNS();
            m_dns.BindingLog(m_log);
            m_dns.WifianIP = ip;
            // The upstream server is the internet adapter's first DNS when UseDefaultDNS is on or
            // APDns0 is empty, otherwise APDns0.
            m_dns.DNS = GetSettingBool("UseDefaultDNS") || dns0.Length == 0 ? m_ICSDev.DNS1 : dns0;
            m_dns.SetDomainList(domains);
            m_dns.AddDomainList(m_oem.m_DNSList);
            m_dns.Open();
            return true;
        }

        /// <summary>
        /// While the access point runs: the internet adapter leaving stops it (ICSDeviceRemoved,
        /// then the search starts again); its lost link or gateway is shown until it is back.
        /// </summary>
        void MonitorAP(List<NetAdapterInfo> list)
        {
            // The adapter is matched by ID in the fresh list. Its live fields are copied into the
            // kept m_ICSDev, so callers holding GetICSDevice see the changes. RestoreNetwork
            // clears m_bAPStarted, so after a removal the next pass searches again.
            NetAdapterInfo ics = FindByID(list, m_ICSDev.ID);
            if (ics == null)
            {
                RestoreNetwork();
                m_ICSDev = null;
                SetStatus(WifianProcessStatus.ICSDeviceRemoved);
                return;
            }
            m_ICSDev.Connected = ics.Connected;
            m_ICSDev.ConnectStatus = ics.ConnectStatus;
            m_ICSDev.InternetShared = ics.InternetShared;
            m_ICSDev.SetBridgeDevice(ics.PnpInstanceID.ToUpper().Contains("MS_BRIDGEMP"));

            if (!ics.Connected) SetStatus(WifianProcessStatus.LostEThernetConnectivty);
            else if (!ics.InternetShared) SetStatus(WifianProcessStatus.LostInternetConnectivity);
            else SetStatus(WifianProcessStatus.WifianCompleted);
        }

        /// <summary>
        /// Scans, and connects the device with a stored infrastructure profile for a network in
        /// reach when it isn't connected.
        /// </summary>
        void ProcessStation()
        {
            WlanClient.WlanInterface wi = GetWlanInterface(m_ObderelDev);
            if (wi == null)
            {
                SetStatus(WifianProcessStatus.ObderelDevNotSupported);
                return;
            }
            List<BssInfo> bsslist = new List<BssInfo>();
            foreach (Wlan.WlanAvailableNetwork net in wi.GetAvailableNetworkList())
            {
                BssInfo bss = new BssInfo();
                bss.NetInfo = net;
                bss.SSID = net.SSID;
                bss.SignalQ = (int)net.SignalQuality;
                bss.UseSecurity = net.SecurityEnabled;
                bss.EncryptKind = net.Authentication;
                bsslist.Add(bss);
            }

            // With no current profile, only stored infrastructure (ESS) profiles whose name equals
            // a scanned SSID are tried, and the first that connects ends the search.
            string profile = wi.CurrentProfileName;
            if (profile.Length == 0)
            {
                foreach (string name in wi.GetProfiles())
                {
                    WirelessProfileXml xml = new WirelessProfileXml();
                    xml.Parse(wi.GetProfileXml(name));
                    if (xml.connectionType != "ESS") continue;
                    foreach (BssInfo bss in bsslist)
                    {
                        if (bss.SSID == name && wi.Connect(name)) profile = name;
                    }
                    if (profile.Length > 0) break;
                }
            }
            foreach (BssInfo bss in bsslist)
            {
                // The network whose SSID equals the profile name is marked as the connected one.
                bss.bConnection = bss.SSID == profile;
                if (bss.bConnection) bss.ConnectionStatus = BssInfo.BssConnectionStatus.Connected;
            }
            lock (m_BssList)
            {
                m_BssList.Clear();
                m_BssList.AddRange(bsslist);
            }

            m_ConnectedProfileName = profile;
            // A connection gives WifianCompleted. Losing one after WifianCompleted gives
            // LostEThernetConnectivty; otherwise CheckingEThernetConnectivity keeps showing.
            if (profile.Length > 0) SetStatus(WifianProcessStatus.WifianCompleted);
            else SetStatus(m_ProcessStatus == WifianProcessStatus.WifianCompleted ? WifianProcessStatus.LostEThernetConnectivty : WifianProcessStatus.CheckingEThernetConnectivity);
        }

        /// <summary>
        /// Stores a profile for the network with its key and connects the device with it.
        /// </summary>
        public bool ConnectBss(BssInfo bss, string key)
        {
            // A local copy, because the worker thread may set m_ObderelDev to null while this
            // runs.
            NetAdapterInfo dev = m_ObderelDev;
            WlanClient.WlanInterface wi = dev == null ? null : GetWlanInterface(dev);
            if (wi == null) return false;

            // WEP gives open with WEP, WPAPSK gives TKIP and WPA2PSK gives AES. Any other kind
            // stays open with no encryption and no key.
            string auth = "open", encryption = "none";
            if (bss.EncryptKind == Ics.ProfileAuthentication.WEP) encryption = "WEP";
            else if (bss.EncryptKind == Ics.ProfileAuthentication.WPAPSK) { auth = "WPAPSK"; encryption = "TKIP"; }
            else if (bss.EncryptKind == Ics.ProfileAuthentication.WPA2PSK) { auth = "WPA2PSK"; encryption = "AES"; }
            StringBuilder sb = new StringBuilder();
            sb.Append("<?xml version=\"1.0\"?><WLANProfile xmlns=\"http://www.microsoft.com/networking/WLAN/profile/v1\">");
            // The escaped SSID is both the profile name and the SSID, so Connect(bss.SSID) finds
            // the profile by that name.
            sb.AppendFormat("<name>{0}</name><SSIDConfig><SSID><name>{0}</name></SSID></SSIDConfig>", System.Security.SecurityElement.Escape(bss.SSID));
            sb.Append("<connectionType>ESS</connectionType><connectionMode>auto</connectionMode><MSM><security>");
            sb.AppendFormat("<authEncryption><authentication>{0}</authentication><encryption>{1}</encryption><useOneX>false</useOneX></authEncryption>", auth, encryption);
            // A WEP key goes in as a network key and the others as a pass phrase; protected false
            // stores the key material as given.
            if (encryption != "none")
                sb.AppendFormat("<sharedKey><keyType>{0}</keyType><protected>false</protected><keyMaterial>{1}</keyMaterial></sharedKey>", encryption == "WEP" ? "networkKey" : "passPhrase", System.Security.SecurityElement.Escape(key));
            sb.Append("</security></MSM></WLANProfile>");

            bss.ConnectionStatus = BssInfo.BssConnectionStatus.Connecting;
            wi.SetProfile(sb.ToString());
            // Any current connection is dropped before the new profile is connected.
            if (wi.CurrentProfileName.Length > 0) wi.Disconnect();
            bool connected = wi.Connect(bss.SSID);
            bss.bConnection = connected;
            bss.ConnectionStatus = connected ? BssInfo.BssConnectionStatus.Connected : BssInfo.BssConnectionStatus.FailConnection;
            // Signals the worker's monitor, as Continue does; the local copy guards against
            // SetWorkMode setting it to null.
            ThreadMonitor monitor = m_monitor;
            if (monitor != null) monitor.SetEvent();
            return connected;
        }
        #endregion

        /// <summary>
        /// Checks the device against the OEM's MAC table in oem.dll. The table's form is the
        /// maker's and is not in this tree, so it can't be read here and no device passes.
        /// </summary>
        public static bool AuthDeviceOnMacTable(NetAdapterInfo dev, string oemDllPath)
        {
            return false;
        }
    }
}
