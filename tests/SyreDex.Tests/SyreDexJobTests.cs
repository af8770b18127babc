/*
 * Runs syredex.exe on a 5 s clip, made once for the class, and parses the record file it writes:
 * an optional 8-byte play length, then video and audio records, then a single status byte. Convert
 * reads that layout and asserts that nothing follows the status. The tests check the codecs with
 * ffprobe, as well as frame counts and timestamps, a start offset, and the result for a missing
 * source.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Xunit;

public class SyreDexJobTests
{
    static string m_video = Host.MakeVideo(5);

    internal class Record { public int Type; public long Time; public byte[] Data; }

    /// <summary>Runs syredex.exe with FileConverter's arguments; gives the play length, the records and the status byte.</summary>
    internal static List<Record> Convert(string src, int startpos, out long length, out int status)
    {
        string output = Path.Combine(Host.TempDir(), "out.tmp");
        // The output settings are fixed. startpos is in milliseconds: 2000 puts the first video
        // frame at 2000*15 ticks, which is 2 s in a 15000 timescale.
        Host.Output(Path.Combine(Host.Folder, "syredex.exe"), String.Format(
            "width=400 height=240 bitrate=500000 fps=15 channel=2 samplerate=22050 bits=16 abitrate=48000 keycycle=15 startpos={0} \"src={1}\" \"out={2}\" usesmi=1",
            startpos, src, output));
        byte[] b = File.ReadAllBytes(output);
        List<Record> records = new List<Record>();
        length = -1;
        int p = 0;
        // A one-byte file holds only the status, and length stays -1. Anything longer starts with
        // the 8-byte length.
        if (b.Length > 1)
        {
            length = BitConverter.ToInt64(b, 0);
            p = 8;
        }
        // A record is a type byte (1 video, 2 audio), an 8-byte time and an 8-byte size, which
        // makes 17 header bytes, followed by the data. For example, 500 data bytes at p=8 move p
        // to 525. Any other type byte ends the loop and is read as the status.
        while (b[p] == 1 || b[p] == 2)
        {
            int size = (int)BitConverter.ToInt64(b, p + 9);
            records.Add(new Record { Type = b[p], Time = BitConverter.ToInt64(b, p + 1), Data = b.Skip(p + 17).Take(size).ToArray() });
            p += 17 + size;
        }
        status = b[p];
        Assert.Equal(b.Length, p + 1);
        return records;
    }

    static string Probe(IEnumerable<Record> records, string name)
    {
        string path = Path.Combine(Host.TempDir(), name);
        // The payloads are concatenated into one raw stream, so ffprobe can parse the records as a
        // file.
        File.WriteAllBytes(path, records.SelectMany(r => r.Data).ToArray());
        return Host.Output("ffprobe", "-v error -count_frames -show_entries stream=codec_name,width,height,nb_read_frames,channels,sample_rate -of compact \"" + path + "\"");
    }

    [Fact]
    public void AVideoBecomesH264AndAacRecordsEndingWithStatus0()
    {
        long length;
        int status;
        List<Record> records = Convert(m_video, 0, out length, out status);
        Record[] video = records.Where(r => r.Type == 1).ToArray();
        Record[] audio = records.Where(r => r.Type == 2).ToArray();

        Assert.Equal(0, status);
        Assert.InRange(length, 4900, 5100);
        // The 25 fps source becomes 15 fps: 5 s of frames, 1000 ticks apart in a 15000 timescale.
        Assert.InRange(video.Length, 75, 77);
        Assert.Equal(0, video[0].Time);
        // Frame 74 must sit at or just under 74000 ticks, with 20 ticks of slack for rounding.
        Assert.InRange(video[74].Time, 74 * 1000 - 20, 74 * 1000);
        Assert.Equal("stream|codec_name=h264|width=400|height=240|nb_read_frames=" + video.Length, Probe(video, "v.h264").Trim());

        // Each audio record is one ADTS frame: 0xFF, then a byte whose top four bits are set.
        Assert.All(audio, r => Assert.True(r.Data[0] == 0xFF && (r.Data[1] & 0xF0) == 0xF0, "ADTS sync"));
        Assert.Contains("codec_name=aac|sample_rate=22050|channels=2", Probe(audio, "a.aac"));
        // Audio times count samples at 22050 Hz, so the last frame of the 5 s clip lies between
        // the 4 s and 5 s sample marks.
        Assert.InRange(audio.Last().Time, 4 * 22050, 5 * 22050);
    }

    [Fact]
    public void StartposStartsTheRecordsThere()
    {
        long length;
        int status;
        List<Record> records = Convert(m_video, 2000, out length, out status);

        Assert.Equal(0, status);
        Assert.InRange(records.Count(r => r.Type == 1), 45, 47);
        Assert.Equal(2000 * 15, records.First(r => r.Type == 1).Time);
        // Audio starts near 2000 ms too: 2000*22050/1000 = 44100 samples, with up to 100 ms of
        // slack (46305).
        Assert.InRange(records.First(r => r.Type == 2).Time, 2000 * 22050 / 1000, 2100 * 22050 / 1000);
    }

    [Fact]
    public void AMissingSourceWritesStatus4Only()
    {
        long length;
        int status;
        List<Record> records = Convert(Path.Combine(Host.TempDir(), "none.avi"), 0, out length, out status);

        Assert.Empty(records);
        Assert.Equal(-1, length);
        Assert.Equal(4, status);
    }
}
