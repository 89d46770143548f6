/*
 * Drives the launcher form and its download and HTTP helpers, and checks results on disk, in
 * private fields and on the tips label. The constructor clears the config, log, package, shortcut
 * and game folder before each test, and InstallGame fakes an installed game with an empty
 * whale.exe. Reflection helpers reach private fields and methods and the protected event raisers.
 * Step reports are counted as lines of steps.log.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Threading;
using System.Windows.Forms;
using Newtonsoft.Json.Linq;
using winform1;
using WindowsFormsApp3;
using Xunit;

// Runs against the stand-in servers that stubs/start starts; all tests share the program's folder, so they run one at a time.
public class GameLauncherFormTests
{
	private static readonly string Dir = Application.StartupPath;
	private static readonly string Desktop = Path.Combine(Path.GetTempPath(), "launcher-tests-desktop");
	private static readonly string Shortcut = Path.Combine(Desktop, "破雪刃.lnk");
	private const string StubDir = "/tmp/launcher-stub";

	public GameLauncherFormTests()
	{
		// Points the desktop at a temp folder so that each form writes its shortcut where Shortcut
		// expects it.
		Environment.SetEnvironmentVariable("XDG_DESKTOP_DIR", Desktop);
		foreach (string file in new[] { "pxrConfig.json", "log.txt", "pxr.zip", Shortcut })
		{
			// Shortcut is absolute, so Path.Combine returns it unchanged and it is deleted from
			// Desktop, not from Dir.
			File.Delete(Path.Combine(Dir, file));
		}
		if (Directory.Exists(Path.Combine(Dir, "pxr")))
		{
			Directory.Delete(Path.Combine(Dir, "pxr"), true);
		}
	}

	private static void InstallGame()
	{
		Directory.CreateDirectory(Path.Combine(Dir, "pxr"));
		File.WriteAllText(Path.Combine(Dir, "pxr", "whale.exe"), "");
	}

	private static object Field(GameLauncherForm form, string name)
	{
		return typeof(GameLauncherForm).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(form);
	}

	private static void Call(GameLauncherForm form, string name, params object[] args)
	{
		typeof(GameLauncherForm).GetMethod(name, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(form, args);
	}

	private static void Raise(Control control, string name, EventArgs e)
	{
		// Picks the overload whose single parameter is exactly e's runtime type, so a
		// MouseEventArgs selects OnMouseDown(MouseEventArgs).
		typeof(Control).GetMethod(name, BindingFlags.NonPublic | BindingFlags.Instance, null, new[] { e.GetType() }, null).Invoke(control, new object[] { e });
	}

	private static Label Tips(GameLauncherForm form)
	{
		return (Label)Field(form, "downTipsLabel");
	}

	private static string[] Steps()
	{
		return File.Exists(StubDir + "/steps.log") ? File.ReadAllLines(StubDir + "/steps.log") : new string[0];
	}

	private static string Md5(string path)
	{
		using (MD5 md5 = MD5.Create())
		{
			// Gives two lowercase hex digits per byte, the same form GetMD5FromFile returns, so
			// the two compare as strings.
			return string.Concat(md5.ComputeHash(File.ReadAllBytes(path)).Select(b => b.ToString("x2")));
		}
	}

	private static void WaitForInstall(GameLauncherForm form)
	{
		// Polls every 100 ms for up to 600 tries, about 60 seconds, before asserting.
		for (int i = 0; i < 600 && Tips(form).Text != "解压完成"; i++)
		{
			Thread.Sleep(100);
		}
		Assert.Equal("解压完成", Tips(form).Text);
		Assert.True(File.Exists(Path.Combine(Dir, "pxr", "whale.exe")));
		// The package left on disk must hash to the MD5 the form holds.
		Assert.Equal(Field(form, "m_md5"), Md5(Path.Combine(Dir, "pxr.zip")));
	}

	[Fact]
	public void FirstStartWritesConfigAndShortcutSecondReadsThemBack()
	{
		InstallGame();
		GameLauncherForm form = new GameLauncherForm(new string[0]);
		JObject config = JObject.Parse(File.ReadAllText(Path.Combine(Dir, "pxrConfig.json")));
		Assert.Equal(Dir, (string)config["userInfo"]["basePath"]);
		Assert.Equal(DateTime.Now.ToString("yyyy-MM-dd"), (string)config["userInfo"]["stepLastTime"]);
		Assert.Contains("进入程序", File.ReadAllText(Path.Combine(Dir, "log.txt")));
		Assert.True(File.Exists(Shortcut));
		// m_md5 and m_totalSize are filled at construction and must match the package in StubDir.
		Assert.Equal(Md5(StubDir + "/pxr.zip"), Field(form, "m_md5"));
		Assert.Equal(new FileInfo(StubDir + "/pxr.zip").Length, Field(form, "m_totalSize"));
		Assert.Equal("用户未登录", Tips(form).Text);
		// The second start finds the config, reads basePath back and does not write the shortcut
		// again.
		File.Delete(Shortcut);
		form = new GameLauncherForm(new string[0]);
		Assert.Equal(Dir, form.basePath);
		Assert.False(File.Exists(Shortcut));
	}

	[Fact]
	public void StepsAreReportedOnceADayAndNeverWhenStepConfigNamesOne()
	{
		InstallGame();
		int steps = Steps().Length;
		new GameLauncherForm(new string[0]);
		// The first start of a day appends exactly one report, 50.
		Assert.Equal(new[] { "50" }, Steps().Skip(steps));
		new GameLauncherForm(new string[0]);
		Assert.Equal(steps + 1, Steps().Length);
		string configFile = Path.Combine(Dir, "pxrConfig.json");
		// Moving stepLastTime back a day makes the next start report again, so steps+1 becomes
		// steps+2.
		string yesterday = File.ReadAllText(configFile).Replace(DateTime.Now.ToString("yyyy-MM-dd"), DateTime.Now.AddDays(-1).ToString("yyyy-MM-dd"));
		File.WriteAllText(configFile, yesterday);
		new GameLauncherForm(new string[0]);
		Assert.Equal(new[] { "50", "50" }, Steps().Skip(steps));
		File.WriteAllText(configFile, yesterday);
		// A stepConfig.json under pxr/whale that names a step stops the report even on a new day,
		// so the count stays at steps+2.
		Directory.CreateDirectory(Path.Combine(Dir, "pxr", "whale"));
		File.WriteAllText(Path.Combine(Dir, "pxr", "whale", "stepConfig.json"), "{\"userInfo\": {\"step\": \"50\"}}");
		new GameLauncherForm(new string[0]);
		Assert.Equal(steps + 2, Steps().Length);
	}

	[Fact]
	public void DownloadsChecksAndUnpacksTheGameThenUnpacksAValidPackageWithoutDownload()
	{
		WaitForInstall(new GameLauncherForm(new string[0]));
		// With the game folder removed but a package whose MD5 matches still present, the next
		// form unpacks it at once and does not start a download.
		Directory.Delete(Path.Combine(Dir, "pxr"), true);
		GameLauncherForm form = new GameLauncherForm(new string[0]);
		Assert.Equal("解压完成", Tips(form).Text);
		Assert.False((bool)Field(form, "m_downloading"));
		// The size is above int.MaxValue (2,147,483,647), so the progress handlers below are
		// called with values that only fit in a long.
		form.parseFromStr("{\"data\":{\"down_url\":\"u\",\"pack_size\":3000000000,\"md5\":\"m\"}}");
		Assert.Equal("m", Field(form, "m_md5"));
		Assert.NotEqual(IntPtr.Zero, form.Handle);
		Call(form, "OnEventDownloadStart", 3000000000L);
		Call(form, "OnEventDownloadIng", 2900000000L);
	}

	[Fact]
	public void AnOutdatedPackageIsDeletedWithTheGameAndDownloadedAgainButNotWithoutTheServersMd5()
	{
		// A package with the wrong content is replaced during install, as the hash check in
		// WaitForInstall shows.
		File.WriteAllText(Path.Combine(Dir, "pxr.zip"), "old version");
		InstallGame();
		WaitForInstall(new GameLauncherForm(new string[0]));
		GameLauncherForm form = new GameLauncherForm(new string[0]);
		// With m_md5 overwritten, TryOpenUnityDemoExe is expected to succeed and keep both the
		// package and the game.
		typeof(GameLauncherForm).GetField("m_md5", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(form, "");
		Assert.True(form.TryOpenUnityDemoExe(""));
		Assert.True(File.Exists(Path.Combine(Dir, "pxr.zip")));
		Assert.True(File.Exists(Path.Combine(Dir, "pxr", "whale.exe")));
	}

	[Fact]
	public void LoginWithoutUidLeavesTheGameClosed()
	{
		InstallGame();
		GameLauncherForm form = new GameLauncherForm(new string[0]);
		// The label is cleared first to show that AppLogin itself writes 用户未登录 when uid is empty.
		Tips(form).Text = "";
		form.AppLogin("{\"uid\":\"\",\"token\":\"t\"}");
		Assert.Equal("用户未登录", Tips(form).Text);
	}

	[Fact]
	public void ButtonsMinimiseAndTheLeftMouseButtonDragsTheWindow()
	{
		InstallGame();
		GameLauncherForm form = new GameLauncherForm(new string[0]);
		// Pressing the left button at client point (10,20) and then moving should leave that point
		// under the cursor, so the location is the mouse position minus (10,20).
		Raise(form, "OnMouseDown", new MouseEventArgs(MouseButtons.Left, 1, 10, 20, 0));
		Raise(form, "OnMouseMove", new MouseEventArgs(MouseButtons.None, 0, 0, 0, 0));
		Assert.Equal(new Point(Control.MousePosition.X - 10, Control.MousePosition.Y - 20), form.Location);
		Raise((Button)Field(form, "button2"), "OnClick", EventArgs.Empty);
		Assert.Equal(FormWindowState.Minimized, form.WindowState);
	}

	[Fact]
	public void DownloadFailuresAreLoggedAndNeverReachDone()
	{
		bool checkedMd5 = false, done = false;
		DownloadThread download = new DownloadThread();
		download.eventCheckingMd5 += () => checkedMd5 = true;
		download.eventDownloadDone += () => done = true;
		string saveFile = Path.Combine(Dir, "pxr.zip");
		// An expected MD5 of 0 cannot match, so this run logs a failed check and raises the
		// checking event but not done.
		download.RunMethod("https://api.launcher.example/pxr.zip", saveFile, 0, "0");
		Assert.True(checkedMd5);
		// GetResponse throws for a missing file, so this run is logged and skips done as well.
		download.RunMethod("https://api.launcher.example/missing.zip", saveFile, 0, Md5(StubDir + "/pxr.zip"));
		Assert.False(done);
		Assert.Null(HttpUtils.Http("https://api.launcher.example/missing", "GET", "application/json;charset=utf-8", null, null));
		// There is one line each for the failed check, the failed download and the failed request,
		// since the constructor deleted log.txt before the test.
		Assert.Equal(3, File.ReadAllLines(Path.Combine(Dir, "log.txt")).Length);
	}
}
