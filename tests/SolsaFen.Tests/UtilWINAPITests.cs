/*
 * Checks that UtilWINAPI's INI calls behave as the program's callers rely on, using a temporary
 * file that is written, read, rewritten, read again and then deleted.
 */
using System.IO;
using System.Text;
using SolsaFen;
using Xunit;

public class UtilWINAPITests
{
    [Fact]
    public void IniCallsReadAndWriteAsTheCallersUseThem()
    {
        string path = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName() + ".ini");
        File.WriteAllText(path, "[Setup]\r\nRUN = yes \r\n[files]\r\n1=a.dll\r\n2=b.dll\r\n");
        StringBuilder sb = new StringBuilder(255);
        // The section and key match regardless of case ([Setup], RUN), and the spaces around the
        // value are dropped.
        UtilWINAPI.GetPrivateProfileString("setup", "run", "", sb, 255, path);
        Assert.Equal("yes", sb.ToString());
        UtilWINAPI.GetPrivateProfileString("setup", "missing", "dflt", sb, 255, path);
        Assert.Equal("dflt", sb.ToString());

        UtilWINAPI.WritePrivateProfileString("address", "1", "00-11-22-33-44-55", path);
        UtilWINAPI.WritePrivateProfileString("files", "2", "c.dll", path);
        UtilWINAPI.GetPrivateProfileString("address", "1", "", sb, sb.Capacity, path);
        Assert.Equal("00-11-22-33-44-55", sb.ToString());

        byte[] buf = new byte[1024];
        int n = UtilWINAPI.GetPrivateProfileSection("files", buf, buf.Length, path);
        // Replacing key 2 kept its place after key 1. The returned count stops right after the
        // last pair's zero byte.
        Assert.Equal("1=a.dll\02=c.dll\0", Encoding.ASCII.GetString(buf, 0, n));
        File.Delete(path);
    }
}
