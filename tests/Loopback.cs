using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text;

// Loopback helpers shared by the server tests of every test project.
static class Loopback
{
    // The build's program folder (wwwroot and lib beside the libraries).
    public static readonly string ProgramFolder = Path.GetFullPath(Path.Combine(
        Path.GetDirectoryName(typeof(Loopback).Assembly.Location), "..", "..", "..", "..", "bin"));

    public static int FreePort()
    {
        TcpListener l = new TcpListener(IPAddress.Loopback, 0);
        l.Start();
        int port = ((IPEndPoint)l.LocalEndpoint).Port;
        l.Stop();
        return port;
    }

    // The stream server binds its port on its own thread: wait until it listens.
    public static void WaitListening(int port)
    {
        for (int i = 0; i < 500 && !IPGlobalProperties.GetIPGlobalProperties().GetActiveTcpListeners().Any(e => e.Port == port); i++)
            System.Threading.Thread.Sleep(20);
    }

    public static TcpClient Connect(int port)
    {
        for (int i = 0; ; i++)
        {
            try
            {
                TcpClient c = new TcpClient();
                c.Connect(IPAddress.Loopback, port);
                c.ReceiveTimeout = 10000;
                return c;
            }
            catch (SocketException)
            {
                if (i >= 50) throw;
                System.Threading.Thread.Sleep(100);
            }
        }
    }

    public static byte[] ReadAll(Stream s)
    {
        MemoryStream m = new MemoryStream();
        s.CopyTo(m);
        return m.ToArray();
    }

    public static byte[] ReadExactly(Stream s, int len)
    {
        byte[] b = new byte[len];
        for (int n = 0; n < len; )
        {
            int r = s.Read(b, n, len - n);
            if (r <= 0) throw new EndOfStreamException();
            n += r;
        }
        return b;
    }

    // One response head (up to the blank line), read byte by byte so nothing after it is taken.
    public static string ReadHead(Stream s)
    {
        StringBuilder sb = new StringBuilder();
        while (!sb.ToString().EndsWith("\r\n\r\n"))
        {
            int b = s.ReadByte();
            if (b < 0) break;
            sb.Append((char)b);
        }
        return sb.ToString();
    }
}
