/*
 * Carries length-prefixed byte packets over TCP. A client calls socket_request, which connects,
 * writes a packet and reads one reply frame through _SocketRead. A server hands an accepted
 * TcpClient to socket_response, which reads one request frame the same way, builds a packet_parent
 * from it and writes back an OK, the handler's reply or an ERR. Both ends depend on the framing
 * _SocketRead expects: the first four bytes give the size of the whole frame, header included.
 */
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
        /// <summary>
        /// Appends every address in this host's DNS entry one after another with no separator, so
        /// two addresses come back as one run-together string. An entry with no addresses gives an
        /// empty string.
        /// </summary>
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
        /// <summary>
        /// Reads one frame. The first loop collects the four size bytes, which one Read may return
        /// in pieces. The size is read in the machine's byte order and counts the header itself: a
        /// value of 10 allocates 10 bytes, copies the header in and reads 6 more. If the stream
        /// ends before four bytes arrive, null is returned. If it ends inside the body, the buffer
        /// comes back with its tail left zero. A negative size throws from the allocation, and a
        /// size of 0 to 3 throws from the copy.
        /// </summary>
        private static byte[] _SocketRead(NetworkStream ns)
        {
            byte[] retData = null;
            try
            {
                int offset = 0;
                byte[] sizeBytes = new byte[4];
                int ioffset = 0;
                int ilen = 0;
                while (ioffset < 4)
                {
                    ilen = ns.Read(sizeBytes, ioffset, sizeBytes.Length - ioffset);
                    if (ilen <= 0) break;
                    ioffset += ilen;
                }
                if (ioffset == 4)
                {
                    int idatasize = BitConverter.ToInt32(sizeBytes, 0);
                    byte[] databuffer = new byte[idatasize];
                    System.Buffer.BlockCopy(sizeBytes, 0, databuffer, 0, 4);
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
        /// <summary>
        /// Returns the reply frame, or null. A null ip connects to localhost over IPv4. On success
        /// error is null. On any exception error holds that exception and null is returned. A peer
        /// that closes before sending four bytes also gives null, but error is then null.
        /// </summary>
        public static byte[] socket_request(String ip, int port, byte[] packet, out Exception error)
        {
            byte[] retData = null;
            try
            {
                error = new Exception();
                TcpClient client = new TcpClient(AddressFamily.InterNetwork);
                client.ExclusiveAddressUse = false;
                client.Connect(ip == null ? "localhost" : ip, port);
                NetworkStream ns = client.GetStream();
                ns.Write(packet, 0, packet.Length);
                retData = _SocketRead(ns);

                ns.Close();
                client.Close();
                error = null;
            }
            catch (Exception ex)
            {
                error = ex;
                return null;
            }
            return retData;
        }
        /// <summary>
        /// Serves one request on an accepted client and returns false if any step throws, true
        /// otherwise. A request with m_need_response false is answered "OK" and its stream closed
        /// before the handler runs, so the handler's reply is never sent. With m_need_response true
        /// the handler's reply is sent, or "ERR" when there is no handler or it returns null.
        /// </summary>
        public static bool socket_response(TcpClient client, handle_socketmsg handle )
        {
            try
            {
                packet_parent request = null;
                packet_parent reply = null;
                NetworkStream ns = client.GetStream();
                byte[] retData = _SocketRead(ns);
                request = packet_parent.CreateFromBytes(retData);
                byte[] sendData;
                if (request.m_need_response == false)
                {
                    reply = new packet_response();
                    ((packet_response)reply).response = "OK";
                    sendData = reply.GetBytesForNetstream();
                    ns.Write(sendData, 0, sendData.Length);
                    ns.Close();
                }
               
                if (handle != null)
                    reply = handle(request);

                if (request.m_need_response == true)
                {
                    if (reply == null)
                    {
                        reply = new packet_response();
                        ((packet_response)reply).response = "ERR";
                    }
                    sendData = reply.GetBytesForNetstream();
                    ns.Write(sendData, 0, sendData.Length);
                    // After the reply is written, the call waits two seconds before returning
                    // true; the stream is not closed on this path.
                    System.Threading.Thread.Sleep(2000);
                }
            }
            catch (Exception)
            {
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
