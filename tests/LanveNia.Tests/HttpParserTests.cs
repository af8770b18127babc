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
                Assert.Equal("/videos/my clip", parser.m_HttpQueryString["path"]);
                Assert.Equal("name", parser.m_HttpQueryString["sort"]);
                Assert.Equal("127.0.0.1:8080", parser.GetHeadProperty(HttpHeaderProperty.Host));
                Assert.Equal("Sat, 01 Jan 2000 00:00:00 GMT", parser.GetHeadProperty("if-modified-since"));
                Assert.Equal("phone", parser.GetHeadProperty("User-Agent"));
                Assert.Equal("", parser.GetHeadProperty("Referer"));
            }
        }
        finally
        {
            listener.Stop();
        }
    }
}
