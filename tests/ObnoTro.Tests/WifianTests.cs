using System;
using System.IO;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using LanveNia;
using ObnoTro;
using Xunit;
using Status = LanveNia.ObnoTroan.WifianProcessStatus;

// WIFIAN as its Main runs it, over the stand-in host (the loopback interface plays the USB WiFi
// device, the interface with the default gateway shares the internet, the access point's address
// is a random loopback address); each job watches the window from another thread.
public class WifianTests
{
    [Fact]
    public void StartShowsTheProcessAndServesTheMediaThenKillRestoresTheNetwork()
    {
        Host.Run("WifianTests.StartJob", true);
    }

    [Fact]
    public void LanguageMenuRelabelsTheWindowAndExitClosesIt()
    {
        Host.Run("WifianTests.LanguageJob", true);
    }

    [Fact]
    public void StationModeMenuRestartsTheManagerAndOpensTheNetworkPage()
    {
        Host.Run("WifianTests.ModeJob", true);
    }

    [Fact]
    public void TakenWebServerPortShowsMessage110()
    {
        Host.Run("WifianTests.PortTakenJob", true);
    }

    [Fact]
    public void DisabledButtonIgnoresTheLeftClick()
    {
        iButton b = new iButton();
        bool down = false;
        b.OnMouseDown += delegate { down = true; };
        b.EnableControl = false;
        MethodInfo click = typeof(Control).GetMethod("OnMouseDown", BindingFlags.NonPublic | BindingFlags.Instance);
        click.Invoke(b, new object[] { new MouseEventArgs(MouseButtons.Left, 1, 0, 0, 0) });
        Assert.False(down);
        b.EnableControl = true;
        click.Invoke(b, new object[] { new MouseEventArgs(MouseButtons.Left, 1, 0, 0, 0) });
        Assert.True(down);
    }

    static int s_webport;
    static int s_rtspport;

    static void SetUp()
    {
        Random r = new Random();
        string net = string.Format("127.{0}.{1}.", r.Next(1, 255), r.Next(1, 255));
        ObnoTro.Properties.Settings set = ObnoTro.Properties.Settings.Default;
        foreach (NetworkInterface nic in NetworkInterface.GetAllNetworkInterfaces())
            if (nic.OperationalStatus == OperationalStatus.Up && nic.GetIPProperties().GatewayAddresses.Count > 0) set.ShareDevice = nic.Name;
        set.WorkMode = "AP";
        set.IP = net + "1";
        set.APDns0 = net + "3";
        set.UseDefaultDNS = false;
        set.ProfileName = "WIFIAN_Test";
        set.ProfilePwd = "testpass1";
        set.Language = "English";
        set.OemVerCheckUrl = "";
        set.WebServerAutoStart = true;
        set.WebServerUseRootPath = true;
        set.WebServerRootPath = Path.GetTempPath();
        set.WebSvrPort = s_webport = Loopback.FreePort();
        set.StreamSvrPort = s_rtspport = Loopback.FreePort();
    }

