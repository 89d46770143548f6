/*
 * Runs a borderless launcher window that fetches a download descriptor (URL, size, MD5) from a
 * config endpoint, then starts the installed game, extracts an archive already downloaded, or
 * starts a background download and extraction. The install location, a parameter taken from the
 * parent process and the last reporting date are kept in a JSON config beside the executable and
 * held in pxrConfig; readBasePath or writeBasePath must fill pxrConfig before getFileParms,
 * readStepConfig or writeStepLastTime read it. A hosted WebBrowser page gets this form as its
 * scripting object, so it can call AppLogin, which starts the game executable with uid and token
 * once it is installed. Progress steps 50, 55, 60 and 65 are reported only while the step read by
 * readStepConfig is empty.
 */
using System;
using System.CodeDom.Compiler;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Management;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;
using ICSharpCode.SharpZipLib.Zip;
using IWshRuntimeLibrary;
using Microsoft.Win32;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

using winform1;

using File = System.IO.File;

namespace WindowsFormsApp3
{
	/// <summary>
	/// WebBrowser.ObjectForScripting requires a COM-visible object, so page script can reach public
	/// methods such as AppLogin through window.external.
	/// </summary>
	[ComVisible(true)]
	public class GameLauncherForm : Form
	{
		/// <summary>
		/// Set in the constructor; getInstance returns null until a form has been constructed.
		/// </summary>
		private static GameLauncherForm m_instance;

		private Point m_mousePos;

		private bool m_isMouseDown;

		/// <summary>
		/// Progress maximum, first in bytes from pack_size and later in KB from
		/// UpdateProgressMaxValue.
		/// </summary>
		private long m_maxValue;

		private string m_url = "";

		/// <summary>
		/// Archive size in bytes from the descriptor's pack_size; stays 0 when the descriptor could
		/// not be parsed.
		/// </summary>
		private long m_totalSize = 0L;

		/// <summary>
		/// Expected MD5 of the downloaded archive; when empty, TryOpenUnityDemoExe skips its
		/// stale-archive check.
		/// </summary>
		private string m_md5 = "";

		private string m_loadUrl = "https://client.launcher.example/client/";

		/// <summary>
		/// Value taken from the part of the parent process name after its first underscore, or the
		/// stored fileParms.
		/// </summary>
		private string m_file_parm = "";

		/// <summary>
		/// Command line of the parent's image, filled by getFileParms and consumed once by the
		/// constructor.
		/// </summary>
		private string m_parentArgs = "";

		/// <summary>
		/// Decimal window handle that sendQuit parses with int.Parse; sendQuit sends nothing while
		/// it is empty.
		/// </summary>
		private string m_targetHwnd = "";

		private string m_saveFile;

		private string m_unzipFile;

		private string m_exePath;

		/// <summary>
		/// True from StartDownload until UnZipFile finishes; TryOpenUnityDemoExe refuses to launch
		/// while it is set.
		/// </summary>
		private bool m_downloading = false;

		/// <summary>
		/// True only while UnZipFile extracts; the close button and WndProc use it to keep the
		/// window open.
		/// </summary>
		private bool m_jieya = false;

		public string basePath = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);

		private string m_LoginUid = "";

		private string m_LoginToken = "";

		/// <summary>
		/// Step value read by readStepConfig; any non-empty value stops ReportStep from sending.
		/// </summary>
		private string m_step;

		private string m_stepLastTime;

		/// <summary>
		/// In-memory copy of pxrConfig.json with userInfo.basePath, userInfo.stepLastTime and
		/// userInfo.fileParms; each write serialises the whole object back to disk.
		/// </summary>
		private JObject pxrConfig;

		private const string resUrl = "https://api.launcher.example/v1/downloader/config";

		/// <summary>
		/// The step number is appended directly, so step 50 ends the URL with "step=50".
		/// </summary>
		private const string stepUrl = "https://api-test.launcher.example/v1/nginx/reportStep?osCode=3&platform=qqgame&step=";

		public const int FCMsg_SHOWWND = 1;

		public const int FCMsg_SYNCTOKEN = 2;

		public const int WM_COPYDATA = 74;

		private Point mouseLocation;

		private bool isDragging;

		private WebBrowser webBrowser1;

		private ProgressBar downTrackBar;

		private Label downTipsLabel;

		private Button button1;

		private Button button2;

		private IContainer components = null;

		public static GameLauncherForm getInstance()
		{
			return m_instance;
		}

		[DllImport("user32.dll", CharSet = CharSet.Ansi, ExactSpelling = false, CallingConvention = CallingConvention.StdCall)]
		public static extern int SendMessage(int Hwnd, int wMsg, int wParam, ref COPYDATASTRUCT lParam);

