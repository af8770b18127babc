/*
 * Tests LanveNia packets two ways. The first sends a request_control_announce to a LanveNiaListen
 * on a free port that was created with AnnounceHandler as its handler type, and checks the
 * response fields. The second serializes packets with GetBytesForNetstream, reads them back with
 * CreateFromBytes, and checks a DataRow field, a null row field and the fields stored after them.
 */
using System.Data;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using LanveNia;
using Xunit;

/// <summary>
/// Handler type for the listen test: its method has the name of the request class it receives, and
/// its response copies rowid, adds one to how and sets response to "done".
/// </summary>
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
            // Polls for the Runing status for up to about 5 seconds.
            for (int i = 0; i < 100 && listen.Status != LanveNiaListen.LanveNiaListenStatus.Runing; i++)
                Thread.Sleep(50);
            Assert.Equal(LanveNiaListen.LanveNiaListenStatus.Runing, listen.Status);

            LanveNiaPacket.request_control_announce req = new LanveNiaPacket.request_control_announce();
            // The rowid is beyond the int range, so it shows the full 64-bit value survives the
            // round trip.
            req.rowid = 1234567890123L;
            req.how = 2;
            LanveNiaPacket.response_control_announce resp =
                (LanveNiaPacket.response_control_announce)req.Request("127.0.0.1", port, null);
            Assert.NotNull(resp);
            Assert.Equal(1234567890123L, resp.rowid);
            // how comes back as 2 + 1 = 3, which proves the response came from AnnounceHandler.
            Assert.Equal(3, resp.how);
            Assert.Equal("done", resp.response);
        }
        finally
        {
            // Delete sits in finally, so the listener is removed even when an assertion fails.
            listen.Delete();
        }
    }

    [Fact]
    public void PlainDataRowAndNullRowFieldsRoundTripWithTheFieldsAfterThem()
    {
        // DataTable is registered with the packet type list before a packet holding a DataRow is
        // serialized.
        LanveNiaPacket.packet_parent.RegNewType(typeof(DataTable));
        DataTable table = new DataTable("announce");
        table.Columns.Add("id", typeof(long));
        table.Columns.Add("text", typeof(string));
        LanveNiaPacket.request_modify_announce modify = new LanveNiaPacket.request_modify_announce();
        modify.m_row = table.Rows.Add(7L, "hello");
        modify.m_need_response = false;
        // The fields after the row check that reading continues at the right place once the row
        // has been read.
        modify.m_debugmsg = "after";
        LanveNiaPacket.request_modify_announce read = (LanveNiaPacket.request_modify_announce)
            LanveNiaPacket.packet_parent.CreateFromBytes(modify.GetBytesForNetstream());
        Assert.NotNull(read);
        Assert.Equal(new object[] { 7L, "hello" }, read.m_row.ItemArray);
        Assert.False(read.m_need_response);
        Assert.Equal("after", read.m_debugmsg);

        LanveNiaPacket.response_add_announce added = new LanveNiaPacket.response_add_announce();
        added.response = "none";
        LanveNiaPacket.response_add_announce back = (LanveNiaPacket.response_add_announce)
            LanveNiaPacket.packet_parent.CreateFromBytes(added.GetBytesForNetstream());
        Assert.NotNull(back);
        // A null row comes back as null, and the response field after it is still read.
        Assert.Null(back.m_add_row);
        Assert.Equal("none", back.response);
    }
}
