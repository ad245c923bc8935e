// Stand-in for hpboxfiller.exe, the thin client's login auto-filler. It reads the ini that
// VDMclient writes, says which window and user it would fill, and exits.
// Usage: mono hpboxfiller.exe -F FILE.ini   (a name without a folder is at the device root, /)
using System;
using System.IO;

namespace HpBoxFiller
{
	static class HpBoxFiller
	{
		static void Main(string[] args)
		{
			string path = args[args.Length - 1];
			if (Path.GetDirectoryName(path) == "")
				path = "/" + path;
			string title = "", user = "";
			foreach (string line in File.ReadAllLines(path))
			{
				if (line.StartsWith("apptitle="))
					title = line.Substring(9);
				else if (line.StartsWith("username="))
					user = line.Substring(9);
			}
			Console.WriteLine("hpboxfiller: would fill \"" + title + "\" for user \"" + user + "\"");
		}
	}
}