		/// <summary>
		/// Expects data.down_url, data.pack_size and data.md5; a missing key throws, and the
		/// constructor swallows that, leaving the empty defaults.
		/// </summary>
		public void parseFromStr(string content)
		{
			JObject jObject = (JObject)JsonConvert.DeserializeObject(content);
			m_url = jObject["data"]["down_url"].ToString();
			m_totalSize = (long)jObject["data"]["pack_size"];
			m_md5 = jObject["data"]["md5"].ToString();
			m_maxValue = m_totalSize;
		}

		/// <summary>
		/// Order matters here: readBasePath or writeBasePath must set pxrConfig before getFileParms
		/// and readStepConfig, and the paths must be built before InitializeComponent and
		/// TryOpenUnityDemoExe use them.
		/// </summary>
		public GameLauncherForm(string[] args)
		{
			WriteLog.WritetoLog("进入程序");
			string text = HttpUtils.Http(resUrl, "GET", "application/json;charset=utf-8", null, null);
			if (text == null || text.Length == 0)
			{
				MessageBox.Show("无法获取到游戏资源下载地址，请检查网络后再试！");
			}
			// A null or empty response still reaches parseFromStr; the resulting exception is
			// ignored, so m_url, m_md5 and m_totalSize keep their defaults.
			try
			{
				parseFromStr(text);
			}
			catch (Exception)
			{
			}
			m_instance = this;
			bool firstRun = true;
			string savedBasePath = readBasePath();
			if (!string.IsNullOrEmpty(savedBasePath) && Directory.Exists(savedBasePath))
			{
				basePath = savedBasePath;
				// pxrConfig was filled by readBasePath just above, so the stored date is available
				// here only on this branch; on a first run m_stepLastTime stays null.
				m_stepLastTime = pxrConfig["userInfo"]["stepLastTime"].ToString();
				firstRun = false;
			}
			else
			{
				basePath = Application.StartupPath;
				if (!Directory.Exists(basePath))
				{
					Directory.CreateDirectory(basePath);
				}
				// m_file_parm is still empty at this point, so fileParms is written empty;
				// getFileParms then fills it from the parent process name.
				writeBasePath(basePath, m_file_parm);
			}
			m_file_parm = getFileParms();
			if (m_parentArgs != "")
			{
				// Splits on runs of whitespace, so "a.exe  -x 1" yields "a.exe", "-x" and "1", all
				// appended after the original args.
				string[] array = Regex.Split(m_parentArgs, "\\s{1,}");
				args = args.Concat(array).ToArray();
				m_parentArgs = "";
			}
			WriteLog.WritetoLog("获取工作目录:" + basePath);
			if (firstRun)
			{
				string desktopPath = Environment.GetFolderPath(Environment.SpecialFolder.Desktop);
				if (!File.Exists(desktopPath + "/破雪刃.lnk"))
				{
					createshortcut(desktopPath + "/破雪刃.lnk");
				}
			}
			m_step = readStepConfig();
			ReportStep(50);
			m_maxValue = m_totalSize;
			m_unzipFile = basePath + "/pxr";
			m_saveFile = basePath + "/pxr.zip";
			m_exePath = basePath + "/pxr/whale.exe";
			WriteLog.WritetoLog("初始化组件");
			InitializeComponent();
			WriteLog.WritetoLog("初始化UI");
			InitUi();
			initWebView();
			// Called with an empty argument, this cannot launch the game; it returns true when the
			// executable exists or a matching archive was extracted, and false otherwise, which
			// starts the download.
			if (!TryOpenUnityDemoExe(""))
			{
				StartDownload();
			}
		}

		private async void initWebView()
		{
			webBrowser1.AllowWebBrowserDrop = false;
			webBrowser1.IsWebBrowserContextMenuEnabled = false;
			webBrowser1.WebBrowserShortcutsEnabled = false;
			webBrowser1.Navigate(m_loadUrl);
			webBrowser1.ObjectForScripting = this;
            webBrowser1.DocumentCompleted += webBrowser1_DocumentCompleted;
            webBrowser1.Navigated += webBrowser1_Navigated;
            webBrowser1.Navigating += webBrowser1_Navigating;
            webBrowser1.NewWindow += new CancelEventHandler(this.GameLauncherForm_NewWindow);
            // Progress units are KB, matching the division in OnEventDownloadIng; for
            // 2,147,483,648 bytes the maximum is 2,097,152.
            downTrackBar.Maximum = (int)(m_totalSize / 1024); // 确保设置进度条的最大值
		}

        private void webBrowser1_DocumentCompleted(object sender, WebBrowserDocumentCompletedEventArgs e)
        {
            Console.WriteLine("网页加载完成: " + e.Url);
        }

        private void webBrowser1_Navigating(object sender, WebBrowserNavigatingEventArgs e)
        {
            Console.WriteLine("网页即将刷新: " + e.Url);
        }

        private void webBrowser1_Navigated(object sender, WebBrowserNavigatedEventArgs e)
        {
            Console.WriteLine("URL发生变化: " + e.Url);
        }

