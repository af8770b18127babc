/*
 * Base class for the network objects. It carries an optional log delegate and a table of message
 * handlers keyed by method name. BindingMsgHandler fills the table from a type's public static
 * methods. Handle_socket_message picks a handler by the runtime class name of the incoming packet,
 * so a handler method must be named exactly like the packet class it handles. GetNetAdapterInfo is
 * a separate WMI query that prints adapter details to the console.
 */
using SolsaFen;
using Microsoft.Win32;
using System;
using System.Collections;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.ServiceProcess;
using System.Web;
using System.Management;

namespace LanveNia
{
    public class LanveNiaObject
    {
        protected delegate_writelog m_writelog = null;
        /// <summary>
        /// Logging does nothing until a derived class sets m_writelog.
        /// </summary>
        protected void WriteLog(Object ob) { if (m_writelog != null) m_writelog(ob); }

        protected Hashtable m_HashForMsgHandler = new Hashtable();
        /// <summary>
        /// GetMethods returns public methods only. Every public static method must match
        /// delegate_SocketHandle: one mismatch makes CreateDelegate throw, and the catch ends the
        /// binding with only the handlers added before it. Two static overloads with the same name
        /// make Add throw in the same way.
        /// </summary>
        public void BindingMsgHandler(Type MsgHandlerType)
        {
            try
            {
                m_HashForMsgHandler.Clear();
                MethodInfo[] MethodInfos = MsgHandlerType.GetMethods();
                foreach (MethodInfo MethodInfo_ in MethodInfos)
                {
                    if (MethodInfo_.IsStatic)
                    {
                        Delegate MsgHandler = Delegate.CreateDelegate(typeof(delegate_SocketHandle), MethodInfo_);
                        m_HashForMsgHandler.Add(MethodInfo_.Name, MsgHandler);
                    }
                }
            }
            catch (Exception e)
            {
                WriteLog(e);
            }
        }
        /// <summary>
        /// Returns null when no handler is bound for the packet's class name. For example, a packet
        /// of class Foo reaches only a static method named Foo.
        /// </summary>
        protected LanveNiaPacket.packet_response Handle_socket_message(LanveNiaPacket.packet_parent packet)
        {
            LanveNiaPacket.packet_response resp = null;
            delegate_SocketHandle MsgHandler = null;
            Type ob_type = packet.GetType();
            if (m_HashForMsgHandler.ContainsKey(ob_type.Name))
            {
                MsgHandler = (delegate_SocketHandle)m_HashForMsgHandler[ob_type.Name];
                if (MsgHandler != null)
                {
                    resp = MsgHandler(packet);
                }
            }
            return resp;
        }

        /// <summary>
        /// Queries IP-enabled adapters and prints each one's description and MAC address. The
        /// collection and the searcher are disposed afterwards.
        /// </summary>
        public static void GetNetAdapterInfo()
        {
            ManagementObjectSearcher mos = new ManagementObjectSearcher("SELECT * FROM Win32_NetworkAdapterConfiguration WHERE IPEnabled='TRUE'");
            ManagementObjectCollection moc = mos.Get();
            foreach (ManagementObject mo in moc)
            {
                bool ipEnabled = (bool)mo["ipEnabled"];
                string[] address = (string[])mo["IPAddress"];       //아답터 IP 주소들
                string[] subnets = (string[])mo["IPSubnet"];        //아답터 서브넷 마스크들
                string[] gateways = (string[])mo["DefaultIPGateway"];   //아답터 게이트웨이의 IP 주소들
                string des = (string)mo["Description"];

                Console.WriteLine("Network Card: {0}", mo["Description"]);
                Console.WriteLine( "    MAC Address: {0}", mo["MACAddress"]);
            }
            moc.Dispose();
            moc = null;
            mos.Dispose();
            mos = null;
        }
    }
}
