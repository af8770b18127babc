/*
 * Exercises the SolsaFen helpers one by one: the language file reader, the update info store, the
 * LogMsg file logger, ThreadMonitor, ObderelOption and service registration. File-based tests work
 * in a fresh folder from TempDir, so runs never share files. Most LogMsg tests follow the same
 * order of AddLogFile, Open, write and Close, and then read the file back in UTF-16. Because write
 * returns before the text is on disk, the tests either poll for the file or rely on Close to write
 * out what was queued. Several tests repeat a step many times to hit timing races between threads.
 */
using System;
using System.Collections;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading;
using SolsaFen;
using Xunit;

public class SolsaFenJobTests
{
    /// <summary>
    /// Each call makes a new folder with a random name under the temp path; the folders are never
    /// deleted.
    /// </summary>
    static string TempDir()
    {
        string dir = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
        Directory.CreateDirectory(dir);
        return dir;
    }

    [Fact]
    public void LangFileGivesTheTextOfEachLanguageAndNothingForAMissingId()
    {
        string path = Path.Combine(TempDir(), "lang.dat");
        // The file is UTF-16 with one bracketed section per language; "\\n" in the source is a
        // backslash and an n in the file, which GetString must turn into a newline.
        File.WriteAllText(path, "[English]\r\n1=Connect\r\n12=Two\\nlines\r\n[Korea]\r\n1=연결\r\n", Encoding.Unicode);
        ObderelMultiLanguage lang = new ObderelMultiLanguage();
        lang.SetLangFile(path);
        Assert.Equal(new[] { "English", "Korea" }, lang.LanuageList);

        lang.SetLangKind("English");
        Assert.Equal("Connect", lang.GetString(1));
        Assert.Equal("Two\nlines", lang.GetString(12));
        // Checking the file keeps the chosen language.
        lang.CheckLangFile();
        Assert.Equal("Connect", lang.GetString(1));
        lang.SetLangKind("Korea");
        Assert.Equal("연결", lang.GetString(1));
        // An id missing from the chosen language gives an empty string rather than null or an
        // exception.
        Assert.Equal("", lang.GetString(99));
    }

    [Fact]
    public void UpdateInfoSurvivesSaveAndLoad()
    {
        string path = Path.Combine(TempDir(), "UpdateInfo.txt");
        ObderelUpdate info = new ObderelUpdate();
        // Loading a path that doesn't exist yet starts empty, and Save later writes back to that
        // same path.
        info.Load(path);
        info.VER = "2026.1214.1200.0000";
        info.SetDownurl("default", "http://127.0.0.1:1/");
        info.SetFile("WIFIAN.exe", "2026.1214.1200.0001");
        info.SetFile("lib\\a.dll", "2026.1214.1200.0002");
        info.Save();

        ObderelUpdate read = new ObderelUpdate();
        read.Load(path);
        Assert.Equal("2026.1214.1200.0000", read.VER);
        Assert.Equal("http://127.0.0.1:1/", read.GetDownloadUrl("default"));
        // A download key that was never set reads as an empty string.
        Assert.Equal("", read.GetDownloadUrl("Korea"));
        Assert.Equal(2, read.FileListTable.Count);
        // FileListTable is keyed by the relative path exactly as given, backslash included.
        Assert.Equal("2026.1214.1200.0002", read.FileListTable["lib\\a.dll"]);
    }

    [Fact]
    public void LogMsgWritesTheLineToItsFile()
    {
        string path = Path.Combine(TempDir(), "log", "wifian.log");
        LogMsg log = new LogMsg(true, false);
        log.AddLogFile(Guid.Empty, path);
        log.Open();
        log.write("first line");
        // Polls up to 100 times at 50 ms, about 5 s, because the line is written after write has
        // already returned.
        for (int i = 0; i < 100 && !File.Exists(path); i++)
            Thread.Sleep(50);
        log.Close();
        Assert.Contains("first line", File.ReadAllText(path, Encoding.Unicode));
    }