        /// <summary>
        /// Returns the stored fileParms unless it is empty and the parent process name has an
        /// underscore; as a side effect it sets m_parentArgs from the parent's command line.
        /// </summary>
        private string getFileParms()
		{
			string fileParms = pxrConfig["userInfo"]["fileParms"].ToString();
			int id = Process.GetCurrentProcess().Id;
			// WMI query for this process's parent; the first row is read without checking that
			// MoveNext found one.
			string queryString = string.Format("SELECT ParentProcessId FROM Win32_Process WHERE ProcessId = {0}", id);
			ManagementObjectSearcher managementObjectSearcher = new ManagementObjectSearcher("root\\CIMV2", queryString);
			ManagementObjectCollection.ManagementObjectEnumerator enumerator = managementObjectSearcher.Get().GetEnumerator();
			enumerator.MoveNext();
			ManagementBaseObject managementBaseObject = enumerator.Current;
			uint parentId = (uint)managementBaseObject["ParentProcessId"];
			Process parentProcess;
			try
			{
				parentProcess = Process.GetProcessById((int)parentId);
			}
			catch (ArgumentException)
			{
				return fileParms;
			}
			int underscoreIndex = parentProcess.ProcessName.IndexOf("_");
			if (underscoreIndex >= 0 && fileParms == "")
			{
				// Takes everything after the first underscore: a parent named "setup_abc_1" gives
				// "abc_1", which is saved back to pxrConfig.json.
				fileParms = parentProcess.ProcessName.Substring(underscoreIndex + 1, parentProcess.ProcessName.Length - underscoreIndex - 1);
				string configPath = Application.StartupPath + "\\pxrConfig.json";
				pxrConfig["userInfo"]["fileParms"] = fileParms;
				string contents = JsonConvert.SerializeObject(pxrConfig, Formatting.Indented);
				File.WriteAllText(configPath, contents);
			}
			// Backslashes and single quotes are escaped because the name is placed inside a quoted
			// WQL string literal.
			string escapedName = parentProcess.ProcessName.Replace("\\", "\\\\").Replace("'", "\\'");
			ManagementObjectSearcher managementObjectSearcher2 = new ManagementObjectSearcher("SELECT CommandLine FROM Win32_Process WHERE Name = '" + escapedName + ".exe'");
			// Only the first process returned with that image name is used, and its command line
			// is kept in m_parentArgs.
			foreach (ManagementObject managementObject in managementObjectSearcher2.Get())
			{
				m_parentArgs = managementObject["CommandLine"].ToString();
				break;
			}
			return fileParms;
		}

		/// <summary>
		/// Called from page script with JSON holding uid and token; TryOpenUnityDemoExe receives
		/// the uid, so an empty uid is treated as not logged in.
		/// </summary>
		public void AppLogin(string ret)
		{
			UserData userData = JsonConvert.DeserializeObject<UserData>(ret);
			m_LoginUid = userData.uid;
			m_LoginToken = userData.token;
			Console.WriteLine("m_LoginUid:" + m_LoginUid);
			Console.WriteLine("uid:" + m_LoginUid);
			getInstance().TryOpenUnityDemoExe(m_LoginUid);
		}

		private void InitUi()
		{
			FormBorderStyle = FormBorderStyle.None;
		}

		/// <summary>
		/// Loads pxrConfig as a side effect; returns "" when the file is missing or any read or
		/// parse step throws, after showing the exception.
		/// </summary>
		public string readBasePath()
		{
			try
			{
				string configPath = Application.StartupPath + "\\pxrConfig.json";
				if (!File.Exists(configPath))
				{
					return "";
				}
				StreamReader streamReader = new StreamReader(configPath);
				string json = streamReader.ReadToEnd();
				streamReader.Close();
				pxrConfig = (JObject)JsonConvert.DeserializeObject(json);
				return pxrConfig["userInfo"]["basePath"].ToString();
			}
			catch (Exception ex)
			{
				MessageBox.Show(ex.Message + "\r\n" + ex.StackTrace);
				return "";
			}
		}

		/// <summary>
		/// Returns "1" when stepConfig.json is absent and stepLastTime equals today, which
		/// suppresses reporting; otherwise it stores today's date and returns "", so reporting
		/// happens once per day until stepConfig.json appears, whose step value then wins.
		/// </summary>
		public string readStepConfig()
		{
			try
			{
				string stepConfigPath = basePath + "/pxr/whale/stepConfig.json";
				if (!File.Exists(stepConfigPath))
				{
					string today = DateTime.Now.ToString("yyyy-MM-dd");
					if (today == m_stepLastTime)
					{
						return "1";
					}
					writeStepLastTime();
					return "";
				}
				StreamReader streamReader = new StreamReader(stepConfigPath);
				string json = streamReader.ReadToEnd();
				streamReader.Close();
				JObject jObject = (JObject)JsonConvert.DeserializeObject(json);
				return jObject["userInfo"]["step"].ToString();
			}
			catch (Exception ex)
			{
				MessageBox.Show(ex.Message + "\r\n" + ex.StackTrace);
				return "";
			}
		}