    // Runs WIFIAN's Main on this thread and check on another; check then asks WIFIAN to exit as
    // /kill does, unless it closed it itself.
    static void RunWifian(Action<FormSimpleConnection> check)
    {
        Exception failure = null;
        Thread th = new Thread(() =>
        {
            try
            {
                WaitFor(() => Application.OpenForms.Count > 0 && Program.m_wifi != null);
                check((FormSimpleConnection)Application.OpenForms[0]);
            }
            catch (Exception e)
            {
                failure = e;
            }
            File.Delete(Application.StartupPath + "/WIFIAN.run");
        });
        th.IsBackground = true;
        th.Start();
        typeof(Program).GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, new object[] { new string[0] });
        if (failure != null) throw new Exception("check failed", failure);
    }

    static void WaitFor(Func<bool> cond)
    {
        for (int i = 0; i < 200 && !cond(); i++) Thread.Sleep(50);
        Assert.True(cond());
    }

    static T Field<T>(object form, string name)
    {
        return (T)form.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(form);
    }

    static string Text(Form form, string control)
    {
        return (string)form.Invoke(new Func<string>(() => Field<Control>(form, control).Text));
    }

    public static void StartJob()
    {
        SetUp();
        // A new install has no SSID: the access point takes the default name.
        ObnoTro.Properties.Settings.Default.ProfileName = "";
        RunWifian(form =>
        {
            WaitFor(() => Program.m_wifi.ProcessStatus == Status.WifianCompleted);
            Assert.Equal("WIFIAN_", ObnoTro.Properties.Settings.Default.ProfileName);
            // The device's SD card (the stand-in's folder) can be read: the window shows that
            // sharing is ready, then hides.
            WaitFor(() => Text(form, "labelMsg") == Program.m_lang.GetString(56));
            WaitFor(() => !(bool)form.Invoke(new Func<bool>(() => form.Visible)));
            Assert.Equal(100, (int)form.Invoke(new Func<int>(() => Field<ObnoTro.ProgressBar>(form, "progressBar2").Value)));
            Assert.NotNull(Field<NotifyIcon>(form, "m_TrayIcon"));

            // The web server and the RTSP server answer on the configured ports.
            Assert.Equal(LanveNiaListen.LanveNiaListenStatus.Runing, Program.m_webserver.RunStatus);
            Assert.StartsWith("HTTP/1.", Ask(s_webport, "GET / HTTP/1.1\r\nHost: 127.0.0.1\r\n\r\n"));
            Assert.StartsWith("RTSP/1.0 200 OK", Ask(s_rtspport, "OPTIONS rtsp://127.0.0.1:" + s_rtspport + "/ RTSP/1.0\r\nCSeq: 1\r\n\r\n"));
        });
        Assert.Equal(Status.UpdateAccepted, Program.m_wifi.ProcessStatus);
        Assert.Equal(LanveNiaListen.LanveNiaListenStatus.STOP, Program.m_webserver.RunStatus);
    }

    static string Ask(int port, string request)
    {
        using (TcpClient client = new TcpClient("127.0.0.1", port))
        {
            client.ReceiveTimeout = 5000;
            byte[] data = Encoding.ASCII.GetBytes(request);
            client.GetStream().Write(data, 0, data.Length);
            byte[] buf = new byte[4096];
            int n = client.GetStream().Read(buf, 0, buf.Length);
            return Encoding.UTF8.GetString(buf, 0, n);
        }
    }

    public static void LanguageJob()
    {
        SetUp();
        string ini = Application.StartupPath + "/default.ini";
        string lang = Application.StartupPath + "/testlang.dat";
        File.WriteAllText(ini, "[option]\r\nstart=test\r\n[test]\r\nlangfile=\\testlang.dat\r\n");
        StringBuilder text = new StringBuilder();
        foreach (string name in new[] { "English", "Deutsch" })
        {
            text.Append("[" + name + "]\r\n");
            foreach (int id in new[] { 56, 72, 73, 74, 75, 77, 78, 79, 80, 82, 86, 87, 136, 144 })
                text.Append(id + "=" + name + " " + id + "\r\n");
            text.Append("102=" + name + " (102)\r\n");
        }
        File.WriteAllText(lang, text.ToString(), Encoding.Unicode);
        try
        {
            RunWifian(form =>
            {
                ToolStripMenuItem menu = Field<ToolStripMenuItem>(form, "djToolStripMenuItem");
                form.Invoke(new Action(() =>
                {
                    Assert.Equal("English 74", Field<ToolStripMenuItem>(form, "showhideToolStripMenuItem").Text);
                    Assert.Equal(new[] { "English", "Deutsch" }, new[] { menu.DropDownItems[0].Text, menu.DropDownItems[1].Text });
                    menu.DropDownItems[1].PerformClick();
                    Assert.Equal("Deutsch 74", Field<ToolStripMenuItem>(form, "showhideToolStripMenuItem").Text);
                    Assert.Equal("Deutsch 144", menu.Text);
                    Assert.True(((ToolStripMenuItem)menu.DropDownItems[1]).Checked);
                }));
                Assert.Equal("Deutsch", ObnoTro.Properties.Settings.Default.Language);

                WaitFor(() => Program.m_wifi.ProcessStatus == Status.WifianCompleted);
                form.Invoke(new Action(() => Field<ToolStripMenuItem>(form, "ExitToolStripMenuItem").PerformClick()));
                WaitFor(() => Text(form, "labelLastMsg") == "Deutsch 79");
            });
            Assert.Equal(Status.UpdateAccepted, Program.m_wifi.ProcessStatus);
        }
        finally
        {
            ObnoTro.Properties.Settings.Default.Language = "English";
            ObnoTro.Properties.Settings.Default.Save();
            File.Delete(ini);
            File.Delete(lang);
        }
    }

    public static void ModeJob()
    {
        SetUp();
        try
        {
            RunWifian(form =>
            {
                WaitFor(() => Program.m_wifi.ProcessStatus == Status.WifianCompleted);
                // The settings dialog is modal: the click returns once the dialog is closed.
                form.BeginInvoke(new Action(() => Field<ToolStripMenuItem>(form, "ToolStripMenuItemStationMode").PerformClick()));
                WaitFor(() => Field<FormSetting>(form, "m_settingdlg") != null);
                FormSetting dlg = Field<FormSetting>(form, "m_settingdlg");
                Assert.Equal(DisplayTab.BSS, dlg.m_StartTab);
                Assert.Equal("Station", ObnoTro.Properties.Settings.Default.WorkMode);
                Assert.Equal(ObnoTroan.WorkMode.Station, Program.m_wifi.CurWorkMode);
                Assert.NotEqual(Status.WifianCompleted, Program.m_wifi.ProcessStatus);
                form.Invoke(new Action(() => dlg.Close()));
                WaitFor(() => Field<FormSetting>(form, "m_settingdlg") == null);
            });
        }
        finally
        {
            ObnoTro.Properties.Settings.Default.WorkMode = "AP";
            ObnoTro.Properties.Settings.Default.Save();
        }
    }

    public static void PortTakenJob()
    {
        SetUp();
        TcpListener taken = new TcpListener(IPAddress.Any, s_webport);
        taken.Start();
        try
        {
            RunWifian(form =>
            {
                WaitFor(() => Program.m_wifi.ProcessStatus == Status.WifianCompleted);
                WaitFor(() => Text(form, "labelMsg") == string.Format(Program.m_lang.GetString(110), s_webport));
                Assert.Equal(LanveNiaListen.LanveNiaListenStatus.PortError, Program.m_webserver.RunStatus);
            });
        }
        finally
        {
            taken.Stop();
        }
    }
}
