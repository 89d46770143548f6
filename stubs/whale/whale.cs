// Stand-in for the game (pxr/whale.exe): it writes the command line it was given into args.txt beside itself.
using System;
using System.IO;

internal static class Whale
{
	private static void Main(string[] args)
	{
		File.WriteAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "args.txt"), string.Join(" ", args));
	}
}
