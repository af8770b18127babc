/*
 * Describes one network adapter by its identity, addresses, bridge/sharing flags and state.
 * SetPnpInstanceID is the entry point for identity: it stores the PnP instance ID, pulls VID and
 * PID out of it, picks an adapter kind from them and then calls CheckAdapterType. CheckAdapterType
 * reads IfType from the registry by way of that ID. CheckDeviceStatus asks WMI for this adapter's
 * device error code. Both methods catch errors and send them to the optional LogMsg set by SetLog.
 * The static OnOs is shared by every instance and gates the registry lookup.
 */
using System;
using System.Collections.Generic;
using System.Text;
using NETCONLib;
using System.ServiceProcess;
using System.Management;
using System.Runtime.InteropServices;
using Microsoft.Win32;
using SolsaFen;

namespace LanveNia
{
    public class NetAdapterInfo
    {
        public Guid ID;
        public string DeviceName = "";
        public string ConnectionName = "";
        string m_PnpInstanceID = "";

        public string PnpInstanceID
        {
            get
            {
                return m_PnpInstanceID;
            }
        }

        LogMsg m_log = null;

        public void SetLog(LogMsg log)
        {
            m_log = log;
        }
        public void WriteLog(object ob)
        {
            if (m_log != null)
                m_log.write(ob);
        }

        public int IfType = 0;
        public string VID = "";
        public string PID = "";
        public string ParentIdPrefix = "";

        public bool BridgeDevice
        {
            get
            {
                return IsBridgeDevice;
            }
        }

        bool IsBridgeDevice = false;
        bool ChangeBridegDeviceStatus = false;

        /// <summary>
        /// Raises the change flag only when the new value differs from the current one. The flag
        /// then stays raised until BridgeStatusChange is read.
        /// </summary>
        public void SetBridgeDevice(bool b)
        {
            if (IsBridgeDevice != b)
            {
                ChangeBridegDeviceStatus = true;
            }
            this.IsBridgeDevice = b;
        }

        /// <summary>
        /// Reading this property clears the flag, so it reports a change only once. A second read
        /// with no SetBridgeDevice call in between returns false.
        /// </summary>
        public bool BridgeStatusChange
        {
            get
            {
                bool ret = ChangeBridegDeviceStatus;
                ChangeBridegDeviceStatus = false;
                return ret;
            }
        }

        public bool Checked = false;
        public bool InternetShared = false;
        public bool ICSDevice = false;
        public bool Connected = false;
        public bool VirtualOnWin7 = false;
        public bool beSetiedICS = false;


        public string DriverVersion = "";

        public string IP = "";
        public string SubNet = "";
        public string DNS1 = "";
        public string DNS2 = "";
        public byte[] MacAddress = null;
        public uint NetConfigIndex = 0xffffffff;
        public tagNETCON_STATUS ConnectStatus = tagNETCON_STATUS.NCS_DISCONNECTED;

        /// <summary>
        /// Shared by all instances. When it is xp, CheckAdapterType returns without touching
        /// IfType.
        /// </summary>
        public static ObnoTroan.OnOS OnOs = ObnoTroan.OnOS.unknown;

        public NetAdapterInfo() { }

        public LanveNiaAdapterKind ObderelDevKind = LanveNiaAdapterKind.NoObderelDev;

        public override string ToString()
        {
            return DeviceName;
        }

        /// <summary>
        /// Expects six colon-separated hex parts, for example "00:1a:2b:3c:4d:5e", which gives six
        /// bytes. Any other part count leaves MacAddress null. A null argument throws inside the
        /// try, which is caught, so MacAddress also stays null.
        /// </summary>
        public void SetMacaddress(string ad)
        {
            try
            {
                MacAddress = null;
                string[] arr = ad.Split(':');
                if (arr.Length == 6)
                {
                    MacAddress = new byte[arr.Length];
                    for (int i = 0; i < arr.Length; i++)
                    {
                        MacAddress[i] = Convert.ToByte(arr[i], 16);
                    }
                }

            }
            catch (Exception) { }

        }
        /// <summary>
        /// Writes each byte as two uppercase hex digits followed by a colon, then drops the
        /// trailing colon. For example, bytes 0x00 and 0x1A give "00:1A".
        /// </summary>
        public string GetMacaddress()
        {
            if (MacAddress == null)
                return "";
            StringBuilder sb = new StringBuilder();
            for (int i = 0; i < MacAddress.Length; i++)
            {
                sb.Append(string.Format("{0:X2}:", MacAddress[i]));
            }
            string ret = sb.ToString();
            return ret.Remove((ret.Length - 1));
        }
        /// <summary>
        /// Returns the stored array itself, so changes made by a caller show up in this object.
        /// </summary>
        public byte[] GetMacAddressBytes()
        {
            return MacAddress;
        }