    [Fact]
    public void LogMsgWritesALineQueuedJustBeforeClose()
    {
        string dir = TempDir();
        // Twenty rounds, because a line lost when Close races the writer would show up only in
        // some runs.
        for (int i = 0; i < 20; i++)
        {
            string path = Path.Combine(dir, i + ".log");
            LogMsg log = new LogMsg(true, false);
            log.AddLogFile(Guid.Empty, path);
            log.Open();
            log.write("last line");
            log.Close();
            Assert.True(File.Exists(path) && File.ReadAllText(path, Encoding.Unicode).Contains("last line"));
        }
    }

    [Fact]
    public void LogMsgWritesToABareFileName()
    {
        string name = "wifian" + Guid.NewGuid().ToString("N") + ".log";
        LogMsg log = new LogMsg(true, false);
        // A name with no folder is written in the current directory, which is why the test deletes
        // the file itself.
        log.AddLogFile(Guid.Empty, name);
        log.Open();
        log.write("bare name");
        log.Close();
        string text = File.ReadAllText(name, Encoding.Unicode);
        File.Delete(name);
        Assert.Contains("bare name", text);
    }

    [Fact]
    public void LogMsgKeepsAFileStillWrittenAfterHalfAnHour()
    {
        string path = Path.Combine(TempDir(), "a.log");
        Guid id = Guid.NewGuid();
        LogMsg log = new LogMsg(true, false);
        log.AddLogFile(id, path);
        // The file was added 31 minutes ago.
        object info = ((Hashtable)typeof(LogMsg).GetField("m_hashForFile", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(log))[id];
        info.GetType().GetField("LastWriteTime").SetValue(info, DateTime.Now.AddMinutes(-31));
        log.Open();
        log.write(id, "first");
        // Over 5 s without messages runs the idle cleanup.
        Thread.Sleep(7000);
        log.write(id, "second");
        log.Close();
        Assert.Contains("second", File.ReadAllText(path, Encoding.Unicode));
    }

    [Fact]
    public void LogMsgKeepsWritingWhenFilesAreAddedDuringTheIdleCleanup()
    {
        string dir = TempDir();
        LogMsg log = new LogMsg(true, false);
        log.AddLogFile(Guid.Empty, Path.Combine(dir, "main.log"));
        // Files added and marked for removal, many for the cleanup to go through.
        Action addAndRemove = () => { Guid id = Guid.NewGuid(); log.AddLogFile(id, Path.Combine(dir, "other.log")); log.Remove(id); };
        // 50000 ids added and then removed give the cleanup a long list to walk.
        for (int i = 0; i < 50000; i++)
            addAndRemove();
        log.Open();
        // The cleanup runs 5 s after the last message, while files are still being added.
        for (Stopwatch watch = Stopwatch.StartNew(); watch.ElapsedMilliseconds < 6000; Thread.Sleep(1))
            addAndRemove();
        log.write(Guid.Empty, "after");
        log.Close();
        Assert.Contains("after", File.ReadAllText(Path.Combine(dir, "main.log"), Encoding.Unicode));
    }

    [Fact]
    public void LogMsgReadsTheFileWhileWritingWithoutMovingTheWrites()
    {
        string path = Path.Combine(TempDir(), "a.log");
        Guid id = Guid.NewGuid();
        LogMsg log = new LogMsg(true, false);
        log.AddLogFile(id, path);
        log.Open();
        // Calling ToByteArray after every write checks that reading the file doesn't disturb the
        // position where the next line is written.
        for (int i = 0; i < 8000; i++)
        {
            log.write(id, "line " + i);
            log.ToByteArray(id);
        }
        log.Close();
        // Lines are split on CRLF with empty entries dropped; each must end in "]", two spaces and
        // its text, and they must appear in order.
        string[] lines = File.ReadAllText(path, Encoding.Unicode).Split(new[] { "\r\n" }, StringSplitOptions.RemoveEmptyEntries);
        Assert.Equal(8000, lines.Length);
        for (int i = 0; i < 8000; i++)
            Assert.EndsWith("]  line " + i, lines[i]);
    }

    [Fact]
    public void AProgramThatLogsThroughWriteLogExits()
    {
        string dir = TempDir();
        File.Copy(typeof(LogMsg).Assembly.Location, Path.Combine(dir, "SolsaFen.dll"));
        // Builds a small program against a copy of SolsaFen.dll, compiles it with mcs and runs it
        // with mono; if it hasn't ended within 20 s, it is killed and the test fails.
        File.WriteAllText(Path.Combine(dir, "p.cs"), "class P { static void Main() { SolsaFen.LogMsg.LogInit(\"" +
                          Path.Combine(dir, "p.log") + "\"); SolsaFen.LogMsg.WriteLog(\"line\"); } }");
        ProcessStartInfo mcs = new ProcessStartInfo("mcs", "-r:SolsaFen.dll -out:p.exe p.cs");
        mcs.WorkingDirectory = dir;
        mcs.UseShellExecute = false;
        Process.Start(mcs).WaitForExit();
        using (Process p = Process.Start("mono", "\"" + Path.Combine(dir, "p.exe") + "\""))
        {
            bool ended = p.WaitForExit(20000);
            if (!ended) p.Kill();
            Assert.True(ended);
        }
    }

    [Fact]
    public void ThreadMonitorDeleteReturnsWhenTheWorkerEndsAtOnce()
    {
        for (int i = 0; i < 200; i++)
        {
            // The worker calls ThreadExit the moment IsContinue clears, while Delete is still running.
            ThreadMonitor monitor = new ThreadMonitor();
            // The worker spins until IsContinue clears and then calls ThreadExit at once, racing
            // Delete; Delete runs on a background thread, so a hang fails the 5 s Join instead of
            // blocking the run.
            monitor.Create(new Thread(() => { monitor.Sleep(0); while (monitor.IsContinue) ; monitor.ThreadExit(); }));
            Thread.Sleep(1);
            Exception error = null;
            Thread delete = new Thread(() => { try { monitor.Delete(); } catch (Exception e) { error = e; } });
            delete.IsBackground = true;
            delete.Start();
            Assert.True(delete.Join(5000));
            Assert.Null(error);
        }
    }

    [Fact]
    public void ThreadMonitorDeleteWithoutWaitClosesTheSocketTheWorkerWaitsOn()
    {
        // Port 0 lets the system choose a free port; nothing is ever sent, so Receive stays
        // blocked.
        UdpClient udp = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
        ThreadMonitor monitor = new ThreadMonitor();
        Thread worker = new Thread(() => { try { IPEndPoint from = null; udp.Receive(ref from); } catch (Exception) { } monitor.ThreadExit(); });
        monitor.Create(worker);
        Thread.Sleep(200);
        // The worker is expected to leave Receive, swallow the exception and reach ThreadExit
        // within 5 s.
        monitor.Delete(false, udp, null);
        bool ended = worker.Join(5000);
        udp.Close();
        Assert.True(ended);
    }

    [Fact]
    public void OptionKeepsAValueAcrossTwoOpens()
    {
        // A unique name keeps this run from reading values stored by another run.
        string name = "test" + Guid.NewGuid().ToString("N");
        ObderelOption first = new ObderelOption();
        Assert.True(first.Open(name));
        first.SetKey("Port", "8080");

        ObderelOption second = new ObderelOption();
        second.Open(name);
        // The default applies only to a key that isn't stored, so "Missing" gives "dflt", while
        // "Port" keeps the value the first instance stored.
        second.SetDefaultValue("Missing", "dflt");
        Assert.Equal("8080", second.GetKey("Port"));
        Assert.Equal("dflt", second.GetKey("Missing"));
    }

    [Fact]
    public void ServiceRegistrationWritesTheInstallUtilPathAndReturns()
    {
        TextWriter console = Console.Out;
        StringWriter output = new StringWriter();
        // Console output is captured and restored in finally even if the call throws; only the
        // first line written is compared.
        Console.SetOut(output);
        try
        {
            ObderelService.SelfRegisterOnService(false, "WifianTest");
        }
        finally
        {
            Console.SetOut(console);
        }
        Assert.Equal(System.Runtime.InteropServices.RuntimeEnvironment.GetRuntimeDirectory() + "installutil.exe",
                     new StringReader(output.ToString()).ReadLine());
    }
}
