/*
 * Replaces an installed application's files with the ones staged in its "Update" subfolder, then
 * relaunches the application with the result. Main reads the application folder and an update-info
 * file from the last two command-line arguments. It asks WIFIAN.exe to close with /kill, waits up
 * to 30 seconds, and then force-kills any remaining WIFIAN and SyreDex processes.
 * CreateUpdateFileList walks the staged tree, and each file is copied over its counterpart. Any
 * exception relaunches with /updatefail instead of /updatesuccess.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Diagnostics;
using System.Threading;

namespace Update
{
    static class Program
    {
        /// <summary>
        /// アプリケーションのメイン エントリ ポイントです。
        /// </summary>
        [STAThread]
        static void Main()
        {
	        string apppath = "";
	        
            try{
            	string[] cmds = Environment.GetCommandLineArgs();
	            apppath = cmds[cmds.Length-2];
            	string updateinfopath = cmds[cmds.Length-1];
            	string updatepath = apppath + @"\Update";
            	
			    Process p = Process.Start(Path.Combine(apppath, "WIFIAN.exe"), "/kill");
			    p.WaitForExit(30000);
			    Process[] procs = Process.GetProcessesByName("WIFIAN");
			    foreach (Process runproc in procs){
			    	try{
			    		runproc.Kill();
			    	}catch(Exception err1){
			    	}
			    }
			    procs = null;
			    procs = Process.GetProcessesByName("SyreDex");
			    foreach (Process runproc in procs){
			    	try{
			    		runproc.Kill();
			    	}catch(Exception err1){
			    	}
			    }
			    procs = null;
			    
            	// Kill returns before the process has exited, so files may still be locked for a
            	// short time.
            	Thread.Sleep(2000);
			    List<string> updatefilelist;
			    updatefilelist = CreateUpdateFileList(updatepath);
			    foreach (string f in updatefilelist){
			    	// Maps a staged path to its install path, for example C:\App\Update\bin\x.dll
			    	// to C:\App\bin\x.dll.
			    	string destfile = f.Replace(updatepath,apppath);
			    	if (File.Exists(destfile)){
			    		FileAttributes attr = File.GetAttributes(destfile);
			    		// The read-only flag is cleared first because File.Delete throws on
			    		// read-only files.
			    		if ((attr & FileAttributes.ReadOnly) != 0){
			    			File.SetAttributes(destfile, FileAttributes.Normal);
			    		}
			    		File.Delete(destfile);
			    	}
			    	// Creates subfolders that exist only in the staged tree.
			    	Directory.CreateDirectory(Path.GetDirectoryName(destfile));
			    	File.Copy(f, destfile, true);
			    }
			    File.Copy(updateinfopath, apppath + @"\UpdateInfo.txt", true);
			
			    Process.Start(Path.Combine(apppath, "WIFIAN.exe"), "/updatesuccess");
            }catch(Exception err){
	            Process.Start(Path.Combine(apppath, "WIFIAN.exe"), "/updatefail");
            }
        }
        
        /// <summary>
        /// ディレクトリから再起的にUpdateファイルリストを作成する
        /// </summary>
        /// <param name="updatepath">Updateフォルダへのパス</param>
        /// <returns>リストを返す</returns>
        private static List<string> CreateUpdateFileList(string updatepath)
        {
            List<string> fileList = new List<string>();
            try
            {
                // Any error ends the walk of this folder and keeps what was collected, so a
                // missing Update folder yields an empty list and no files are copied.
                fileList.AddRange(Directory.GetFiles(updatepath));
                string[] dirs = Directory.GetDirectories(updatepath);
                foreach (string d in dirs)
                {
                    fileList.AddRange(CreateUpdateFileList(d));
                }
            }
            catch (Exception err)
            {
                err = null;
            }
            return fileList;
        }
    }
}
