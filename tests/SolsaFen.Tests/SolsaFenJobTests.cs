using System;
using System.IO;
using System.Text;
using System.Threading;
using SolsaFen;
using Xunit;

public class SolsaFenJobTests
{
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
        File.WriteAllText(path, "[English]\r\n1=Connect\r\n12=Two\\nlines\r\n[Korea]\r\n1=연결\r\n", Encoding.Unicode);
        ObderelMultiLanguage lang = new ObderelMultiLanguage();
        lang.SetLangFile(path);
        Assert.Equal(new[] { "English", "Korea" }, lang.LanuageList);

        lang.SetLangKind("English");
        Assert.Equal("Connect", lang.GetString(1));
        Assert.Equal("Two\nlines", lang.GetString(12));
        lang.SetLangKind("Korea");
        Assert.Equal("연결", lang.GetString(1));
        Assert.Equal("", lang.GetString(99));
    }

    [Fact]
    public void UpdateInfoSurvivesSaveAndLoad()
    {
        string path = Path.Combine(TempDir(), "UpdateInfo.txt");
        ObderelUpdate info = new ObderelUpdate();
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
        Assert.Equal("", read.GetDownloadUrl("Korea"));
        Assert.Equal(2, read.FileListTable.Count);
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
        for (int i = 0; i < 100 && !File.Exists(path); i++)
            Thread.Sleep(50);
        log.Close();
        Assert.Contains("first line", File.ReadAllText(path, Encoding.Unicode));
    }

    [Fact]
    public void OptionKeepsAValueAcrossTwoOpens()
    {
        string name = "test" + Guid.NewGuid().ToString("N");
        ObderelOption first = new ObderelOption();
        Assert.True(first.Open(name));
        first.SetKey("Port", "8080");

        ObderelOption second = new ObderelOption();
        second.Open(name);
        second.SetDefaultValue("Missing", "dflt");
        Assert.Equal("8080", second.GetKey("Port"));
        Assert.Equal("dflt", second.GetKey("Missing"));
    }

    [Fact]
    public void ServiceRegistrationWritesTheInstallUtilPathAndReturns()
    {
        TextWriter console = Console.Out;
        StringWriter output = new StringWriter();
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
