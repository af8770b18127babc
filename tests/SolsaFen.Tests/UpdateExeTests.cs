/*
 * Runs Update.exe under mono against a throwaway installation folder, then checks the result. The
 * updater must copy the files from its Update folder over the installed ones, including a
 * read-only file and a subfolder that didn't exist, and copy UpdateInfo.txt up to the top.
 * WIFIAN.exe is a shell script that appends its first argument to calls.txt, so the test can check
 * the switches the updater passed and their order.
 */
using System.Diagnostics;
using System.IO;
using Xunit;

public class UpdateExeTests
{
    // Update.exe beside the other programs in the build's output folder.
    static readonly string UpdateExe = Path.Combine(Loopback.ProgramFolder, "Update.exe");

    [Fact]
    public void UpdaterCopiesTheUpdateFolderOverTheProgram()
    {
        string app = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
        Directory.CreateDirectory(Path.Combine(app, "Update", "lib"));
        Directory.CreateDirectory(Path.Combine(app, "Update", "new"));
        Directory.CreateDirectory(Path.Combine(app, "lib"));
        File.WriteAllText(Path.Combine(app, "a.txt"), "old");
        File.WriteAllText(Path.Combine(app, "lib", "b.txt"), "old");
        // Making a.txt read-only means the updater has to overwrite a read-only file.
        File.SetAttributes(Path.Combine(app, "a.txt"), FileAttributes.ReadOnly);
        File.WriteAllText(Path.Combine(app, "Update", "a.txt"), "new a");
        File.WriteAllText(Path.Combine(app, "Update", "lib", "b.txt"), "new b");
        // A folder the installation doesn't have yet.
        File.WriteAllText(Path.Combine(app, "Update", "new", "c.txt"), "new c");
        // The program the updater closes and restarts: a script that notes each call's switch.
        string calls = Path.Combine(app, "calls.txt");
        // Each run of the script appends "$1" and a newline; chmod then makes the script
        // executable.
        File.WriteAllText(Path.Combine(app, "WIFIAN.exe"), "#!/bin/sh\necho \"$1\" >> '" + calls + "'\n");
        Process.Start("chmod", "+x \"" + Path.Combine(app, "WIFIAN.exe") + "\"").WaitForExit();
        string info = Path.Combine(app, "Update", "UpdateInfo.txt");
        File.WriteAllText(info, "[Info]\r\nupdatefilever=2\r\n");

        ProcessStartInfo psi = new ProcessStartInfo("mono", "\"" + UpdateExe + "\" \"" + app + "\" \"" + info + "\"");
        psi.UseShellExecute = false;
        psi.RedirectStandardError = true;
        // MONO_IOMAP=all lets mono resolve Windows-style paths, with backslashes and any letter
        // case.
        psi.EnvironmentVariables["MONO_IOMAP"] = "all";
        using (Process p = Process.Start(psi))
        {
            // Waits up to 60 s and shows stderr as the failure message; after that, stderr must be
            // empty.
            Assert.True(p.WaitForExit(60000), p.StandardError.ReadToEnd());
            Assert.Equal("", p.StandardError.ReadToEnd());
        }

        Assert.Equal("new a", File.ReadAllText(Path.Combine(app, "a.txt")));
        Assert.Equal("new b", File.ReadAllText(Path.Combine(app, "lib", "b.txt")));
        Assert.Equal("new c", File.ReadAllText(Path.Combine(app, "new", "c.txt")));
        Assert.Equal("[Info]\r\nupdatefilever=2\r\n", File.ReadAllText(Path.Combine(app, "UpdateInfo.txt")));
        // The second call can come after the updater has exited, so the loop polls up to 5 s for
        // /updatesuccess.
        for (int i = 0; i < 50 && !File.ReadAllText(calls).Contains("/updatesuccess"); i++)
            System.Threading.Thread.Sleep(100);
        // The exact text requires /kill first and then /updatesuccess, each only once.
        Assert.Equal("/kill\n/updatesuccess\n", File.ReadAllText(calls));
        Directory.Delete(app, true);
    }
}
