/*
 * Turns on visual styles, then runs the message loop on a GameLauncherForm built from the
 * command-line arguments.
 */
using System;
using System.Windows.Forms;

namespace WindowsFormsApp3
{
	internal static class Program
	{
		/// <summary>
		/// 应用程序的主入口点。
		/// </summary>
		[STAThread]
		private static void Main(string[] args)
		{
			Application.EnableVisualStyles();
			Application.SetCompatibleTextRenderingDefault(false);
			Application.Run(new GameLauncherForm(args));
		}
	}
}
