/*
 * Tests the HTTP/RTSP parser on a request read from a real socket through ObderelTcpNet and on
 * literal request and response strings. The tests check percent-decoding of the path and query,
 * header lookup by enum or by name in any case with "" for absent headers, status parsing of an
 * RTSP response, and Digest challenge parsing where a quoted value contains a comma.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using LanveNia;
using Xunit;

public class HttpParserTests
{
    [Fact]
    public void RequestReadFromTheSocketParsesIntoMethodPathHeadersAndQuery()
    {
        TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        try
        {
            using (TcpClient client = new TcpClient())
            {
                // The client connects before AcceptTcpClient, and the listener's queue holds the
                // connection so the request can be written before it is accepted.
                client.Connect(IPAddress.Loopback, ((IPEndPoint)listener.LocalEndpoint).Port);
                byte[] req = Encoding.UTF8.GetBytes(
                    "GET /filelist.html?path=%2Fvideos%2Fmy%20clip&sort=name HTTP/1.1\r\n" +
                    "Host: 127.0.0.1:8080\r\n" +
                    "If-Modified-Since: Sat, 01 Jan 2000 00:00:00 GMT\r\n" +
                    "User-Agent:\tphone\r\n\r\n");
                client.GetStream().Write(req, 0, req.Length);

                ObderelTcpNet net = new ObderelTcpNet();
                net.Accept(listener.AcceptTcpClient());
                ObderelHttpParser parser = ObderelHttpParser.Parser(net.Read(-1));

                Assert.NotNull(parser);
                Assert.Equal("GET", parser.Method);
                Assert.Equal(ObderelHttpParser.enumProtocal.HTTP, parser.m_protocal);
                Assert.Equal("/filelist.html", parser.MethodMid);
                // %2F and %20 in the query value decode to "/videos/my clip".
                Assert.Equal("/videos/my clip", parser.m_HttpQueryString["path"]);
                Assert.Equal("name", parser.m_HttpQueryString["sort"]);
                Assert.Equal("127.0.0.1:8080", parser.GetHeadProperty(HttpHeaderProperty.Host));
                // A lower-case name finds the If-Modified-Since header.
                Assert.Equal("Sat, 01 Jan 2000 00:00:00 GMT", parser.GetHeadProperty("if-modified-since"));
                Assert.Equal("phone", parser.GetHeadProperty("User-Agent"));
                // An absent header gives "" rather than null.
                Assert.Equal("", parser.GetHeadProperty("Referer"));
            }
        }
        finally
        {
            listener.Stop();
        }
    }

    [Fact]
    public void EncodedSeparatorsStayInsideTheQueryValueAndAreDecodedOnce()
    {
        ObderelHttpParser parser = ObderelHttpParser.Parser(
            "GET /my%20list.html?q=tom%26jerry%3Dcat&sum=1%2B1%2525 HTTP/1.1\r\nHost: 127.0.0.1\r\n\r\n");
        Assert.Equal("/my list.html", parser.MethodMid);
        Assert.Equal("tom&jerry=cat", parser.m_HttpQueryString["q"]);
        Assert.Equal("1+1%25", parser.m_HttpQueryString["sum"]);
        Assert.Equal(2, parser.m_HttpQueryString.Count);
    }

    [Fact]
    public void ResponseWithRepeatedChallengesAndABodyParsesItsHeaders()
    {
        ObderelHttpParser parser = ObderelHttpParser.Parser(
            "RTSP/1.0 401 Unauthorized\r\nCSeq: 2\r\n" +
            "WWW-Authenticate: Digest realm=\"cam\", nonce=\"abc\"\r\nWWW-Authenticate: Basic realm=\"cam\"\r\n" +
            "Content-Type: application/sdp\r\nContent-Length: 20\r\n\r\nv=0\r\ns=clip\r\nt=0 0\r\n");
        Assert.NotNull(parser);
        // The 401 status line of an RTSP response maps to unauthorized.
        Assert.Equal(HttpResponseStatus.unauthorized, parser.GetResponseStatus());
        Assert.Equal("2", parser.GetHeadProperty(HttpHeaderProperty.CSeq));
        // Of the two WWW-Authenticate headers, the first one is returned.
        Assert.Equal("Digest realm=\"cam\", nonce=\"abc\"", parser.GetHeadProperty("WWW-Authenticate"));
        // Body lines after the blank line are not read as headers.
        Assert.Equal("", parser.GetHeadProperty("v=0"));
    }

    [Fact]
    public void DigestChallengeKeepsACommaInsideAQuotedValue()
    {
        ObderelHttpParser.HEAD_WWW_Authenticate auth = new ObderelHttpParser.HEAD_WWW_Authenticate();
        // The comma inside the quoted qop value must not split the challenge, so realm and nonce
        // are still found.
        auth.Set("Digest realm=\"cam\", qop=\"auth,auth-int\", nonce=\"abc\"");
        Assert.Equal("Digest", auth.Title);
        Assert.Equal("cam", auth.realm);
        Assert.Equal("abc", auth.nonce);
    }
}
