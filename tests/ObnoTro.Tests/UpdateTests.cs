using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using ObnoTro;
using Xunit;

// A loopback HTTP server that serves a folder, as the update site does.
class UpdateSite : IDisposable
{
    HttpListener m_listener = new HttpListener();
    public string Root = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
    public string Url;

    public UpdateSite()
    {
        Directory.CreateDirectory(Path.Combine(Root, "WifianFiles"));
        int port = Loopback.FreePort();
        Url = "http://127.0.0.1:" + port + "/";
        m_listener.Prefixes.Add(Url);
        m_listener.Start();
        new Thread(Serve) { IsBackground = true }.Start();
    }

    public void Publish(string name, string text)
    {
        string path = Path.Combine(Root, "WifianFiles", name);
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        File.WriteAllText(path, text);
    }

    void Serve()
    {
        try
        {
            while (true)
            {
                HttpListenerContext ctx = m_listener.GetContext();
                string path = Path.Combine(Root, Uri.UnescapeDataString(ctx.Request.Url.AbsolutePath).TrimStart('/'));
                if (File.Exists(path))
                {
                    byte[] data = File.ReadAllBytes(path);
                    ctx.Response.ContentLength64 = data.Length;
                    ctx.Response.OutputStream.Write(data, 0, data.Length);
                }
                else ctx.Response.StatusCode = 404;
                ctx.Response.Close();
            }
        }
        catch (Exception) { }
    }

    public void Dispose()
    {
        m_listener.Close();
        Directory.Delete(Root, true);
    }
}

public class UpdateTests
{
    [Fact]
    public void CheckListsTheFilesNewerThanTheLocalUpdateInfo()
    {
        Host.Run("UpdateTests.CheckJob");
    }

    [Fact]
    public void FormUpdateDownloadsTheListedFilesIntoTheUpdateFolder()
    {
        Host.Run("UpdateTests.DownloadJob");
    }

    public static void CheckJob()
    {
        File.WriteAllText(Application.StartupPath + "/UpdateInfo.txt",
            "[Info]\r\nupdatefilever=1\r\n[RenraroFiles]\r\na.dat=2020.0101.0000.0000\r\nb.dat=2020.0101.0000.0000\r\nc.dat=2021.0101.0000.0000\r\n");
        using (UpdateSite site = new UpdateSite())
        {
            site.Publish("UpdateInfo.txt",
                "[Info]\r\nupdatefilever=2\r\n[RenraroFiles]\r\na.dat=2021.0101.0000.0000\r\nb.dat=2020.0101.0000.0000\r\nc.dat=2020.0101.0000.0000\r\nsub\\d.dat=2020.0101.0000.0000\r\n");
            ObnoTro.Properties.Settings.Default.OemVerCheckUrl = site.Url;

            Program.CheckUpdateInfoTxt(false);
            Assert.True(Program.IsUpdateItem);
            List<string> list = (List<string>)typeof(Program).GetField("m_updatelist", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
            list.Sort();
            Assert.Equal(new[] { "a.dat", "sub\\d.dat" }, list);

            // The same versions as the local ones: nothing to update.
            site.Publish("UpdateInfo.txt", "[Info]\r\nupdatefilever=2\r\n[RenraroFiles]\r\na.dat=2020.0101.0000.0000\r\n");
            Program.CheckUpdateInfoTxt(false);
            Assert.False(Program.IsUpdateItem);
        }

        // The site is gone: the check reports no update.
        Program.CheckUpdateInfoTxt(false);
        Assert.False(Program.IsUpdateItem);
        File.Delete(Application.StartupPath + "/UpdateInfo.txt");
    }

    static bool WaitForDownload(FormUpdate form)
    {
        Control exit = (Control)typeof(FormUpdate).GetField("iButtonExit", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(form);
        for (int i = 0; i < 200 && !exit.Visible; i++)
        {
            Application.DoEvents();
            Thread.Sleep(50);
        }
        Assert.True(exit.Visible);
        return (bool)typeof(FormUpdate).GetField("m_bsuccesss", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(form);
    }

    public static void DownloadJob()
    {
        string update = Application.StartupPath + "/Update";
        using (UpdateSite site = new UpdateSite())
        {
            site.Publish("a.dat.txt", "new a");
            site.Publish("sub/d.dat.txt", "new d");

            FormUpdate form = new FormUpdate();
            form.SetListForUpdate(new List<string> { "a.dat", "sub\\d.dat" }, site.Url);
            form.Show();
            Assert.True(WaitForDownload(form));
            Assert.Equal("new a", File.ReadAllText(update + "/a.dat"));
            Assert.Equal("new d", File.ReadAllText(update + "/sub/d.dat"));
            form.Close();

            // A file the site doesn't have fails the download.
            form = new FormUpdate();
            form.SetListForUpdate(new List<string> { "missing.dat" }, site.Url);
            form.Show();
            Assert.False(WaitForDownload(form));
            form.Close();
        }
        Directory.Delete(update, true);
    }
}
