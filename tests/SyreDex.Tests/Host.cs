using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using Xunit;

// Runs one job of a test class in a child process of this assembly, so that the program folder
// (the entry assembly's folder and Application.StartupPath) is this output folder.
public static class Host
{
    public static string Folder = Path.GetDirectoryName(typeof(Host).Assembly.Location);

    /// <summary>This process's temporary folders, removed when it ends.</summary>
    static readonly string Temp = Path.Combine(Path.GetTempPath(), "syredex-tests-" + Process.GetCurrentProcess().Id);

    static Host()
    {
        AppDomain.CurrentDomain.DomainUnload += (s, e) => RemoveTemp();
    }

    static void RemoveTemp()
    {
        try { Directory.Delete(Temp, true); } catch (IOException) { }
    }

    [DllImport("libc")]
    static extern void _exit(int status);

    /// <summary>Ends when the job ends, whatever threads and finalizers the job's sources still have.</summary>
    [STAThread]
    static void Main(string[] args)
    {
        try
        {
            string[] name = args[0].Split('.');
            Type.GetType(name[0]).GetMethod(name[1]).Invoke(null, null);
            RemoveTemp();
            _exit(0);
        }
        catch (TargetInvocationException e)
        {
            Console.Error.WriteLine(e.InnerException);
            RemoveTemp();
            _exit(1);
        }
    }

    public static void Run(string job)
    {
        Process p = Start("mono", "\"" + typeof(Host).Assembly.Location + "\" " + job);
        var err = p.StandardError.ReadToEndAsync();
        bool ended = p.WaitForExit(60000);
        if (!ended) p.Kill();
        Assert.True(ended && p.ExitCode == 0, job + " failed:\n" + err.Result);
    }

    /// <summary>Starts a program with stdout and stderr redirected, as the jobs' tools are run.</summary>
    public static Process Start(string file, string args)
    {
        ProcessStartInfo psi = new ProcessStartInfo(file, args);
        psi.UseShellExecute = false;
        psi.RedirectStandardOutput = true;
        psi.RedirectStandardError = true;
        psi.EnvironmentVariables["MONO_IOMAP"] = "all";
        return Process.Start(psi);
    }

    /// <summary>Runs a tool to its end (10 s at most) and gives its standard output.</summary>
    public static string Output(string file, string args)
    {
        using (Process p = Start(file, args))
        {
            var err = p.StandardError.ReadToEndAsync();
            var output = p.StandardOutput.ReadToEndAsync();
            bool ended = p.WaitForExit(10000);
            if (!ended) p.Kill();
            Assert.True(ended && p.ExitCode == 0, file + " " + args + (ended ? " failed:\n" : " did not end:\n") + err.Result);
            return output.Result;
        }
    }

    public static string TempDir()
    {
        string dir = Path.Combine(Temp, Path.GetRandomFileName());
        Directory.CreateDirectory(dir);
        return dir;
    }

    /// <summary>An AVI (MPEG-4 video, MP3 stereo sound) of the given length: a video that is not phone-ready.</summary>
    public static string MakeVideo(int seconds)
    {
        string path = Path.Combine(TempDir(), "clip.avi");
        Output("ffmpeg", "-v error -f lavfi -i testsrc=size=320x240:rate=25 -f lavfi -i sine=frequency=440:sample_rate=44100 "
            + "-t " + seconds + " -c:v mpeg4 -c:a mp3 -ac 2 \"" + path + "\"");
        return path;
    }
}