		/// <summary>
		/// Replaces pxrConfig with a fresh object holding only the given path, fileParms and
		/// today's date, then writes it beside the executable.
		/// </summary>
		public void writeBasePath(string path, string fileParms)
		{
			try
			{
				string startupPath = Application.StartupPath;
				if (!Directory.Exists(startupPath))
				{
					Directory.CreateDirectory(startupPath);
				}
				string configPath = startupPath + "\\pxrConfig.json";
				pxrConfig = (JObject)JsonConvert.DeserializeObject("{\"userInfo\": { \"basePath\": \"\", \"stepLastTime\": \"\"}}");
				pxrConfig["userInfo"]["fileParms"] = fileParms;
				pxrConfig["userInfo"]["basePath"] = path;
				pxrConfig["userInfo"]["stepLastTime"] = DateTime.Now.ToString("yyyy-MM-dd");
				string contents = JsonConvert.SerializeObject(pxrConfig, Formatting.Indented);
				File.WriteAllText(configPath, contents);
			}
			catch (Exception ex)
			{
				MessageBox.Show(ex.Message + "\r\n" + ex.StackTrace);
			}
		}

		/// <summary>
		/// Relies on pxrConfig already being loaded; a null pxrConfig throws and is shown in a
		/// message box.
		/// </summary>
		public void writeStepLastTime()
		{
			try
			{
				string startupPath = Application.StartupPath;
				if (!Directory.Exists(startupPath))
				{
					return;
				}
				string path = startupPath + "\\pxrConfig.json";
				pxrConfig["userInfo"]["stepLastTime"] = DateTime.Now.ToString("yyyy-MM-dd");
				string contents = JsonConvert.SerializeObject(pxrConfig, Formatting.Indented);
				File.WriteAllText(path, contents);
			}
			catch (Exception ex)
			{
				MessageBox.Show(ex.Message + "\r\n" + ex.StackTrace);
			}
		}

		/// <summary>
		/// Returns an empty string.
		/// </summary>
		private static string GetMacAddress()
		{
			return "";
		}

		public static void _reportStep(int step)
		{
			HttpUtils.Http(stepUrl + step, "GET", "application/json;charset=utf-8", null, null);
		}

		/// <summary>
		/// Skips the request whenever m_step is non-empty; see readStepConfig for when that
		/// happens.
		/// </summary>
		public void ReportStep(int step)
		{
			if (!string.IsNullOrEmpty(m_step))
			{
				return;
			}
			_reportStep(step);
		}

		/// <summary>
		/// Extracts each entry below strDirectory, skipping entries whose resolved directory falls
		/// outside it; an existing file is replaced only when overWrite is true.
		/// </summary>
		public void UnZip(string zipedFile, string strDirectory, string password, bool overWrite)
		{
			if (strDirectory == "")
			{
				strDirectory = Directory.GetCurrentDirectory();
			}
			// The trailing backslash keeps the StartsWith check from matching a sibling folder
			// with the same prefix, such as "pxr2" against "pxr".
			if (!strDirectory.EndsWith("\\"))
			{
				strDirectory += "\\";
			}
			string fullDirectory = Path.GetFullPath(strDirectory);
			using (ZipInputStream zipInputStream = new ZipInputStream(File.OpenRead(zipedFile)))
			{
				zipInputStream.Password = password;
				while (zipInputStream.GetNextEntry() is ZipEntry zipEntry)
				{
					string text = "";
					string text2 = zipEntry.Name;
					if (text2 != "")
					{
						text = Path.GetDirectoryName(text2) + "\\";
					}
					string fileName = Path.GetFileName(text2);
					// An entry named "..\\x.txt" resolves above fullDirectory and is skipped by
					// the check below.
					string entryDirectory = Path.GetFullPath(strDirectory + text);
					if (!entryDirectory.StartsWith(fullDirectory, StringComparison.OrdinalIgnoreCase))
					{
						continue;
					}
					Directory.CreateDirectory(strDirectory + text);
					// Directory entries end in a separator and have no file name; their folder is
					// created and nothing is written.
					if (fileName == "")
					{
						continue;
					}
					// Writes when the file is missing, or when it exists and overWrite is true;
					// the non-short-circuit & evaluates both sides.
					if (File.Exists(strDirectory + text + fileName) & overWrite || !File.Exists(strDirectory + text + fileName))
					{
						using (FileStream fileStream = File.Create(strDirectory + text + fileName))
						{
							int num;
							byte[] array = new byte[2048];
							while (true)
							{
								// Copies the current entry in 2048-byte chunks until
								// ZipInputStream reports the end of that entry.
								num = zipInputStream.Read(array, 0, array.Length);
								if (num <= 0)
								{
									break;
								}
								fileStream.Write(array, 0, num);
							}
							fileStream.Close();
						}
					}
				}
				zipInputStream.Close();
			}
			ReportStep(65);
		}

