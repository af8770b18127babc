/*
 * Builds a temporary root folder holding Movies/clip.mp4 (3000 zero bytes) and photo.jpg (5
 * bytes), plus a separate folder outside it, and starts the mini web server on the root. Every
 * test then sends raw HTTP GET requests over TCP and checks the status line, headers and body.
 * xUnit makes a new instance for each test, so the constructor and Dispose run around every test
 * and each test gets fresh folders and a fresh server. The tests cover root and folder listings,
 * file download with the MIME type taken from the table, the ftplink answer chosen by User-Agent,
 * and refusal of paths outside the roots.
 */
using System;
using System.IO;
using System.Net.Sockets;
using System.Text;
using IxvoTor;
using Xunit;

public class WebServerTests : IDisposable
{
    // The default of WIFIAN's WebMimetype setting.
    const string WebMimetype = ".html=text/html\r\n.htm=text/html\r\n.txt=text/plain\r\n.css=text/css\r\n.gif=image/gif\r\n.bmp=image/bmp\r\n.png=image/png\r\n.jpg=image/jpeg\r\n.jpeg=image/jpeg\r\n.ico=image/x-icon\r\n.pdf=application/pdf\r\n.ts=video/MP2T\r\n.m3u8=application/x-mpegURL\r\n.htmp=application/x-mpegURL\r\n.mp4=video/mp4\r\n.avi=video/x-msvideo\r\n.wmv=video/x-ms-wmv\r\n.mpg=video/mpeg\r\n.mpeg=video/mpeg\r\n.asf=video/x-ms-asf\r\n.mkv=video/x-matroska\r\n.mp3=audio/mpeg\r\n.wav=audio/x-wav\r\n.js=application/x-javascript";

    /// <summary>
    /// Both folders get random names under the temp folder so runs don't collide, and only m_root
    /// is given to the server, which leaves m_outside outside every root.
    /// </summary>
    readonly string m_root = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
    readonly string m_outside = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
    readonly ObderelMiniWebServer m_server = new ObderelMiniWebServer();
    readonly int m_port = Loopback.FreePort();

    public WebServerTests()
    {
        Directory.CreateDirectory(Path.Combine(m_root, "Movies"));
        File.WriteAllBytes(Path.Combine(m_root, "Movies", "clip.mp4"), new byte[3000]);
        File.WriteAllBytes(Path.Combine(m_root, "photo.jpg"), new byte[] { 1, 2, 3, 4, 5 });
        Directory.CreateDirectory(m_outside);
        File.WriteAllText(Path.Combine(m_outside, "secret.jpg"), "x");

        // m_ProgramPath is static, so this assignment is shared by every server instance in the
        // process.
        ObderelMiniWebServer.m_ProgramPath = Loopback.ProgramFolder;
        m_server.DisplayLanguage("english");
        m_server.Port = m_port;
        m_server.MemeType = WebMimetype;
        m_server.AddDomain("mydisk.hotspot.example");
        // The only root is m_root, and RefusesPathsOutsideTheRootsAndTheHomeFolder depends on
        // m_outside not being under it.
        m_server.SetRootPath(new string[] { m_root });
        // Port, MIME table, domain and roots are all set before Start is called.
        m_server.Start();
    }

    public void Dispose()
    {
        // The server is closed before the folders are deleted, so nothing is still serving files
        // from them.
        m_server.Close();
        Directory.Delete(m_root, true);
        Directory.Delete(m_outside, true);
    }

    // Answers the head and the body; a body that starts with the UTF-16 mark is decoded.
    string Get(string path, string agent, out byte[] body)
    {
        // Each request uses its own connection, and the response head and the rest of the stream
        // are read separately from it.
        using (TcpClient c = Loopback.Connect(m_port))
        {
            NetworkStream s = c.GetStream();
            // The User-Agent line is the only part the callers vary, and the ftplink test depends
            // on it.
            byte[] req = Encoding.UTF8.GetBytes("GET " + path + " HTTP/1.1\r\nHost: 127.0.0.1:" + m_port +
                "\r\nUser-Agent: " + agent + "\r\n\r\n");
            s.Write(req, 0, req.Length);
            string head = Loopback.ReadHead(s);
            body = Loopback.ReadAll(s);
            return head;
        }
    }

