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

    // Connects and completes the handshake (C0 C1, S0 S1 S2, C2).
    static NetworkStream Handshake(TcpClient c)
    {
        NetworkStream s = c.GetStream();
        s.WriteByte(3);
        s.Write(new byte[1536], 0, 1536);
        Loopback.ReadExactly(s, 1 + 1536 + 1536);
        s.Write(new byte[1536], 0, 1536);
        return s;
    }

    static readonly byte[] WindowAcknowledgementSize = { 0x02, 0, 0, 0, 0, 0, 4, 5, 0, 0, 0, 0, 0x00, 0x26, 0x25, 0xA0 };

    // Messages of chunk stream 4 are skipped; the Window Acknowledgement Size after them is answered.
    static void SkipsThenAnswers(byte[] messages)
    {
        int port = Loopback.FreePort();
        RTMP_Server server = new RTMP_Server();
        server.Open(port);
        try
        {
            using (TcpClient c = Loopback.Connect(port))
            {
                NetworkStream s = Handshake(c);
                s.Write(messages, 0, messages.Length);
                s.Write(WindowAcknowledgementSize, 0, WindowAcknowledgementSize.Length);
                Assert.Equal(WindowAcknowledgementSize, Loopback.ReadExactly(s, WindowAcknowledgementSize.Length));
            }
        }
        finally
        {
            server.Close();
        }
    }

    [Fact]
    public void SkipsThePayloadOfOtherMessageTypes()
    {
        // Set Chunk Size 4096 (type 1) and an audio message of 3 bytes (type 8), both with a type 0 header.
        SkipsThenAnswers(new byte[] { 0x02, 0, 0, 0, 0, 0, 4, 1, 0, 0, 0, 0, 0, 0, 0x10, 0,
            0x04, 0, 0, 0, 0, 0, 3, 8, 1, 0, 0, 0, 0xAF, 1, 2 });
    }

    [Fact]
    public void SkipsThePayloadOfChunksWithShorterHeaders()
    {
        // An AMF0 command of 3 nulls with a type 0 header, then audio of 2 bytes with a type 1
        // header, then a type 2 and a type 3 header that keep that length.
        SkipsThenAnswers(new byte[] { 0x04, 0, 0, 0, 0, 0, 3, 20, 1, 0, 0, 0, 5, 5, 5,
            0x44, 0, 0, 20, 0, 0, 2, 8, 0xAF, 1,
            0x84, 0, 0, 20, 0xAF, 1,
            0xC4, 0xAF, 1 });
    }
}
