/*
 * Shared delegate shapes for logging, accepted TCP clients and packet handling, where a handler
 * takes a request packet and returns its reply, plus small enums for adapter kind, device state
 * and HTTP status.
 */
using System;
using System.Net.Sockets;

namespace LanveNia
{
    public delegate void delegate_writelog(object ob);
    public delegate void delegate_listenhandler(TcpClient client);
    public delegate LanveNiaPacket.packet_response delegate_SocketHandle(LanveNiaPacket.packet_parent packet);
    public delegate void delegate_response(LanveNiaPacket.packet_response packet);

    public enum LanveNiaAdapterKind
    {
        NoObderelDev, Realtek, Ralink
    }

    // WMI Win32_NetworkAdapter.ConfigManagerErrorCode; 0 is a working device.
    public enum DeviceStatus
    {
        working = 0,
        need_restart = 14
    }

    public enum HttpResponseStatus
    {
        UNKNOWNERR = -1, OK = 200, unauthorized = 401
    }
}