    static string Text(byte[] body)
    {
        // Listing pages are expected to begin with FF FE, the UTF-16 little-endian byte order
        // mark, and decoding skips those 2 bytes.
        Assert.True(body.Length >= 2 && body[0] == 0xFF && body[1] == 0xFE);
        return Encoding.Unicode.GetString(body, 2, body.Length - 2);
    }

    const string Android = "Mozilla/5.0 (Linux; U; Android 4.0.4)";

    [Fact]
    public void ListsRootsAndFoldersAndDownloadsAFileWithItsMimeType()
    {
        byte[] body;
        string head = Get("/", Android, out body);
        Assert.StartsWith("HTTP/1.1 200 OK", head);
        // The root page links each root to filelist.html, writes spaces in the path as %20 and
        // shows the root's last folder name; for example, a root "/tmp/a b" is linked as
        // "/tmp/a%20b" and shown as "a b".
        Assert.Contains("/filelist.html?path=" + m_root.Replace(" ", "%20") + "\">" + Path.GetFileName(m_root) + "</a>", Text(body));

        Get("/filelist.html?path=" + m_root, Android, out body);
        string list = Text(body);
        Assert.Contains(">Movies</a>", list);
        Assert.Contains(">photo.jpg</a>", list);
        // photo.jpg's 5 bytes are shown as "5byte" in the size column.
        Assert.Contains("<td class=\"size_txt\">5byte</td>", list);

        // When the path names a file, filelist.html returns the file itself as raw bytes, not a
        // UTF-16 page, with the type taken from the .jpg=image/jpeg entry.
        head = Get("/filelist.html?path=" + Path.Combine(m_root, "photo.jpg"), Android, out body);
        Assert.Contains("Content-Type: image/jpeg\r\n", head);
        Assert.Equal(new byte[] { 1, 2, 3, 4, 5 }, body);
    }

    [Fact]
    public void FtpLinkAnswersTheRtspLinkOrTheM3u8LinkForAnIphone()
    {
        string clip = Path.Combine(m_root, "Movies", "clip.mp4");
        byte[] body;
        Get("/ftplink.html?path=" + clip, Android, out body);
        Assert.Contains("url=\"rtsp://127.0.0.1:543/rtsp.html?path=" + clip + "\"", Text(body));

        // An iPhone agent is given the http m3u8.slist link on the same port instead.
        Get("/ftplink.html?path=" + clip, "Mozilla/5.0 (iPhone; CPU iPhone OS 5_0 like Mac OS X)", out body);
        Assert.Contains("url=\"http://127.0.0.1:543/m3u8.slist?path=" + clip + "\"", Text(body));
    }

    [Fact]
    public void RefusesPathsOutsideTheRootsAndTheHomeFolder()
    {
        byte[] body;
        // A file, a folder and a ../ climb in the URL itself must all get 401 when they lead
        // outside the root.
        Assert.StartsWith("HTTP/1.1 401 Unauthorized", Get("/filelist.html?path=" + Path.Combine(m_outside, "secret.jpg"), Android, out body));
        Assert.StartsWith("HTTP/1.1 401 Unauthorized", Get("/filelist.html?path=" + m_outside, Android, out body));
        Assert.StartsWith("HTTP/1.1 401 Unauthorized", Get("/../../../../../../etc/hostname", Android, out body));
        // A file outside the roots is not published: it is refused like a file that is not there.
        Assert.Equal("", Get("/publishing.html?path=" + Path.Combine(m_outside, "secret.jpg"), Android, out body));
        // A root's sibling whose name begins with the root's name is outside it too.
        Directory.CreateDirectory(m_root + "x");
        // If containment were checked as a plain string prefix, root "/tmp/abc" would accept
        // "/tmp/abcx/a.jpg"; the test expects a refusal.
        File.WriteAllText(Path.Combine(m_root + "x", "a.jpg"), "x");
        Assert.StartsWith("HTTP/1.1 401 Unauthorized", Get("/filelist.html?path=" + Path.Combine(m_root + "x", "a.jpg"), Android, out body));
        // The sibling folder is removed here because Dispose only deletes m_root and m_outside.
        Directory.Delete(m_root + "x", true);

        // /images/folder.gif is served even though it is not under the root, and its type comes
        // from the .gif entry.
        string head = Get("/images/folder.gif", Android, out body);
        Assert.Contains("Content-Type: image/gif\r\n", head);
    }
}
