/*
 * Drives the settings dialog on its web-server page the way a user would, then checks that the
 * chosen ports reach the stored settings and that a server answers on the new web port. The fact
 * hands the work to Host.Run by the static method's name, and MediaServerPage does the steps.
 * Click raises the protected OnMouseDown through reflection, so the button gets the same left
 * press the mouse would give it. The finally block closes the form, calls both Program methods
 * with false and resets the settings, so later tests start from the defaults.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Windows.Forms;
using ObnoTro;
using Xunit;

public class FormSettingTests
{
    // A left click on one of the form's iButtons, as the mouse gives it.
    static void Click(Form form, string name)
    {
        // Find searches child controls recursively and [0] takes the first match, so a wrong name
        // throws instead of silently clicking nothing.
        Control button = form.Controls.Find(name, true)[0];
        // OnMouseDown is protected, so it is looked up by its exact MouseEventArgs signature; the
        // press lands at point (5,5) inside the button.
        typeof(Control).GetMethod("OnMouseDown", BindingFlags.Instance | BindingFlags.NonPublic, null, new Type[] { typeof(MouseEventArgs) }, null)
            .Invoke(button, new object[] { new MouseEventArgs(MouseButtons.Left, 1, 5, 5, 0) });
    }

    [Fact]
    public void OkOnTheMediaServerPageSavesThePortsAndRestartsTheWebServerOnThem()
    {
        Host.Run("FormSettingTests.MediaServerPage");
    }

    public static void MediaServerPage()
    {
        ObnoTro.Properties.Settings set = ObnoTro.Properties.Settings.Default;
        int webPort = Loopback.FreePort(), streamPort = Loopback.FreePort();

        FormSetting form = new FormSetting();
        // The start tab must be set before Show so that the dialog opens on the web-server page,
        // which the first assert checks.
        form.m_StartTab = DisplayTab.WebServer;
        form.Show();
        try
        {
            Assert.True(form.Controls.Find("panelWebServer", true)[0].Visible);
            ((CheckBox)form.Controls.Find("checkBoxWebServerAutoStart", true)[0]).Checked = true;
            ((NumericUpDown)form.Controls.Find("numericWebSvrPort", true)[0]).Value = webPort;
            ((NumericUpDown)form.Controls.Find("numericStreamSvrPort", true)[0]).Value = streamPort;
            Click(form, "iButtonOK");
            Assert.Equal(DialogResult.OK, form.DialogResult);

            // Reload rereads stored settings, so the asserts see what the dialog saved rather than
            // values left in memory.
            set.Reload();
            Assert.Equal(webPort, set.WebSvrPort);
            Assert.Equal(streamPort, set.StreamSvrPort);
            // A value the dialog left alone keeps its value through the save.
            Assert.Equal("AP", set.WorkMode);

            // The web server now answers on the new port (a path out of its folder: 401).
            string reply = "";
            // Up to 50 tries, 100 ms apart after a refused connect, because the server may not be
            // listening yet; the loop stops at the first non-empty reply.
            for (int i = 0; i < 50 && reply.Length == 0; i++)
            {
                try
                {
                    using (TcpClient c = new TcpClient("127.0.0.1", webPort))
                    {
                        // One Read of up to 64 bytes is enough, since only the start of the status
                        // line is checked.
                        byte[] req = Encoding.ASCII.GetBytes("GET /../x HTTP/1.1\r\nHost: 127.0.0.1\r\n\r\n");
                        c.GetStream().Write(req, 0, req.Length);
                        c.ReceiveTimeout = 5000;
                        byte[] buf = new byte[64];
                        reply = Encoding.ASCII.GetString(buf, 0, c.GetStream().Read(buf, 0, buf.Length));
                    }
                }
                catch (SocketException) { System.Threading.Thread.Sleep(100); }
            }
            Assert.StartsWith("HTTP/1.1 401", reply);
        }
        finally
        {
            form.Close();
            Program.ApplayWebServerProperty(false);
            Program.ApplayStreamServerProperty(false);
            // Reset puts every setting back to its default value.
            set.Reset();
        }
    }
}
