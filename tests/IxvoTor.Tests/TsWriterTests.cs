using System;
using System.Collections.Generic;
using IxvoTor;
using Xunit;

public class TsWriterTests
{
    // A PAT and a PMT packet as ConvertToTS writes them, then two video PES packets.
    static byte[] Pat()
    {
        TS_PAT pat = new TS_PAT();
        pat.TableID = 0x00;
        pat.SectionSyntaxIndicator = true;
        pat.TS_id = 0x16DD;
        pat.CurrentNextIndicator = true;
        pat.reserved0 = 0x03;
        pat.reserved1 = 0x03;
        pat.VersionNumber = 4;
        pat.SectionLength = 13;
        pat.m_hash.Add(1, 0x42);
        byte[] packet = new byte[188];
        int addr = 4;
        pat.WriteStream(packet, ref addr);
        return TableHeader(packet, addr, 0);
    }

    static byte[] Pmt()
    {
        TS_PMT pmt = new TS_PMT();
        pmt.TableID = 0x02;
        pmt.SectionSyntaxIndicator = true;
        pmt.reserved0 = 0x03;
        pmt.ProgramNumber = 1;
        pmt.VersionNumber = 8;
        pmt.SectionLength = 23 - 5;
        pmt.reserved1 = 0x03;
        pmt.CurrentNextIndicator = true;
        pmt.PCR_pid = 0x44;
        pmt.reserved2 = 0x07;
        pmt.reserved3 = 0x0F;
        TS_PMT.TS_PMT_StreamInfo video = new TS_PMT.TS_PMT_StreamInfo();
        video.StreamType = 0x1B;
        video.Element_PID = 0x44;
        pmt.m_hash_element.Add(video.Element_PID, video);
        byte[] packet = new byte[188];
        int addr = 4;
        pmt.WriteToStream(packet, ref addr);
        return TableHeader(packet, addr, 0x42);
    }

    // The TS header of a table packet, its rest stuffed with 0xff.
    static byte[] TableHeader(byte[] packet, int addr, int pid)
    {
        for (int i = addr; i < packet.Length; i++) packet[i] = 0xff;
        TsPacket.Set_SyncByte(ref packet);
        TsPacket.Set_PayloadStartIndicator(ref packet, true);
        TsPacket.Set_PID(ref packet, pid);
        TsPacket.Set_AdaptationField(ref packet, false, true);
        TsPacket.Set_ContinuityCounter(ref packet, 0);
        return packet;
    }

    // One PES in one TS packet, stuffed with an adaptation field to fill 188 bytes.
    static byte[] Pes(byte[] es, ulong pts, int counter)
    {
        byte[] packet = new byte[188];
        TsPacket.Set_Init(ref packet, true, 0x44, true, true, counter);
        int stuffing = 188 - 4 - 14 - es.Length - 1;
        TsPacket.Set_AdaptationField(ref packet, 4, stuffing);
        int addr = 5 + stuffing;
        PES_Packet.SetPESHeader(ref packet, ref addr, 0xE0, es.Length, pts, 0);
        Buffer.BlockCopy(es, 0, packet, addr, es.Length);
        Assert.Equal(188, addr + es.Length);
        return packet;
    }

    [Fact]
    public void WrittenTablesAndPesAreReadBackByTheDePacketizer()
    {
        byte[] es = { 0, 0, 0, 1, 0x65, 0x88, 0x84, 0x21 };
        byte[] stream = new byte[188 * 4];
        Pat().CopyTo(stream, 0);
        Pmt().CopyTo(stream, 188);
        Pes(es, 93000, 0).CopyTo(stream, 376);
        Pes(es, 96003, 1).CopyTo(stream, 564);

        TS_DePacket de = new TS_DePacket();
        foreach (TsPacket p in TsPacket.CreateFromData(stream, 0, stream.Length))
            de.AppendPacket(p);

        Assert.True(de.IsPATExist);
        Assert.Equal(0x42, ((TS_PAT)de.m_pid_table[0].Table).m_hash[1]);
        Assert.Equal(TS_PID_INFO.TS_PID_KIND.PMT, de.m_pid_table[0x42].PID_KIND);
        Assert.Equal(TS_PID_INFO.TS_PID_KIND.PES, de.m_pid_table[0x44].PID_KIND);
        Assert.Equal((byte)0x1B, ((TS_PMT.TS_PMT_StreamInfo)de.m_pid_table[0x44].Table).StreamType);
        PES_Packet pes = de.GetCompletedPES();
        Assert.Equal(0xE0u, pes.StreamID);
        Assert.Equal(93000ul, pes.PTS);
        Assert.Equal(es, pes.ESStream);
    }

    [Fact]
    public void TableSectionsCarryTheMpeg2Crc()
    {
        // A section followed by its CRC gives 0; the PAT section runs from its table id, after
        // the pointer field at byte 4, for 3 + SectionLength bytes.
        byte[] pat = Pat();
        Assert.Equal(0u, CRC32.calc_crc32(pat, 5, 5 + 3 + 13));
        byte[] pmt = Pmt();
        Assert.Equal(0u, CRC32.calc_crc32(pmt, 5, 5 + 3 + 18));
        // The well-known PAT of one program (number 1, PMT PID 0x1000) ends in 2A B1 04 B2.
        byte[] section = { 0x00, 0xB0, 0x0D, 0x00, 0x01, 0xC1, 0x00, 0x00, 0x00, 0x01, 0xF0, 0x00 };
        Assert.Equal(0x2AB104B2u, CRC32.calc_crc32(section, 0, section.Length));
    }
}
