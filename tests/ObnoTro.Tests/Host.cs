using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Windows.Forms;
using ObnoTro;
using Xunit;

// Runs one job of a test class in a child process of this assembly: Application.StartupPath, the
// program folder WIFIAN's classes use, is then this output folder, and each job has its own
// Program state.
public static class Host
{
    [STAThread]
    static int Main(string[] args)
    {
        try
        {
            Program.m_log.AddLogFile(Guid.Empty, Application.StartupPath + "\\log.txt");
            Program.m_log.Open();
            string[] name = args[0].Split('.');
            Type.GetType(name[0]).GetMethod(name[1]).Invoke(null, null);
            return 0;
        }
        catch (TargetInvocationException e)
        {
            Console.Error.WriteLine(e.InnerException);
            return 1;
        }
        finally
        {
            Program.m_log.Close();
        }
    }

    public static void Run(string job)
    {
        ProcessStartInfo psi = new ProcessStartInfo("mono", "\"" + typeof(Host).Assembly.Location + "\" " + job);
        psi.UseShellExecute = false;
        psi.RedirectStandardError = true;
        psi.EnvironmentVariables["MONO_IOMAP"] = "all";
        using (Process p = Process.Start(psi))
        {
            var err = p.StandardError.ReadToEndAsync();
            bool ended = p.WaitForExit(20000);
            if (!ended) p.Kill();
            Assert.True(ended && p.ExitCode == 0, job + " failed:\n" + err.Result);
        }
    }
}