		private void Form1_Shown(object sender, EventArgs e)
		{
		}

		/// <summary>
		/// Checks run in order: stale archive, download in progress, installed executable, matching
		/// archive to extract; only the launch branch needs a non-empty args and a logged-in uid.
		/// </summary>
		public bool TryOpenUnityDemoExe(string args)
		{
			// An archive whose MD5 differs from the descriptor is deleted together with the
			// extracted folder, and false makes the constructor start a fresh download.
			if (m_md5 != "" && File.Exists(m_saveFile) && !m_downloading && DownloadThread.GetMD5FromFile(m_saveFile) != m_md5)
			{
				UpdateTipsLbl("需要下载最新资源", write2Log: true);
				File.Delete(m_saveFile);
				if (Directory.Exists(m_unzipFile))
				{
					try
					{
						Directory.Delete(m_unzipFile, recursive: true);
						Console.WriteLine("文件夹及其内容已成功删除。");
					}
					catch (Exception ex)
					{
						Console.WriteLine("删除文件夹时发生错误: " + ex.Message);
					}
				}
				downTrackBar.Show();
				downTipsLabel.Show();
				return false;
			}
			if (m_downloading)
			{
				MessageBox.Show("正在下载游戏必要资源，请稍等...");
				return false;
			}
			if (File.Exists(m_exePath))
			{
				if (args == "" || string.IsNullOrEmpty(m_LoginUid))
				{
					UpdateTipsLbl("用户未登录", write2Log: true);
				}
				else
				{
					UpdateTipsLbl("准备启动游戏", write2Log: true);
					// The game receives one argument string such as "uid:42 token:abc".
					string text = "uid:" + m_LoginUid + " token:" + m_LoginToken;
					ProcessStartInfo startInfo = new ProcessStartInfo(m_exePath, text)
					{
						UseShellExecute = true
					};
					Process.Start(startInfo);
					m_targetHwnd = "";
					// The launcher process ends right after starting the game.
					Environment.Exit(0);
				}
				return true;
			}
			// Extraction runs synchronously on the calling thread; from the constructor that is
			// the UI thread, before the form is shown.
			if (File.Exists(m_saveFile) && DownloadThread.GetMD5FromFile(m_saveFile) == m_md5)
			{
				OnEventDownloadDone();
				return true;
			}
			downTrackBar.Show();
			downTipsLabel.Show();
			return false;
		}

		protected void OnMouseDown(object sender, MouseEventArgs e)
		{
			m_mousePos = Cursor.Position;
			m_isMouseDown = true;
		}

		protected void OnMouseUp(object sender, MouseEventArgs e)
		{
			m_isMouseDown = false;
			Focus();
		}

		/// <summary>
		/// Moves the window by the cursor delta since the last event, then stores the new cursor
		/// position as the next reference.
		/// </summary>
		private void OnMouseMove(object sender, MouseEventArgs e)
		{
			if (m_isMouseDown)
			{
				Point mousePosition = Cursor.Position;
				Location = new Point(Location.X + (mousePosition.X - m_mousePos.X), Location.Y + (mousePosition.Y - m_mousePos.Y));
				m_mousePos = Cursor.Position;
			}
		}

		public void UpdateProgressMaxValue(int maxValue)
		{
			m_maxValue = maxValue;
			downTrackBar.Maximum = maxValue;
			UpdateTipsLbl("正在下载，请耐心等待", write2Log: false);
		}

		/// <summary>
		/// Off the UI thread it re-invokes itself through the SetTextCallback delegate on the
		/// label's thread, so callers on the download thread can use it directly.
		/// </summary>
		public void UpdateTipsLbl(string txt, bool write2Log)
		{
			if (downTipsLabel.InvokeRequired)
			{
				SetTextCallback method = UpdateTipsLbl;
				Invoke(method, txt, write2Log);
			}
			else
			{
				downTipsLabel.Text = txt;
				if (write2Log)
				{
					WriteLog.WritetoLog(txt);
				}
			}
		}

		/// <summary>
		/// Skips updates smaller than 1024 units (1 MB) unless the bar is at 0; the designer starts
		/// it at 50, so the first accepted value must exceed 1074.
		/// </summary>
		private void UpdateProgressCurValue(int curValue)
		{
			if (downTrackBar.Value == 0 || curValue > downTrackBar.Value + 1024)
			{
				downTrackBar.Value = curValue;
			}
		}

		/// <summary>
		/// Runs on the background thread with the descriptor values parsed in the constructor.
		/// </summary>
		private void StartThread(object obj)
		{
			((DownloadThread)obj).RunMethod(m_url, m_saveFile, m_totalSize, m_md5);
		}

