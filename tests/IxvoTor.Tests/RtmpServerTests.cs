using System;
using System.Net.Sockets;
using IxvoTor.RTMP;
using Xunit;

public class RtmpServerTests
{
    [Fact]
    public void CompletesTheHandshakeAndAnswersTheWindowAcknowledgementSize()
    {
        int port = Loopback.FreePort();
        RTMP_Server server = new RTMP_Server();
        server.Open(port);
        try
        {
            using (TcpClient c = Loopback.Connect(port))
            {
                NetworkStream s = c.GetStream();
                // C0 (version 3) and C1: time, zero, random bytes.
                byte[] c1 = new byte[1536];
                new Random(5).NextBytes(c1);
                BitConverter.GetBytes(0x01020304).CopyTo(c1, 0);
                s.WriteByte(3);
                s.Write(c1, 0, c1.Length);

                Assert.Equal(3, s.ReadByte());
                byte[] s1 = Loopback.ReadExactly(s, 1536);
                byte[] s2 = Loopback.ReadExactly(s, 1536);
                // S2 echoes C1's time and carries S1's time as its second field.
                Assert.Equal(0x01020304, BitConverter.ToInt32(s2, 0));
                Assert.Equal(BitConverter.ToInt32(s1, 0), BitConverter.ToInt32(s2, 4));
                s.Write(s1, 0, s1.Length);

                // Window Acknowledgement Size 2500000 on chunk stream 2.
                byte[] msg = { 0x02, 0, 0, 0, 0, 0, 4, 5, 0, 0, 0, 0, 0x00, 0x26, 0x25, 0xA0 };
                s.Write(msg, 0, msg.Length);
                Assert.Equal(msg, Loopback.ReadExactly(s, msg.Length));
            }
        }
        finally
        {
            server.Close();
        }
    }
}
