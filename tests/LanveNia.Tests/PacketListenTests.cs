using System.Net;
using System.Net.Sockets;
using System.Threading;
using LanveNia;
using Xunit;

public static class AnnounceHandler
{
    public static LanveNiaPacket.packet_response request_control_announce(LanveNiaPacket.packet_parent packet)
    {
        LanveNiaPacket.request_control_announce req = (LanveNiaPacket.request_control_announce)packet;
        LanveNiaPacket.response_control_announce resp = new LanveNiaPacket.response_control_announce();
        resp.rowid = req.rowid;
        resp.how = req.how + 1;
        resp.response = "done";
        return resp;
    }
}

public class PacketListenTests
{
    [Fact]
    public void PacketReachesTheHandlerTypeAndItsResponseComesBack()
    {
        int port = Loopback.FreePort();

        LanveNiaListen listen = new LanveNiaListen();
        listen.Create(port, null, typeof(AnnounceHandler));
        try
        {
            for (int i = 0; i < 100 && listen.Status != LanveNiaListen.LanveNiaListenStatus.Runing; i++)
                Thread.Sleep(50);
            Assert.Equal(LanveNiaListen.LanveNiaListenStatus.Runing, listen.Status);

            LanveNiaPacket.request_control_announce req = new LanveNiaPacket.request_control_announce();
            req.rowid = 1234567890123L;
            req.how = 2;
            LanveNiaPacket.response_control_announce resp =
                (LanveNiaPacket.response_control_announce)req.Request("127.0.0.1", port, null);
            Assert.NotNull(resp);
            Assert.Equal(1234567890123L, resp.rowid);
            Assert.Equal(3, resp.how);
            Assert.Equal("done", resp.response);
        }
        finally
        {
            listen.Delete();
        }
    }
}