		/// <summary>
		/// The thread is a background thread, so it does not keep the process alive when the form
		/// exits.
		/// </summary>
		private void StartDownload()
		{
			ReportStep(55);
			WriteLog.WritetoLog("开始下载资源!");
			UpdateTipsLbl("正在下载，请耐心等待", write2Log: false);
			DownloadThread downloadThread = new DownloadThread();
			downloadThread.eventDownloadStart += OnEventDownloadStart;
			downloadThread.eventDownloadIng += OnEventDownloadIng;
			downloadThread.eventCheckingMd5 += OnEventCheckMd5;
			downloadThread.eventDownloadDone += OnEventDownloadDone;
			new Thread(StartThread) { IsBackground = true }.Start(downloadThread);
			WriteLog.WritetoLog("开启一个线程进行下载");
			m_downloading = true;
		}

		/// <summary>
		/// Deletes any earlier extraction first so no files from an older build remain, then clears
		/// both flags so TryOpenUnityDemoExe can launch.
		/// </summary>
		private void UnZipFile(string file)
		{
			ReportStep(60);
			UpdateTipsLbl("开始解压资源........", write2Log: true);
			m_jieya = true;
			if (Directory.Exists(m_unzipFile))
			{
				UpdateTipsLbl("清理游戏目录", write2Log: true);
				Directory.Delete(m_unzipFile, recursive: true);
			}
			UnZip(file, m_unzipFile, "", overWrite: true);
			UpdateTipsLbl("解压完成", write2Log: true);
			m_jieya = false;
			m_downloading = false;
		}

		/// <summary>
		/// Download events arrive off the UI thread; Invoke marshals them, and they are dropped
		/// until the window handle exists.
		/// </summary>
		private void OnEventDownloadStart(long totalSize)
		{
			if (IsHandleCreated)
			{
				Invoke(new Action<int>(UpdateProgressMaxValue), (int)(totalSize / 1024));
			}
		}

		private void OnEventDownloadIng(long curDownloadSize)
		{
			if (IsHandleCreated)
			{
				Invoke(new Action<int>(UpdateProgressCurValue), (int)(curDownloadSize / 1024));
			}
		}

		private void OnEventCheckMd5()
		{
			if (IsHandleCreated)
			{
				SetTextCallback method = UpdateTipsLbl;
				Invoke(method, "正在校验文件，请稍等", true);
			}
		}

		/// <summary>
		/// Called directly without Invoke, so extraction runs on whichever thread raises the event;
		/// label updates still marshal through UpdateTipsLbl.
		/// </summary>
		private void OnEventDownloadDone()
		{
			UnZipFile(m_saveFile);
		}

		private void downTrackBar_Click(object sender, EventArgs e)
		{
		}

		private void button1_Click(object sender, EventArgs e)
		{
			Environment.Exit(0);
		}

		/// <summary>
		/// Creates the shortcut under a fixed name in the desktop directory, targeting the entry
		/// assembly, with icon and working directory taken from the current directory.
		/// </summary>
		private static void createshortcut(string lnkfilepath, string args = "")
		{
			WshShell wshShell = new WshShell();
			string desktopPath = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
			string lnkPath = Path.Combine(desktopPath, "破雪刃.lnk");
			IWshShortcut iWshShortcut = (IWshShortcut)wshShell.CreateShortcut(lnkPath);
			iWshShortcut.TargetPath = Assembly.GetEntryAssembly().Location;
			iWshShortcut.IconLocation = Directory.GetCurrentDirectory() + "/icon.ico";
			iWshShortcut.WorkingDirectory = Directory.GetCurrentDirectory();
			iWshShortcut.Save();
		}

		private void downTipsLabel_Click(object sender, EventArgs e)
		{
		}

		/// <summary>
		/// Close is refused while extraction runs so the game folder is not left half written.
		/// </summary>
		private void button1_Click_1(object sender, EventArgs e)
		{
			if (m_jieya)
			{
				MessageBox.Show("正在安装，请稍后退出");
				return;
			}
			sendQuit();
			Application.Exit();
		}

		/// <summary>
		/// Under default Ansi marshaling FCDATASTRUCT is 4 + 1024 + 4 = 1032 bytes; the struct is
		/// copied into a pinned buffer whose address goes in lpData as an int, and WM_COPYDATA
		/// hands it to the target window.
		/// </summary>
		protected void sendQuit()
		{
			if (m_targetHwnd.Length > 0)
			{
				FCDATASTRUCT data = default(FCDATASTRUCT);
				data.dwMsgID = FCMsg_SHOWWND;
				data.sarr = "";
				data.dwData = data.sarr.Length;
				int size = Marshal.SizeOf(typeof(FCDATASTRUCT));
				byte[] buffer = new byte[size];
				GCHandle handle = GCHandle.Alloc(buffer, GCHandleType.Pinned);
				IntPtr ptr = handle.AddrOfPinnedObject();
				Marshal.StructureToPtr(data, ptr, fDeleteOld: false);
				COPYDATASTRUCT lParam = default(COPYDATASTRUCT);
				lParam.lpData = ptr.ToInt32();
				lParam.cbData = size;
				lParam.dwData = 1;
				int hwnd = int.Parse(m_targetHwnd);
				SendMessage(hwnd, WM_COPYDATA, 0, ref lParam);
			}
		}

