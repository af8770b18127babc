using System;
using System.Windows.Forms;
using System.Net.Sockets;

using ObnoTro;

namespace ObnoTro
{
	/// <summary>
	/// Default is 0 and each later member is one more, so Intro is 7.
	/// </summary>
	public enum DisplayTab : int {
		Default = 0,
		Network,	
		BSS,
		ADV_0,
		Info,
		WebServer,
		CvtOption,
		Intro
	};

	class Cooperation
	{
		string m_langfilepath = "";
		string m_infologoimgpath="";
		string m_IntroBGImgpath="";
		string m_copyrightvisible="";
		string m_headImgPath = "";
		/// <summary>
		/// Built-in prefix, also restored by Load when the ini's ssidhead value is empty.
		/// </summary>
		string m_ssidhead ="WIFIAN_";


		public string LangFilePath
		{
			get
			{
				// Empty means Load found no langfile value or was never called, so lang.dat next
				// to the executable is used.
				if ( m_langfilepath=="")
					return Application.StartupPath + @"\lang.dat";
				else
					return m_langfilepath;
			}
		}

		public string InfoLogoImagePath
		{
			get
			{
				return m_infologoimgpath;
			}
		}

		public string HeadImgPath
		{
			get
			{
				return m_headImgPath;
			}
		}

		public string IntroBGImgPath
		{
			get
			{
				return m_IntroBGImgpath;
			}
		}

		public bool CopyRightVisible
		{
			get
			{
				// Any value but the exact string "0" counts as visible, including the empty value
				// left when the file or key is absent.
				return m_copyrightvisible!="0";
			}
		}

		public string SSIDHead
		{
			get
			{
				return m_ssidhead;
			}
		}

		public void Load()
		{
			// Any exception is swallowed, so the fields may be left partly loaded.
			try
			{
				string szPath = Application.StartupPath + "\\default.ini";

				if ( System.IO.File.Exists(szPath) )
				{
					System.Text.StringBuilder szBuff = new System.Text.StringBuilder(256);

					// A missing start key yields the section name "default".
					SolsaFen.UtilWINAPI.GetPrivateProfileString(
						"option", "start", "default", szBuff, szBuff.Capacity, szPath);

					string szSect = szBuff.ToString();
					// An empty start value skips every read, so all fields keep their defaults.
					if (szSect.Length> 0)
					{
						SolsaFen.UtilWINAPI.GetPrivateProfileString(szSect, "langfile", "", szBuff, szBuff.Capacity, szPath);
						m_langfilepath = szBuff.ToString();
						if ( m_langfilepath.Length > 0 )
						{
							// The ini value is appended to the startup path with no separator
							// added, so it must begin with a backslash, e.g. "\img\logo.png".
							m_langfilepath = Application.StartupPath + szBuff.ToString();
						}

						SolsaFen.UtilWINAPI.GetPrivateProfileString(szSect, "logoimgpath", "", szBuff, szBuff.Capacity, szPath);
						m_infologoimgpath = szBuff.ToString();
						if ( m_infologoimgpath.Length > 0 )
						{
							m_infologoimgpath = Application.StartupPath + szBuff.ToString();
						}

						SolsaFen.UtilWINAPI.GetPrivateProfileString(szSect, "introbgimgpath", "", szBuff, szBuff.Capacity, szPath);
						m_IntroBGImgpath = szBuff.ToString();
						if ( m_IntroBGImgpath.Length > 0 )
						{
							m_IntroBGImgpath = Application.StartupPath + szBuff.ToString();
						}

						SolsaFen.UtilWINAPI.GetPrivateProfileString(szSect, "headimgpath", "", szBuff, szBuff.Capacity, szPath);
						m_headImgPath = szBuff.ToString();
						if ( m_headImgPath.Length > 0 )
						{
							m_headImgPath = Application.StartupPath + szBuff.ToString();
						}

						SolsaFen.UtilWINAPI.GetPrivateProfileString(szSect, "ssidhead", "", szBuff, szBuff.Capacity, szPath);
						m_ssidhead = szBuff.ToString();
						if( m_ssidhead.Length == 0 )
						{
							m_ssidhead = "WIFIAN_";
						}

						SolsaFen.UtilWINAPI.GetPrivateProfileString(szSect, "copyrightvisible", "", szBuff, szBuff.Capacity, szPath);
						m_copyrightvisible = szBuff.ToString();


					}

				}
			}catch( Exception )
			{
			}

			return;
		}
	}
}
