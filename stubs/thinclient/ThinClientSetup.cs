// Stand-in for the thin client's own registry values, which the device's image holds and
// VDMclient reads at start: the current thin-client user (HKLM\Software\IXVEVO\WBT\USERS,
// Current) and the registered RDP client (HKLM\SOFTWARE\Apps\AddOn RDP, AppVersion).
// Usage: mono ThinClientSetup.exe [USER]   (USER defaults to Administrator)
using System;
using Microsoft.Win32;

namespace ThinClient
{
	static class ThinClientSetup
	{
		static void Main(string[] args)
		{
			string user = args.Length > 0 ? args[0] : "Administrator";
			Registry.SetValue("HKEY_LOCAL_MACHINE\\Software\\IXVEVO\\WBT\\USERS", "Current", user);
			Registry.SetValue("HKEY_LOCAL_MACHINE\\SOFTWARE\\Apps\\AddOn RDP", "AppVersion", "6.0");
			Console.WriteLine("Thin client: current user " + user + ", RDP 6.0 registered");
		}
	}
}