        /// <summary>
        /// The raw ID is kept as given. Only the local copy is lowercased for the "vid_"/"pid_"
        /// search, and CheckAdapterType later uses the stored, unchanged ID.
        /// </summary>
        public void SetPnpInstanceID(string _PnpInstanceID)
        {
            m_PnpInstanceID = _PnpInstanceID;

            LanveNiaAdapterKind devKind = LanveNiaAdapterKind.NoObderelDev;
            try
            {
                string vid = "";
                string pid = "";

                if (_PnpInstanceID != null)
                {
                    _PnpInstanceID = _PnpInstanceID.ToLower();
                    int a = _PnpInstanceID.IndexOf("vid_");
                    if (a >= 0)
                    {
                        // Takes the four characters after "vid_"; throws if fewer remain, which
                        // the outer catch absorbs and leaves the kind as NoObderelDev.
                        vid = _PnpInstanceID.Substring(a + 4, 4);
                    }
                    a = _PnpInstanceID.IndexOf("pid_");
                    if (a >= 0)
                    {
                        pid = _PnpInstanceID.Substring((a + 4), 4);
                    }
                    this.VID = vid;
                    this.PID = pid;
                }

                // Example: "usb\vid_0bda&pid_8176\x" gives vid "0bda" and pid "8176", so the kind
                // becomes Realtek. IDs without both markers leave vid or pid empty, and the kind
                // stays NoObderelDev.
                if (vid == "0bda" && pid == "8176")
                {
                    devKind = LanveNiaAdapterKind.Realtek;
                }
                else if (vid == "148f" && (pid == "3070" || pid == "3071"))
                {
                    devKind = LanveNiaAdapterKind.Ralink;
                }
                CheckAdapterType();

            }
            catch (Exception) { }
            // Assigned after the try so a parse failure still resets the kind to NoObderelDev.
            this.ObderelDevKind = devKind;

        }

        /// <summary>
        /// Reads the "Driver" value under the device's Enum key, then opens that driver's Class key
        /// and reads "*IfType". A missing Enum key returns quietly. Later failures are logged, and
        /// IfType keeps its old value.
        /// </summary>
        public void CheckAdapterType()
        {
            try
            {
                // xpだと取得できない。
                if (OnOs == ObnoTroan.OnOS.xp)
                    return;

                RegistryKey rk = Registry.LocalMachine.OpenSubKey("SYSTEM\\CurrentControlSet\\Enum\\" + PnpInstanceID);
                if (rk == null) return;
                string driver = (string)rk.GetValue("Driver");

                rk.Close();

                // Opened with write access, although only a read follows.
                RegistryKey rk2 = Registry.LocalMachine.OpenSubKey("SYSTEM\\CurrentControlSet\\Control\\Class\\" + driver, true);

                // The unboxing cast throws if the value is missing or is not an int. The catch
                // then logs it, and IfType is unchanged.
                this.IfType = (int)rk2.GetValue("*IfType");

                rk2.Close();

            }
            catch (Exception ex)
            {
                WriteLog(ex);
            }
        }

        /// <summary>
        /// Scans every Win32_NetworkAdapter for a PNPDeviceID equal to the stored ID and reads its
        /// ConfigManagerErrorCode. It returns working when there is no match, the code is null, or
        /// the query fails.
        /// </summary>
        public DeviceStatus CheckDeviceStatus()
        {
            DeviceStatus ret = DeviceStatus.working;
            try
            {
                string query = "SELECT * FROM Win32_NetworkAdapter";
                ManagementObjectSearcher searcher = new System.Management.ManagementObjectSearcher(query);
                ManagementObjectCollection collection = searcher.Get();
                foreach (ManagementObject adapter in collection)
                {
                    object o =null;
                    o = adapter["PNPDeviceID"];
                    if (o == null)
                        continue;
                    string id = (string)o;
                    o = null;

                    if (this.PnpInstanceID == id)
                    {

                        o = adapter["ConfigManagerErrorCode"];
                        if (o == null) break;

                        // WMI boxes the code as uint, so it must be unboxed as uint before it is
                        // converted to int and then to DeviceStatus.
                        DeviceStatus status = (DeviceStatus)((int)(uint)o);
                        if (status != DeviceStatus.working)
                        {
                            WriteLog(string.Format("[ConfigManagerErrorCode ] {0} : {1} ", id, (int)status));
                            ret = status;
                        }
                        o = null;

                        break;
                    }


                }
                collection.Dispose();
                collection = null;
                searcher.Dispose();
                searcher = null;


            }
            catch (Exception ex) { WriteLog(ex); }
            return ret;



        }
    }
}
