// Stand-in for Windows Script Host's shortcuts (IWshRuntimeLibrary), a COM library that Mono has no way to reach:
// a shortcut is saved as a small text file holding its target, icon and working folder.
using System.IO;

namespace IWshRuntimeLibrary
{
	public class WshShell
	{
		public object CreateShortcut(string pathLink)
		{
			return new IWshShortcut(pathLink);
		}
	}

	public class IWshShortcut
	{
		private readonly string m_path;

		internal IWshShortcut(string path)
		{
			m_path = path;
		}

		public string TargetPath { get; set; }

		public string IconLocation { get; set; }

		public string WorkingDirectory { get; set; }

		public void Save()
		{
			Directory.CreateDirectory(Path.GetDirectoryName(m_path));
			File.WriteAllLines(m_path, new[] { "TargetPath=" + TargetPath, "IconLocation=" + IconLocation, "WorkingDirectory=" + WorkingDirectory });
		}
	}
}
