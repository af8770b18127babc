using System;
using System.Threading;
using System.Net;
using System.Net.Sockets;
using System.Net.NetworkInformation;
using System.Data;
using System.Security.Cryptography;
using System.Management;
using System.ServiceProcess;

namespace LanveNia
{
    public partial class LanveNiaPacket
    {
        public static String get_systemip()
        {
            String rString = "";
            IPHostEntry IPHost = Dns.GetHostEntry(Dns.GetHostName());
            for (int i = 0; i < IPHost.AddressList.Length; i++)
            {
                rString += IPHost.AddressList[i].ToString();
            }
            return rString;
        }
        private static byte[] _SocketRead(NetworkStream ns)
        {
            byte[] retData = null;
            try
            {
                int offset = 0;
                byte[] ibytes = new byte[4];
                int ioffset = 0;
                int ilen = 0;
                while (ioffset < 4)
                {
                    ilen = ns.Read(ibytes, ioffset, ibytes.Length - ioffset);
                    if (ilen <= 0) break;
                    ioffset += ilen;
                }
                if (ioffset == 4)
                {
                    int idatasize = BitConverter.ToInt32(ibytes, 0);
                    byte[] databuffer = new byte[idatasize];
                    System.Buffer.BlockCopy(ibytes, 0, databuffer, 0, 4);
                    offset = 4;
                    while (offset < databuffer.Length)
                    {
                        ilen = ns.Read(databuffer, offset, databuffer.Length - offset);
                        if (ilen == 0)
                        {
                            break;
                        }
                        offset += ilen;
                    }
                    retData = databuffer;
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }
            finally
            {
            }
            return retData;
        }
        public static byte[] socket_request(String ip, int port, byte[] packet, out Exception eex)
        {
            byte[] retData = null;
            try
            {
                eex = new Exception();
                TcpClient so = new TcpClient(AddressFamily.InterNetwork);
                so.ExclusiveAddressUse = false;
                so.Connect(ip == null ? "localhost" : ip, port);
                NetworkStream ns = so.GetStream();
                ns.Write(packet, 0, packet.Length);
                retData = _SocketRead(ns);

                ns.Close();
                so.Close();
                eex = null;
            }
            catch (Exception ex)
            {
                eex = ex;
                return null;
            }
            return retData;
        }
        public static bool socket_response(TcpClient so, handle_socketmsg handle )
        {
            try
            {
                packet_parent o = null;
                packet_parent op = null;
                NetworkStream ns = so.GetStream();
                byte[] retData = _SocketRead(ns);
                o = packet_parent.CreateFromBytes(retData);
                byte[] sendData;
                if (o.m_need_response == false)
                {
                    op = new packet_response();
                    ((packet_response)op).response = "OK";
                    sendData = op.GetBytesForNetstream();
                    ns.Write(sendData, 0, sendData.Length);
                    ns.Close();
                }
               
                if (handle != null)
                    op = handle(o);

                if (o.m_need_response == true)
                {
                    if (op == null)
                    {
                        op = new packet_response();
                        ((packet_response)op).response = "ERR";
                    }
                    sendData = op.GetBytesForNetstream();
                    ns.Write(sendData, 0, sendData.Length);
                    System.Threading.Thread.Sleep(2000);
                }
            }
            catch(Exception ex)
            {
                String exceptionmsg = ex.Message;
                return false;
            }
            return true;
        }
        public static string stc_socketmsgspliterchar = " **** ";
        public static string stc_socketmsgsplitercharForMemberValue = "=^!^=";
        public static string stc_socketmsgsplitercharForArray = " *?array?* ";
        public static string stc_socketmsgsplitercharForArrayType = " *?arraytype?* ";
        public static long stc_socketmsgmaxlen = 1000L;
    }

}
