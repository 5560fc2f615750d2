using ClickShare.Helpers;
using Microsoft.Win32;
using Squirrel;
using System;

namespace Example
{
	/// <summary>
	/// Does the desktop client's part: Example.exe ROOT APPNAME HELPER.exe, where ROOT/APPNAME holds packages/RELEASES,
	/// the .nupkg it names and the app-&lt;version&gt; folders.
	/// </summary>
	static class Program
	{
		const string RunKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Run";

		static int Main(string[] args)
		{
			if (args.Length != 3)
			{
				Console.Error.WriteLine("usage: Example.exe ROOT APPNAME HELPER.exe");
				return 2;
			}
			log4net.Config.BasicConfigurator.Configure();

			// Windows has these keys before any client runs; Mono's registry starts empty.
			Registry.CurrentUser.CreateSubKey(RunKey).Dispose();
			Registry.LocalMachine.CreateSubKey(RunKey).Dispose();

			var updateManager = new UpdateManager("", args[1], args[0]);
			updateManager.SetupInstallDate(false);
			updateManager.CreateRunAtWindowsStartupRegistryKey();
			updateManager.CreateShortcutForClickShareClient(updateManager.ApplicationName + ".exe", false);
			var helper = updateManager.PrepareNativeExecuteFile(args[2]);

			using (var run = Registry.CurrentUser.OpenSubKey(RunKey))
			{
				Console.WriteLine("Run entry: " + run.GetValue(updateManager.ApplicationName));
			}
			Console.WriteLine("Helper to run: " + helper);
			return 0;
		}
	}
}