		/// <summary>
		/// For one particular command message, sendQuit runs first and the message is then
		/// swallowed while extraction is in progress, so the window stays open.
		/// </summary>
		protected override void WndProc(ref Message m)
		{
			if (m.Msg == 274 && (int)m.WParam == 61536)
			{
				sendQuit();
				if (m_jieya)
				{
					MessageBox.Show("正在安装，请稍后退出");
					return;
				}
			}
			base.WndProc(ref m);
		}

		private void MainWindow_MouseDown(object sender, MouseEventArgs e)
		{
			if (e.Button == MouseButtons.Left)
			{
				// Stores the negated click offset inside the form: a click at (100,20) with the
				// cursor later at screen (600,400) places the form at (500,380).
				mouseLocation = new Point(-e.X, -e.Y);
				isDragging = true;
			}
		}

		private void MainWindow_MouseMove(object sender, MouseEventArgs e)
		{
			if (isDragging)
			{
				Point p = MousePosition;
				p.Offset(mouseLocation.X, mouseLocation.Y);
				Location = p;
			}
		}

		private void MainWindow_MouseUp(object sender, MouseEventArgs e)
		{
			if (isDragging)
			{
				isDragging = false;
			}
		}

		private void GameLauncherForm_Load(object sender, EventArgs e)
		{
		}

		private void button2_Click(object sender, EventArgs e)
		{
			WindowState = FormWindowState.Minimized;
		}

		/// <summary>
		/// Cancels every popup and opens the active element's href in an external browser only when
		/// it is an absolute http or https URL.
		/// </summary>
		private void GameLauncherForm_NewWindow(object sender, CancelEventArgs e)
		{
			e.Cancel = true;
			WebBrowser webBrowser = (WebBrowser)sender;
			string url = webBrowser.Document.ActiveElement.GetAttribute("href");
			if (Uri.TryCreate(url, UriKind.Absolute, out Uri uri) && (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps))
			{
				openUrl(uri.AbsoluteUri);
			}
		}

		/// <summary>
		/// Prefers the user's chosen http handler, then the machine-wide http open command, then
		/// explorer.exe; any exception copies the URL to the clipboard instead.
		/// </summary>
		private void openUrl(string url)
		{
			try
			{
				RegistryKey registryKey = Registry.ClassesRoot.OpenSubKey("http\\shell\\open\\command\\");
				RegistryKey registryKey2 = Registry.CurrentUser.OpenSubKey("Software\\Microsoft\\Windows\\Shell\\Associations\\UrlAssociations\\http\\UserChoice\\");
				if (registryKey2 != null)
				{
					object value = registryKey2.GetValue("ProgId");
					if (value != null)
					{
						string text = value.ToString();
						string text2 = Registry.GetValue("HKEY_CLASSES_ROOT\\" + text + "\\shell\\open\\command", null, null).ToString();
						if (text2 != "")
						{
							// For a command like "\"C:\\b\\b.exe\" --arg \"%1\"", splitting on
							// quotes makes element 1 the executable path.
							string[] array = text2.Split('"');
							text2 = ((array.Length >= 2) ? array[1] : "");
							if (text2 != "")
							{
								Process.Start(text2, url);
								return;
							}
						}
					}
				}
				if (registryKey != null)
				{
					object value2 = registryKey.GetValue("");
					if (value2 != null)
					{
						string text3 = value2.ToString();
						int num = text3.IndexOf(".exe", StringComparison.Ordinal);
						if (num == -1)
						{
							num = text3.IndexOf(".EXE", StringComparison.Ordinal);
						}
						// Skips the leading quote and keeps through ".exe": for "\"C:\\x\\ie.exe\"
						// %1" the index is 8, so Substring(1, 11) yields C:\x\ie.exe.
						string fileName = text3.Substring(1, num + 3);
						if (Process.Start(fileName, url) == null)
						{
							if (Process.Start("explorer.exe", url) == null)
							{
								Process.Start(url);
							}
						}
					}
				}
				else
				{
					if (Process.Start("explorer.exe", url) == null)
					{
						Process.Start(url);
					}
				}
			}
			catch
			{
				Clipboard.SetText(url);
			}
		}

		protected override void Dispose(bool disposing)
		{
			if (disposing && components != null)
			{
				components.Dispose();
			}
			base.Dispose(disposing);
		}

