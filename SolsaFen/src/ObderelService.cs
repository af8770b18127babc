/*
 * Registers or unregisters the running executable as a Windows service by running installutil.exe
 * from the current runtime's folder, and starts the service after registering it. It attaches to
 * the parent process's console so its messages appear where it was launched, and detaches when
 * done.
 */
using System;
using System.Runtime.InteropServices;
using System.Diagnostics;
using System.ServiceProcess;

namespace SolsaFen
{
    public class ObderelService
    {
        [DllImport("kernel32.dll")]
        static extern bool AttachConsole(int dwProcessId);
        [DllImport("kernel32.dll")]
        static extern bool FreeConsole();

        public static void SelfRegisterOnService(bool breg, string servicename)
        {
            AttachConsole(-1);

            try
            {
                Process thisprocess = Process.GetCurrentProcess();
                string installUtilPath = System.Runtime.InteropServices.RuntimeEnvironment.GetRuntimeDirectory() + "installutil.exe";

                Console.WriteLine(installUtilPath);
                Console.WriteLine(thisprocess.MainModule.FileName);
                ProcessStartInfo installProcessInfo = new ProcessStartInfo();
                installProcessInfo.FileName = installUtilPath;
                // Example: with breg false the arguments are /u followed by the quoted executable
                // path; with breg true they are only the quoted path.
                installProcessInfo.Arguments = String.Format("{0}\"{1}\"", (breg ? "" : "/u "),
                                                               thisprocess.MainModule.FileName);
                installProcessInfo.RedirectStandardError = true;
                installProcessInfo.RedirectStandardOutput = true;
                installProcessInfo.RedirectStandardInput = true;
                installProcessInfo.UseShellExecute = false;
                installProcessInfo.CreateNoWindow = true;

                Process newprocess = new Process();
                newprocess.StartInfo = installProcessInfo;
                newprocess.Start();

                // Reading the output before WaitForExit keeps a full output pipe from blocking the
                // child process.
                string installOutput = newprocess.StandardOutput.ReadToEnd();

                newprocess.WaitForExit();
                newprocess.Close();

                Console.WriteLine(installOutput);

                if (breg)
                {
                    ServiceController sc = new ServiceController(servicename);
                    sc.Start();
                    sc.Close();
                }

            }
            catch (Exception ex)
            {
                // Errors from the install run or the service start are only printed; FreeConsole
                // still runs afterwards.
                Console.WriteLine(ex.Message);
            }

            FreeConsole();
        }
    }
}
