/*
 * Appends timestamped lines to log.txt in the startup folder, and the lock serialises writes from
 * different threads.
 */
using System;
using System.IO;
using System.Windows.Forms;

namespace winform1
{
	public static class WriteLog
	{
		private static readonly object m_lock = new object();

		public static void WritetoLog(string text)
		{
			lock (m_lock)
			{
				File.AppendAllText(Application.StartupPath + "\\log.txt", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss ") + text + Environment.NewLine);
			}
		}
	}
}
