/*
 * Runs FileUpdateCheck against a local HttpListener that plays the OEM download server and records
 * every path requested. The listener returns 404 for unknown paths and 304 when If-Modified-Since
 * is not more than one second older than the served time; otherwise it returns the body "new "
 * plus the path. The local folder holds an old a.txt and a freshly written b.txt. The test checks
 * that only a.txt is replaced, that tool.exe is not created, and the exact order of requests. The
 * check runs on its own thread, so a hang fails the test after 15 seconds instead of blocking.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using LanveNia;
using Xunit;

public class MngOEMTests
{
    [Fact]
    public void FileUpdateCheckFetchesNewerFilesAndGivesUpOnMissingOnes()
    {
        int port = Loopback.FreePort();

        // The OEM's download server: a.txt changed today, b.txt long ago, tool.exe/.ex_ absent.
        Dictionary<string, DateTime> served = new Dictionary<string, DateTime>
        {
            { "/oem/a.txt", DateTime.UtcNow }, { "/oem/b.txt", new DateTime(2001, 1, 1, 0, 0, 0, DateTimeKind.Utc) }
        };
        List<string> asked = new List<string>();
        HttpListener http = new HttpListener();
        http.Prefixes.Add("http://127.0.0.1:" + port + "/");
        http.Start();
        Thread server = new Thread(() =>
        {
            try
            {
                while (true)
                {
                    HttpListenerContext ctx = http.GetContext();
                    string path = ctx.Request.Url.AbsolutePath;
                    lock (asked) asked.Add(path);
                    DateTime since;
                    // The one-second allowance covers HTTP dates, which carry whole seconds only.
                    if (!served.ContainsKey(path))
                        ctx.Response.StatusCode = 404;
                    else if (DateTime.TryParse(ctx.Request.Headers["If-Modified-Since"], out since)
                        && served[path] <= since.ToUniversalTime().AddSeconds(1))
                        ctx.Response.StatusCode = 304;
                    else
                    {
                        byte[] body = Encoding.ASCII.GetBytes("new " + path);
                        ctx.Response.OutputStream.Write(body, 0, body.Length);
                    }
                    ctx.Response.Close();
                }
            }
            catch (Exception) { }
        });
        server.IsBackground = true;
        server.Start();

        string dir = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
        Directory.CreateDirectory(dir);
        try
        {
            File.WriteAllText(Path.Combine(dir, "a.txt"), "old");
            // Backdating a.txt makes the server's current timestamp newer, so a.txt is downloaded
            // again; b.txt was just written and beats the 2001 date, so it gets 304.
            File.SetLastWriteTime(Path.Combine(dir, "a.txt"), new DateTime(2000, 1, 1));
            File.WriteAllText(Path.Combine(dir, "b.txt"), "kept");

            MngOEM oem = new MngOEM();
            oem.m_OemPath = dir;
            // The URL is given without a scheme.
            oem.m_OemProgramDownUrl = "127.0.0.1:" + port + "/oem";
            // c.txt exists neither locally nor on the server.
            oem.m_FileList.AddRange(new[] { "a.txt", "tool.exe", "b.txt", "c.txt" });

            bool result = false;
            Thread check = new Thread(() => result = oem.FileUpdateCheck());
            check.IsBackground = true;
            check.Start();
            Assert.True(check.Join(15000), "FileUpdateCheck hangs");
            // The result is true even though tool.exe and c.txt are answered with 404.
            Assert.True(result);
            Assert.Equal("new /oem/a.txt", File.ReadAllText(Path.Combine(dir, "a.txt")));
            Assert.Equal("kept", File.ReadAllText(Path.Combine(dir, "b.txt")));
            Assert.False(File.Exists(Path.Combine(dir, "tool.exe")));
            // Requests follow the list order; tool.ex_ is tried right after tool.exe fails, and
            // c.txt gets no such second try.
            Assert.Equal(new[] { "/oem/a.txt", "/oem/tool.exe", "/oem/tool.ex_", "/oem/b.txt", "/oem/c.txt" }, asked);
        }
        finally
        {
            // Stopping the listener makes GetContext throw, and the catch ends the server thread.
            http.Stop();
            Directory.Delete(dir, true);
        }
    }
}