		/// <summary>
		/// Designer layout: the progress bar and tip label start hidden and TryOpenUnityDemoExe
		/// shows them; the drag handlers and both buttons are wired here.
		/// </summary>
		private void InitializeComponent()
		{
			ComponentResourceManager resources = new ComponentResourceManager(typeof(GameLauncherForm));
			webBrowser1 = new WebBrowser();
			downTrackBar = new ProgressBar();
			downTipsLabel = new Label();
			button1 = new Button();
			button2 = new Button();
			SuspendLayout();
			webBrowser1.Location = new Point(478, 303);
			webBrowser1.MinimumSize = new Size(20, 20);
			webBrowser1.Name = "webBrowser1";
			webBrowser1.Size = new Size(791, 444);
			webBrowser1.TabIndex = 0;
			downTrackBar.Location = new Point(491, 712);
			downTrackBar.Name = "downTrackBar";
			downTrackBar.Size = new Size(300, 13);
			downTrackBar.TabIndex = 1;
			downTrackBar.Value = 50;
			downTrackBar.Visible = false;
			downTipsLabel.AutoSize = true;
			downTipsLabel.BackColor = Color.Transparent;
			downTipsLabel.Font = new Font("宋体", 9f);
			downTipsLabel.ForeColor = SystemColors.InactiveBorder;
			downTipsLabel.Location = new Point(491, 728);
			downTipsLabel.Name = "downTipsLabel";
			downTipsLabel.Size = new Size(53, 12);
			downTipsLabel.TabIndex = 2;
			downTipsLabel.Text = "正在下载";
			downTipsLabel.Visible = false;
			downTipsLabel.Click += downTipsLabel_Click;
			button1.BackColor = Color.Transparent;
			button1.BackgroundImage = Properties.Resources.close;
			button1.BackgroundImageLayout = ImageLayout.Center;
			button1.FlatAppearance.BorderSize = 0;
			button1.FlatAppearance.MouseDownBackColor = Color.Transparent;
			button1.FlatAppearance.MouseOverBackColor = Color.Transparent;
			button1.FlatStyle = FlatStyle.Flat;
			button1.Location = new Point(1227, 235);
			button1.Name = "button1";
			button1.Size = new Size(44, 43);
			button1.TabIndex = 3;
			button1.UseVisualStyleBackColor = false;
			button1.Click += button1_Click_1;
			button2.BackColor = Color.Transparent;
			button2.BackgroundImage = Properties.Resources.min;
			button2.BackgroundImageLayout = ImageLayout.Center;
			button2.FlatAppearance.BorderSize = 0;
			button2.FlatAppearance.MouseDownBackColor = Color.Transparent;
			button2.FlatAppearance.MouseOverBackColor = Color.Transparent;
			button2.FlatStyle = FlatStyle.Flat;
			button2.Location = new Point(1176, 235);
			button2.Name = "button2";
			button2.Size = new Size(45, 48);
			button2.TabIndex = 4;
			button2.UseVisualStyleBackColor = false;
			button2.Click += button2_Click;
			AutoScaleDimensions = new SizeF(6f, 12f);
			AutoScaleMode = AutoScaleMode.Font;
			BackgroundImage = Properties.Resources.bg;
			BackgroundImageLayout = ImageLayout.Stretch;
			ClientSize = new Size(1457, 864);
			Controls.Add(button2);
			Controls.Add(button1);
			Controls.Add(downTipsLabel);
			Controls.Add(downTrackBar);
			Controls.Add(webBrowser1);
			DoubleBuffered = true;
			FormBorderStyle = FormBorderStyle.None;
			Icon = (Icon)resources.GetObject("$this.Icon");
			Name = "GameLauncherForm";
			StartPosition = FormStartPosition.CenterScreen;
			Text = "破雪刃";
			MouseDown += MainWindow_MouseDown;
			MouseMove += MainWindow_MouseMove;
			MouseUp += MainWindow_MouseUp;
			ResumeLayout(false);
			PerformLayout();
		}

		/// <summary>
		/// Shape of the JSON passed to AppLogin.
		/// </summary>
		public class UserData
		{
			public string uid { get; set; }

			public string token { get; set; }
		}

		/// <summary>
		/// Laid out like the Win32 COPYDATASTRUCT that WM_COPYDATA expects, with every field as a
		/// 32-bit int.
		/// </summary>
		public struct COPYDATASTRUCT
		{
			public int dwData;

			public int cbData;

			public int lpData;
		}

		public struct FCDATASTRUCT
		{
			public int dwMsgID;

			[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 1024)]
			public string sarr;

			public int dwData;
		}

		/// <summary>
		/// Matches UpdateTipsLbl so it can be passed to Control.Invoke.
		/// </summary>
		private delegate void SetTextCallback(string txt, bool write2Log);
	}
}
