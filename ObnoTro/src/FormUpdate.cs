/*
 * Downloads a list of files from a server into an Update folder under the startup path, showing a
 * total bar and a per-file bar, then reveals an exit button whose dialog result tells the caller
 * whether every file arrived. SetListForUpdate must be called before the form loads, because Load
 * starts the background worker at once and DoWork reads the list and base URL. The worker thread
 * never touches controls. It sends negative codes through ReportProgress, and ProgressChanged maps
 * each code to a bar or label update on the UI thread. The first failure stops the loop and clears
 * the success flag.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Text;
using System.Windows.Forms;

namespace ObnoTro
{
	public partial class FormUpdate : Form
	{
		/// <summary>
		/// Relative names; each is fetched as base URL + "WifianFiles/" + name + ".txt" and saved
		/// under Update without the ".txt".
		/// </summary>
		List<string> m_filelist = null;
		BackgroundWorker m_worker = null;
		string m_mainurl = "";
		/// <summary>
		/// Starts true and only DoWork sets it false; it is read after the worker finishes to pick
		/// the message and the dialog result.
		/// </summary>
		bool m_bsuccesss = true;

		public FormUpdate()
		{
			InitializeComponent();

		}

		private void FormUpdate_Load(object sender, EventArgs e)
		{
			// An empty path keeps the designer's title image.
			if ( Program.m_cooperation.HeadImgPath.Length>0 ) {
				this.pictureBox2.BackgroundImage = System.Drawing.Image.FromFile(Program.m_cooperation.HeadImgPath);
			}

			Program.MakeIrregularForm( this );

			m_worker = new BackgroundWorker();
			this.m_worker.DoWork += new DoWorkEventHandler(m_worker_DoWork);
			this.m_worker.ProgressChanged += new ProgressChangedEventHandler(m_worker_ProgressChanged);
			this.m_worker.RunWorkerCompleted += new RunWorkerCompletedEventHandler(m_worker_RunWorkerCompleted);
			// BackgroundWorker.ReportProgress throws unless this is true.
			this.m_worker.WorkerReportsProgress = true;

			this.m_worker.RunWorkerAsync();
		}

		private void m_worker_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
		{
			this.iButtonExit.Title =  Program.m_lang.GetString(78);
			iButtonExit.Visible = true;
			// Picks one of two language string ids, depending on whether every download succeeded.
			this.labelMsg.Text = Program.m_lang.GetString(m_bsuccesss?159:160);
			this.labelMsg.Visible = true;
			this.labelFileName.Text = "";
		}

		private void m_worker_ProgressChanged(object sender, ProgressChangedEventArgs e)
		{
			try
			{
				// ProgressPercentage carries a message code, not a percentage: -1 total max (file
				// count), -2 per-file max (content length), -3 bytes read so far, -5 files done,
				// -6 current file name.
				if (e.ProgressPercentage == -1)
				{
					this.progressBarTotal.Maximum = (int)e.UserState;
					this.progressBarTotal.Value = 0;
				}
				else if (e.ProgressPercentage == -2) {
					this.progressBarOneFile.Maximum = (int)e.UserState;
					this.progressBarOneFile.Value = 0;
				}
				else if( e.ProgressPercentage == -3)
				{
					this.progressBarOneFile.Value = (int)e.UserState;
				}
				else if (e.ProgressPercentage == -5)
				{
					this.progressBarTotal.Value = (int)e.UserState;
				}
				else if (e.ProgressPercentage == -6)
				{
					this.labelFileName.Text = (string)e.UserState;
				}
			}
			catch (Exception ee)
			{
				Program.WriteLog(ee);
			}
		}

		private void m_worker_DoWork(object sender, DoWorkEventArgs e)
		{
			try
			{
				m_worker.ReportProgress(-1, m_filelist.Count);

				// Deleting the whole folder first means no file from an earlier run remains.
				string localpath = Application.StartupPath + "\\Update";
				if (System.IO.Directory.Exists(localpath))
				{
					System.IO.Directory.Delete(localpath, true);
				}

				for (int i = 0; i < m_filelist.Count; i++)
				{
					string url = m_mainurl + @"WifianFiles/" +m_filelist[i]+".txt";
					string savepath = Application.StartupPath + "\\Update\\" + m_filelist[i];
					// A name such as "..\x.exe" resolves outside Update and aborts the whole run
					// through the catch below.
					if (!IsInsideFolder(savepath, localpath))
					{
						throw new System.IO.IOException("Update file path is outside the update folder: " + m_filelist[i]);
					}
					this.m_worker.ReportProgress(-6, m_filelist[i]);

					// Names may contain subfolders, so the file's own directory is created first.
					System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(savepath));

					Program.WriteLog("[Update] " + url);
					System.Net.HttpWebRequest req = (System.Net.HttpWebRequest)System.Net.WebRequest.Create(url);
					req.KeepAlive = true;
					req.Accept = "text/*, */*";
					req.AllowWriteStreamBuffering = false;
					System.Net.HttpWebResponse resp = (System.Net.HttpWebResponse)req.GetResponse();

					this.m_worker.ReportProgress( -2, (int)resp.ContentLength );

					System.IO.Stream respStream;
					respStream =resp.GetResponseStream();
				
					System.IO.FileStream sw = new System.IO.FileStream(savepath,System.IO.FileMode.Create,System.IO.FileAccess.Write);
				
					int nRead=0;
					// 4096*256 = 1,048,576 bytes per read; each chunk reports the running total,
					// not the chunk size.
					byte[] bytes = new byte[4096*256];
					while( true )
					{
						int n = respStream.Read(bytes, 0, bytes.Length);
						if( n > 0)
						{
							sw.Write(bytes,0,n);
							nRead+=n;

							this.m_worker.ReportProgress(-3, nRead);
						}
						else {
							break;
						}
					}
					sw.Close();
					// Copies the server's Last-Modified time onto the saved file.
					System.IO.File.SetLastWriteTime(savepath, resp.LastModified);
					
					respStream.Close();
					resp.Close();

					bytes = null;
					// i+1, so after the last file the total bar reaches its maximum, the file
					// count.
					this.m_worker.ReportProgress(-5, i+1);

				}

			}
			catch (Exception ee)
			{
				Program.WriteLog(ee);
				// Later files are skipped; files already saved stay in Update.
				m_bsuccesss = false;
			}

		}

		private static bool IsInsideFolder(string path, string folder)
		{
			string fullPath = System.IO.Path.GetFullPath(path);
			// The appended separator keeps a sibling such as "Update2" from matching "Update" as a
			// prefix.
			string fullFolder = System.IO.Path.GetFullPath(folder).TrimEnd('\\', '/') + System.IO.Path.DirectorySeparatorChar;
			return fullPath.StartsWith(fullFolder, StringComparison.OrdinalIgnoreCase);
		}

		public  void SetListForUpdate( List<string> list , string mainurl)
		{
			m_mainurl = mainurl;
			m_filelist = list;
		}

		private void iButtonExit_OnMouseDown(object sender, MouseEventArgs e)
		{
			// OK only when every download finished.
			DialogResult = m_bsuccesss? DialogResult.OK : DialogResult.Cancel;
		}

	}
}
