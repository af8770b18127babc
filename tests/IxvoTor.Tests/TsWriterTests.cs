using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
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

    // The PMT of program 1, its PCR on the video PID 0x44, without its streams.
    static TS_PMT PmtTable(int sectionLength)
    {
        TS_PMT pmt = new TS_PMT();
        pmt.TableID = 0x02;
        pmt.SectionSyntaxIndicator = true;
        pmt.reserved0 = 0x03;
        pmt.ProgramNumber = 1;
        pmt.VersionNumber = 8;
        pmt.SectionLength = sectionLength;
        pmt.reserved1 = 0x03;
        pmt.CurrentNextIndicator = true;
        pmt.PCR_pid = 0x44;
        pmt.reserved2 = 0x07;
        pmt.reserved3 = 0x0F;
        return pmt;
    }

    // With audio the PMT lists an AAC stream on PID 0x45 beside the video.
    static byte[] Pmt(bool audio = false)
    {
        TS_PMT pmt = PmtTable(audio ? 23 : 23 - 5);
        TS_PMT.TS_PMT_StreamInfo video = new TS_PMT.TS_PMT_StreamInfo();
        video.StreamType = 0x1B;
        video.Element_PID = 0x44;
        pmt.m_hash_element.Add(video.Element_PID, video);
        if (audio)
        {
            TS_PMT.TS_PMT_StreamInfo aac = new TS_PMT.TS_PMT_StreamInfo();
            aac.StreamType = 0x0F;
            aac.Element_PID = 0x45;
            pmt.m_hash_element.Add(aac.Element_PID, aac);
        }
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
    static byte[] Pes(byte[] es, ulong pts, int counter, ulong dts = 0)
    {
        byte[] packet = new byte[188];
        TsPacket.Set_Init(ref packet, true, 0x44, true, true, counter);
        int stuffing = 188 - 4 - 14 - (dts != 0 ? 5 : 0) - es.Length - 1;
        TsPacket.Set_AdaptationField(ref packet, 4, stuffing);
        int addr = 5 + stuffing;
        PES_Packet.SetPESHeader(ref packet, ref addr, 0xE0, es.Length, pts, dts);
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

    static TS_DePacket Read(params byte[][] packets)
    {
        TS_DePacket de = new TS_DePacket();
        foreach (byte[] packet in packets)
            foreach (TsPacket p in TsPacket.CreateFromData(packet, 0, packet.Length))
                de.AppendPacket(p);
        return de;
    }

    [Fact]
    public void TimestampsKeepTheirTopBits()
    {
        // 33-bit times past 2^32 (13.25 hours at 90 kHz) with bit 31 set as well.
        byte[] es = { 0, 0, 0, 1, 0x65, 0x88, 0x84, 0x21 };
        ulong pts = 0x180000000ul + 93000, dts = 0x180000000ul + 90000;
        PES_Packet pes = Read(Pat(), Pmt(), Pes(es, pts, 0, dts), Pes(es, pts + 3003, 1, dts + 3003)).GetCompletedPES();
        Assert.Equal(pts, pes.PTS);
        Assert.Equal(dts, pes.DTS);
    }

    [Fact]
    public void APesAfterAnIncompleteOneIsKept()
    {
        // The first PES says it is one byte longer than what arrived.
        byte[] es = { 0, 0, 0, 1, 0x65, 0x88, 0x84, 0x21 };
        byte[] cut = Pes(es, 90000, 0);
        cut[188 - es.Length - 14 + 5]++;
        TS_DePacket de = Read(Pat(), Pmt(), cut, Pes(es, 93003, 1), Pes(es, 96006, 2));
        Assert.Equal(93003ul, de.GetCompletedPES().PTS);
        Assert.Null(de.GetCompletedPES());
    }

    [Fact]
    public void AVideoPesLongerThan64KBIsReadBack()
    {
        // 170 bytes follow the PES header in the first packet and 184 in each other one.
        byte[] frame = new byte[170 + 184 * 380];
        for (int i = 0; i < frame.Length; i++) frame[i] = (byte)(i * 7);
        List<byte[]> packets = new List<byte[]> { Pat(), Pmt() };
        for (int done = 0, counter = 0; done < frame.Length; counter++)
        {
            byte[] packet = new byte[188];
            TsPacket.Set_Init(ref packet, done == 0, 0x44, false, true, counter);
            int addr = 4;
            if (done == 0) PES_Packet.SetPESHeader(ref packet, ref addr, 0xE0, frame.Length, 90000, 0);
            Buffer.BlockCopy(frame, done, packet, addr, 188 - addr);
            done += 188 - addr;
            packets.Add(packet);
        }
        packets.Add(Pes(new byte[] { 0, 0, 0, 1, 0x09, 0x10 }, 93003, 0));
        PES_Packet pes = Read(packets.ToArray()).GetCompletedPES();
        Assert.Equal(frame, pes.ESStream);
    }

    [Fact]
    public void PmtDescriptorsAreWrittenAndReadBack()
    {
        // A registration descriptor for the program and a language descriptor for its audio;
        // the section is followed by zeros, not stuffing.
        TS_PMT pmt = PmtTable(9 + 6 + 5 + 6 + 4);
        pmt.ProgramInfoLength = 6;
        pmt.ProgramInfoData = new byte[] { 0x05, 0x04, (byte)'H', (byte)'D', (byte)'M', (byte)'V' };
        TS_PMT.TS_PMT_StreamInfo aac = new TS_PMT.TS_PMT_StreamInfo();
        aac.StreamType = 0x0F;
        aac.Element_PID = 0x45;
        aac.ES_info_length = 6;
        aac.ESInfoData = new byte[] { 0x0A, 0x04, (byte)'f', (byte)'r', (byte)'a', 0 };
        pmt.m_hash_element.Add(aac.Element_PID, aac);
        byte[] packet = new byte[188];
        int addr = 4;
        pmt.WriteToStream(packet, ref addr);
        Assert.Equal(5 + 3 + pmt.SectionLength, addr);
        Assert.Equal(0u, CRC32.calc_crc32(packet, 5, addr));

        TS_PMT read = new TS_PMT();
        read.Set(packet, 5);
        Assert.Equal(pmt.ProgramInfoData, read.ProgramInfoData);
        Assert.Equal(1, read.m_hash_element.Count);
        Assert.Equal(aac.ESInfoData, ((TS_PMT.TS_PMT_StreamInfo)read.m_hash_element[0x45]).ESInfoData);
    }

    [Fact]
    public void RemovingAudioKeepsEveryPmtAndTheOtherPackets()
    {
        // An SDT packet on PID 0x11, which no table here names, and a PMT repeated as
        // broadcasters do.
        byte[] es = { 0, 0, 0, 1, 0x65, 0x88, 0x84, 0x21 };
        byte[] audio = new byte[188];
        TsPacket.Set_Init(ref audio, true, 0x45, false, true, 0);
        string src = Path.GetTempFileName(), des = Path.GetTempFileName();
        try
        {
            using (FileStream fs = File.Create(src))
                foreach (byte[] p in new[] { Pat(), Pmt(true), TableHeader(new byte[188], 4, 0x11), Pes(es, 90000, 0), audio, Pmt(true), Pes(es, 93003, 1) })
                    fs.Write(p, 0, p.Length);
            ConvertToTS convert = new ConvertToTS();
            convert.SaveTsFile(des);
            Assert.True(convert.OpenForRemoveAudio(src));
            for (int i = 0; i < 500 && convert.IsConverting(); i++) Thread.Sleep(10);
            convert.Close();

            byte[] ts = File.ReadAllBytes(des);
            List<int> pids = new List<int>();
            foreach (TsPacket p in TsPacket.CreateFromData(ts, 0, ts.Length))
            {
                pids.Add(p.m_PID);
                if (p.m_PID != 0x42) continue;
                // The PMT lists the video alone: a section of 18 bytes with its CRC.
                Assert.Equal(18, ((p.m_data[6] & 0x0f) << 8) | p.m_data[7]);
                Assert.Equal(0u, CRC32.calc_crc32(p.m_data, 5, 5 + 3 + 18));
            }
            Assert.Equal(new[] { 0, 0x42, 0x11, 0x44, 0x42, 0x44 }, pids);
        }
        finally
        {
            File.Delete(src);
            File.Delete(des);
        }
    }

    [Fact]
    public void ReadingPastWhatWasReceivedGivesOnlyWhatWasReceived()
    {
        MemoryStreamForReadWrite stream = new MemoryStreamForReadWrite();
        stream.Open();
        stream.WriteStream(new byte[] { 0x47, 1, 2, 3 });
        byte[] buffer = new byte[188];
        Assert.Equal(4, stream.ReadStream(buffer, 0, 188));
        Assert.Equal(0, stream.GetReadable());
        stream.Close();
    }

    [Fact]
    public void APacketSplitOverTwoDatagramsAfterJunkIsReceivedWhole()
    {
        // The receiving source is internal to the library, as StreamSource makes it.
        Type type = typeof(TS_DePacket).Assembly.GetType("IxvoTor.Source_MPEG2TS");
        object source = Activator.CreateInstance(type, true);
        int port = Loopback.FreePort();
        Assert.True((bool)type.GetMethod("Open").Invoke(source, new object[] { "", port, false, null }));
        List<byte[]> received = new List<byte[]>();
        type.GetMethod("SetCallback").Invoke(source, new object[] { new deletage_Stream_Callback((s, p, q) => received.Add(((TsPacket)p).m_data)) });
        try
        {
            // Three stray bytes before the PMT, whose last three bytes come in the next datagram.
            byte[] pat = Pat(), pmt = Pmt();
            byte[] first = new byte[188 + 3 + 185];
            pat.CopyTo(first, 0);
            Buffer.BlockCopy(pmt, 0, first, 191, 185);
            using (UdpClient udp = new UdpClient())
            {
                udp.Send(first, first.Length, "127.0.0.1", port);
                Thread.Sleep(100);
                udp.Send(new[] { pmt[185], pmt[186], pmt[187] }, 3, "127.0.0.1", port);
            }
            MethodInfo checkData = type.GetMethod("CheckData");
            for (int i = 0; i < 100 && received.Count < 2; i++)
                if (!(bool)checkData.Invoke(source, null)) Thread.Sleep(20);
            Assert.Equal(2, received.Count);
            Assert.Equal(pmt, received[1]);
        }
        finally
        {
            type.GetMethod("Close").Invoke(source, null);
        }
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
