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
            // A job that runs WIFIAN's Main leaves the log to it.
            if (args.Length == 1) OpenLog();
            string[] name = args[0].Split('.');
            Type.GetType(name[0]).GetMethod(name[1]).Invoke(null, null);
            Environment.Exit(0);
        }
        catch (TargetInvocationException e)
        {
            Console.Error.WriteLine(e.InnerException);
        }
        Environment.Exit(1);
        return 1;
    }

    public static void Run(string job, bool runsMain = false)
    {
        ProcessStartInfo psi = new ProcessStartInfo("mono", "\"" + typeof(Host).Assembly.Location + "\" " + job + (runsMain ? " main" : ""));
        psi.UseShellExecute = false;
        psi.RedirectStandardError = true;
        psi.EnvironmentVariables["MONO_IOMAP"] = "all";
        using (Process p = Process.Start(psi))
        {
            var err = p.StandardError.ReadToEndAsync();
            bool ended = p.WaitForExit(60000);
            if (!ended) p.Kill();
            Assert.True(ended && p.ExitCode == 0, job + " failed:\n" + err.Result);
        }
    }

    // The log Program.Main opens, for jobs that use Program's members without it.
    static void OpenLog()
    {
        Program.m_log.AddLogFile(Guid.Empty, Application.StartupPath + "\\log.txt");
        Program.m_log.Open();
    }
}
