/*
 * Each test builds a fresh InstallFolder through a using declaration, arranges registry values and
 * folders, calls one or a few UpdateManagerExtensions methods and reads the registry or files
 * back. The static import makes InstallFolder's Value, Set and key constants usable bare. The
 * tests share the process-wide registry and working directory, which InstallFolder resets, so they
 * rely on xUnit running the tests of one class one after another.
 */
using Microsoft.Win32;
using System;
using System.IO;
using System.Text.RegularExpressions;
using Xunit;
using static ClickShare.Helpers.Tests.InstallFolder;

namespace ClickShare.Helpers.Tests
{
	public class UpdateManagerExtensionsTests
	{
		[Fact]
		public void RunAtStartupEntries()
		{
			using var install = new InstallFolder();
			var exe = Path.Combine(install.Manager.RootAppDirectory, AppName + ".exe");

			install.Manager.CreateRunAtWindowsStartupRegistryKey();
			// The per-user entry is the launcher beside the app folders, not inside an
			// app-<version> folder, then " --minimized", two spaces and "-launchedAutoRun"; the
			// exact double space is asserted.
			Assert.Equal(exe + " --minimized  -launchedAutoRun", Value(Registry.CurrentUser, RunKey, AppName));

			Assert.True(install.Manager.TryCreateAllusersRunAtWindowsStartupRegistryKey());
			Assert.Equal(exe + " --minimized", Value(Registry.LocalMachine, RunKey, AppName));
			// An all-users value that is already there is left untouched, and the call still
			// reports true.
			Set(Registry.LocalMachine, RunKey, AppName, "/elsewhere/Melvo.exe");
			Assert.True(install.Manager.TryCreateAllusersRunAtWindowsStartupRegistryKey());
			Assert.Equal("/elsewhere/Melvo.exe", Value(Registry.LocalMachine, RunKey, AppName));
		}

		[Fact]
		public void UpdateRunAtStartupAppendsMinimizedOnlyWhenMissing()
		{
			using var install = new InstallFolder();
			// With no Run value the update returns an empty string and creates nothing.
			Assert.Equal("", install.Manager.UpdateRunAtWindowsStartupRegistryKey());
			Assert.Null(Value(Registry.CurrentUser, RunKey, AppName));

			Set(Registry.CurrentUser, RunKey, AppName, "/old/Melvo.exe");
			// The return value is the suffix that was appended; once the value holds it, a further
			// call appends nothing and returns "" again.
			Assert.Equal(" --minimized", install.Manager.UpdateRunAtWindowsStartupRegistryKey());
			Assert.Equal("/old/Melvo.exe --minimized", Value(Registry.CurrentUser, RunKey, AppName));
			Assert.Equal("", install.Manager.UpdateRunAtWindowsStartupRegistryKey());
			Assert.Equal("/old/Melvo.exe --minimized", Value(Registry.CurrentUser, RunKey, AppName));
		}

		[Fact]
		public void RemoveRegistryKeysCleansUpForUninstall()
		{
			using var install = new InstallFolder();
			install.Manager.CreateRunAtWindowsStartupRegistryKey();
			foreach (var name in new[] { "FirewallAlertCount", "CalendarIntegrationCheck", "InstallDate", "CurrentVersion" })
			{
				Set(Registry.CurrentUser, ClientKey, name, "1");
			}
			Set(Registry.CurrentUser, ClientKey, "CalendarIntegration", "true");
			Set(Registry.CurrentUser, InstallerKey, "NativeAppPath", "/x");
			Set(Registry.LocalMachine, InstallerKey, "InstallDate", "d");
			// The rule's App= path is upper-cased, so removal must match it without regard to
			// case; the rule for another program must survive.
			Set(Registry.LocalMachine, FirewallKey, "ours", "Action=Allow|App=" + install.Manager.RootAppDirectory.ToUpperInvariant() + "/Melvo.exe|");
			Set(Registry.LocalMachine, FirewallKey, "theirs", "Action=Allow|App=/opt/other/other.exe|");

			install.Manager.RemoveRegistryKeys();

			using (var client = Registry.CurrentUser.OpenSubKey(ClientKey))
			{
				// Of the five client values only CalendarIntegration survives; the four set in the
				// loop are removed.
				Assert.Equal(new[] { "CalendarIntegration" }, client.GetValueNames());
			}
			Assert.Null(Registry.CurrentUser.OpenSubKey(InstallerKey));
			Assert.Null(Registry.LocalMachine.OpenSubKey(InstallerKey));
			Assert.Null(Value(Registry.CurrentUser, RunKey, AppName));
			using (var firewall = Registry.LocalMachine.OpenSubKey(FirewallKey))
			{
				Assert.Equal(new[] { "theirs" }, firewall.GetValueNames());
			}
		}

		[Fact]
		public void FirstRunPicksOtherAppFolderCopiesHelperAndMarksTheRestDead()
		{
			using var install = new InstallFolder();
			// Layout traced: 1.2.0 is current with helper "new" and a WebComponent, 1.1.0 is
			// already marked dead, 0.9.0 has no helper, and 1.0.0 is the one other folder with a
			// helper and no marker, so it is the one chosen.
			install.Release("1.0.0", "1.1.0", "1.2.0");
			var current = install.App("1.2.0", "new");
			Directory.CreateDirectory(Path.Combine(install.AppDir("1.2.0"), "WebComponent"));
			File.WriteAllText(Path.Combine(install.AppDir("1.2.0"), "WebComponent", "index.html"), "web 1.2.0");
			var running = install.App("1.0.0", "old");
			install.App("1.1.0", "older");
			File.WriteAllText(Path.Combine(install.AppDir("1.1.0"), ".dead"), "");
			install.App("0.9.0", null);

			Assert.Equal(running, install.Manager.PrepareNativeExecuteFile(Helper));

			// The chosen folder's helper is overwritten with the current one, and the WebComponent
			// is copied over.
			Assert.Equal("new", File.ReadAllText(running));
			Assert.Equal("web 1.2.0", File.ReadAllText(Path.Combine(install.AppDir("1.0.0"), "WebComponent", "index.html")));
			string last = "", run = "";
			// The first ref receives LastNativeAppPath (the current release's helper), the second
			// NativeAppPath (the folder chosen to run).
			UpdateManagerExtensions.ReadRegistryNativeAppPath(ref last, ref run);
			Assert.Equal(current, last);
			Assert.Equal(running, run);
			// Every other folder gets a .dead marker, including 0.9.0, which had none; the chosen
			// and current folders stay unmarked.
			Assert.True(File.Exists(Path.Combine(install.AppDir("0.9.0"), ".dead")));
			Assert.True(File.Exists(Path.Combine(install.AppDir("1.1.0"), ".dead")));
			Assert.False(File.Exists(Path.Combine(install.AppDir("1.0.0"), ".dead")));
			Assert.False(File.Exists(Path.Combine(install.AppDir("1.2.0"), ".dead")));
		}

		[Fact]
		public void RecordedNativeAppPathWinsAndAMissingOneClearsBothValues()
		{
			using var install = new InstallFolder();
			install.Release("1.2.0", "1.3.0");
			var current = install.App("1.3.0", "new");
			var recorded = install.App("1.2.0", "old");
			File.WriteAllText(Path.Combine(install.AppDir("1.2.0"), ".dead"), "");
			// NativeAppPath points into 1.2.0 although that folder is marked dead; the recorded
			// path still wins over a fresh pick.
			Set(Registry.CurrentUser, InstallerKey, "NativeAppPath", recorded);
			Set(Registry.CurrentUser, InstallerKey, "LastNativeAppPath", install.App("1.1.0", "older"));

			Assert.Equal(recorded, install.Manager.PrepareNativeExecuteFile(Helper));
			Assert.Equal("new", File.ReadAllText(recorded));
			Assert.False(File.Exists(Path.Combine(install.AppDir("1.2.0"), ".dead")));
			// LastNativeAppPath moves from the 1.1.0 helper to the current 1.3.0 one, and the
			// folder it used to name gets marked dead.
			Assert.Equal(current, Value(Registry.CurrentUser, InstallerKey, "LastNativeAppPath"));
			Assert.True(File.Exists(Path.Combine(install.AppDir("1.1.0"), ".dead")));
			// With NativeAppPath recorded, PrepareCurrentNativeExecuteFile also returns that path
			// rather than the current helper.
			Assert.Equal(recorded, install.Manager.PrepareCurrentNativeExecuteFile(Helper));

			Directory.Delete(install.AppDir("1.2.0"), true);
			Assert.Equal(current, install.Manager.PrepareNativeExecuteFile(Helper));
			// Once the recorded folder is gone, the current helper is returned and both values are
			// set to empty strings rather than deleted.
			Assert.Equal("", Value(Registry.CurrentUser, InstallerKey, "NativeAppPath"));
			Assert.Equal("", Value(Registry.CurrentUser, InstallerKey, "LastNativeAppPath"));
		}

		[Fact]
		public void PrepareCurrentRecordsTheCurrentHelperOrReturnsEmpty()
		{
			using var install = new InstallFolder();
			install.Release("1.2.0");
			install.App("1.2.0", null);
			// The app folder exists but holds no helper, so the result is empty.
			Assert.Equal("", install.Manager.PrepareCurrentNativeExecuteFile(Helper));

			var current = install.App("1.2.0", "new");
			Assert.Equal(current, install.Manager.PrepareCurrentNativeExecuteFile(Helper));
			// After a successful call both values name the current helper.
			Assert.Equal(current, Value(Registry.CurrentUser, InstallerKey, "NativeAppPath"));
			Assert.Equal(current, Value(Registry.CurrentUser, InstallerKey, "LastNativeAppPath"));
		}

		[Fact]
		public void UpdateWebComponentReplacesTheRunningFolder()
		{
			using var install = new InstallFolder();
			var last = install.App("1.2.0", "new");
			Directory.CreateDirectory(Path.Combine(install.AppDir("1.2.0"), "WebComponent", "js"));
			File.WriteAllText(Path.Combine(install.AppDir("1.2.0"), "WebComponent", "js", "app.js"), "1.2.0");
			var running = install.App("1.0.0", "old");
			Directory.CreateDirectory(Path.Combine(install.AppDir("1.0.0"), "WebComponent"));
			File.WriteAllText(Path.Combine(install.AppDir("1.0.0"), "WebComponent", "stale.js"), "1.0.0");

			// Arguments are helper file paths, source first; the WebComponent folders beside them
			// are what get copied.
			UpdateManagerExtensions.UpdateWebComponent(last, running);

			Assert.Equal("1.2.0", File.ReadAllText(Path.Combine(install.AppDir("1.0.0"), "WebComponent", "js", "app.js")));
			// stale.js is gone, so the running folder's WebComponent is replaced, not merged, and
			// subfolders such as js come across.
			Assert.False(File.Exists(Path.Combine(install.AppDir("1.0.0"), "WebComponent", "stale.js")));
		}

		[Fact]
		public void CalendarMigrationRunsOnce()
		{
			using var install = new InstallFolder();
			Set(Registry.CurrentUser, ClientKey, "CalendarMultiAccount", "true");
			UpdateManagerExtensions.CalendarIntegrationRegistryKeyUpdate();
			Assert.Equal("false", Value(Registry.CurrentUser, ClientKey, "CalendarMultiAccount"));
			// The "done" marker is what stops the second call, traced below, from resetting the
			// value set back to "true".
			Assert.Equal("done", Value(Registry.CurrentUser, ClientKey, "CalendarIntegrationImprovement"));

			Set(Registry.CurrentUser, ClientKey, "CalendarMultiAccount", "true");
			UpdateManagerExtensions.CalendarIntegrationRegistryKeyUpdate();
			Assert.Equal("true", Value(Registry.CurrentUser, ClientKey, "CalendarMultiAccount"));
		}

		[Fact]
		public void AdminCalendarSettingAppliesOncePerInstallDate()
		{
			using var install = new InstallFolder();
			UpdateManagerExtensions.CalendarIntegrationChangedByAdminCheck("2.0");
			// Without an installer InstallDate nothing is written; not even the client key is
			// created.
			Assert.Null(Registry.CurrentUser.OpenSubKey(ClientKey));

			Set(Registry.LocalMachine, InstallerKey, "InstallDate", "01/02/2026_10:00:00");
			Set(Registry.LocalMachine, InstallerKey, "CalendarIntegrationEnabledByAdmin", "true");
			UpdateManagerExtensions.CalendarIntegrationChangedByAdminCheck("2.0");
			using (var created = Registry.CurrentUser.OpenSubKey(ClientKey))
			{
				// The first call with an install date only creates the client key, empty; the
				// admin value is applied on the next call.
				Assert.Empty(created.GetValueNames());
			}

			UpdateManagerExtensions.CalendarIntegrationChangedByAdminCheck("2.0");
			Assert.Equal("true", Value(Registry.CurrentUser, ClientKey, "CalendarIntegration"));
			Assert.Equal("2.0", Value(Registry.CurrentUser, ClientKey, "CurrentVersion"));

			Set(Registry.CurrentUser, ClientKey, "CalendarIntegration", "false");
			UpdateManagerExtensions.CalendarIntegrationChangedByAdminCheck("2.0");
			// Once the admin value was applied for this install date, a user's change to "false"
			// is kept.
			Assert.Equal("false", Value(Registry.CurrentUser, ClientKey, "CalendarIntegration"));

			Set(Registry.LocalMachine, InstallerKey, "InstallDate", "03/04/2026_10:00:00");
			Set(Registry.LocalMachine, InstallerKey, "CalendarIntegrationEnabledByAdmin", "TRUE");
			Set(Registry.CurrentUser, ClientKey, "CalendarIntegration", "true");
			UpdateManagerExtensions.CalendarIntegrationChangedByAdminCheck("2.0");
			// A changed InstallDate applies the admin value again, and "TRUE" in upper case counts
			// as off, so the user's "true" becomes "false".
			Assert.Equal("false", Value(Registry.CurrentUser, ClientKey, "CalendarIntegration"));
		}

		[Fact]
		public void CalendarIntegrationIsTurnedOffOncePerVersion()
		{
			using var install = new InstallFolder();
			UpdateManagerExtensions.DisableCalendarIntegrationAfterVersionUpdate("2.0");
			// On a fresh registry this call creates the client key, turns CalendarIntegration off
			// and records the version.
			Assert.Equal("false", Value(Registry.CurrentUser, ClientKey, "CalendarIntegration"));
			Assert.Equal("2.0", Value(Registry.CurrentUser, ClientKey, "CurrentVersion"));

			Set(Registry.CurrentUser, ClientKey, "CalendarIntegration", "true");
			UpdateManagerExtensions.DisableCalendarIntegrationAfterVersionUpdate("2.0");
			Assert.Equal("true", Value(Registry.CurrentUser, ClientKey, "CalendarIntegration"));

			UpdateManagerExtensions.DisableCalendarIntegrationAfterVersionUpdate("2.1");
			// A new version number turns it off again, while repeating "2.0" left the user's value
			// alone.
			Assert.Equal("false", Value(Registry.CurrentUser, ClientKey, "CalendarIntegration"));
		}

		[Fact]
		public void InstallDateIsKeptUnlessOverwritten()
		{
			using var install = new InstallFolder();
			install.Manager.SetupInstallDate(false);
			// Two digits, a separator, two digits, a separator, a four-digit year, an underscore
			// and a time; \D accepts any non-digit separator.
			Assert.Matches(new Regex(@"^\d\d\D\d\d\D\d{4}_\d\d:\d\d:\d\d$"), (string)Value(Registry.CurrentUser, ClientKey, "InstallDate"));

			Set(Registry.CurrentUser, ClientKey, "InstallDate", "kept");
			install.Manager.SetupInstallDate(false);
			Assert.Equal("kept", Value(Registry.CurrentUser, ClientKey, "InstallDate"));
			// Only with overwrite true is an existing InstallDate replaced.
			install.Manager.SetupInstallDate(true);
			Assert.NotEqual("kept", Value(Registry.CurrentUser, ClientKey, "InstallDate"));
		}

		[Fact]
		public void UpdateFlags()
		{
			using var install = new InstallFolder();
			UpdateManagerExtensions.SetUpdateAppRegistryKey();
			UpdateManagerExtensions.SetUpdateFolderRegistryKey();
			// Before SetupInstallDate creates the client key, the setters store nothing and the
			// getters return false.
			Assert.False(UpdateManagerExtensions.GetUpdateAppRegistryKey());
			Assert.False(UpdateManagerExtensions.GetUpdateFolderRegistryKey());

			install.Manager.SetupInstallDate(false);
			UpdateManagerExtensions.SetUpdateAppRegistryKey();
			UpdateManagerExtensions.SetUpdateFolderRegistryKey();
			Assert.True(UpdateManagerExtensions.GetUpdateAppRegistryKey());
			Assert.True(UpdateManagerExtensions.GetUpdateFolderRegistryKey());
			UpdateManagerExtensions.RemoveUpdateAppRegistryKey();
			UpdateManagerExtensions.RemoveUpdateFolderRegistryKey();
			// Removing a flag that is already gone raises nothing.
			UpdateManagerExtensions.RemoveUpdateFolderRegistryKey();
			Assert.False(UpdateManagerExtensions.GetUpdateAppRegistryKey());
			Assert.False(UpdateManagerExtensions.GetUpdateFolderRegistryKey());

			Set(Registry.CurrentUser, ClientKey, "UpdateFolder", "FALSE");
			Assert.False(UpdateManagerExtensions.GetUpdateFolderRegistryKey());
			Set(Registry.CurrentUser, ClientKey, "UpdateFolder", "no");
			// "FALSE" reads as false, but "no" reads as true.
			Assert.True(UpdateManagerExtensions.GetUpdateFolderRegistryKey());
		}

		[Fact]
		public void InstallerFlags()
		{
			using var install = new InstallFolder();
			// With no installer values, force setup counts as done, show-app is off and the setup
			// path is empty.
			Assert.True(UpdateManagerExtensions.hasBeenForceSetupInstalled());
			Assert.False(UpdateManagerExtensions.hasShowAppAfterInstall());
			Assert.Equal("", UpdateManagerExtensions.getSetupFilePath());

			Assert.True(UpdateManagerExtensions.WriteClickShareInstallerRegistryValue("forceSetupInstall", "False"));
			// Only lower-case "false" turns force setup off; "False" still reads as true.
			Assert.True(UpdateManagerExtensions.hasBeenForceSetupInstalled());
			UpdateManagerExtensions.WriteClickShareInstallerRegistryValue("forceSetupInstall", "false");
			Assert.False(UpdateManagerExtensions.hasBeenForceSetupInstalled());

			UpdateManagerExtensions.WriteClickShareInstallerRegistryValue("showAppAfterInstall", "True");
			// Likewise, only lower-case "true" turns show-app on.
			Assert.False(UpdateManagerExtensions.hasShowAppAfterInstall());
			UpdateManagerExtensions.WriteClickShareInstallerRegistryValue("showAppAfterInstall", "true");
			Assert.True(UpdateManagerExtensions.hasShowAppAfterInstall());
			UpdateManagerExtensions.resetShowAppAfterInstall();
			Assert.False(UpdateManagerExtensions.hasShowAppAfterInstall());

			Set(Registry.LocalMachine, InstallerKey, "SetupFilePath", "/opt/setup.exe");
			// SetupFilePath is read from the LocalMachine installer key.
			Assert.Equal("/opt/setup.exe", UpdateManagerExtensions.getSetupFilePath());
		}

		[Fact]
		public void UnsentReportValues()
		{
			using var install = new InstallFolder();
			UpdateManagerExtensions.SetUnsentLaunchTypeKey("autorun");
			// As with the update flags, nothing is stored until SetupInstallDate has created the
			// client key, so the getter returns an empty string.
			Assert.Equal("", UpdateManagerExtensions.GetUnsentLaunchTypeKey());

			install.Manager.SetupInstallDate(false);
			UpdateManagerExtensions.SetUnsentLaunchTypeKey("autorun");
			UpdateManagerExtensions.SetUnsentHttpErrorCode("503");
			UpdateManagerExtensions.SetUnsentHttpErrorContent("Service Unavailable");
			Assert.Equal("autorun", UpdateManagerExtensions.GetUnsentLaunchTypeKey());
			Assert.Equal("503", UpdateManagerExtensions.GetUnsentHttpErrorCode());
			Assert.Equal("Service Unavailable", UpdateManagerExtensions.GetUnsentHttpErrorContent());

			// The removals run twice to show that removing absent values raises nothing and leaves
			// the getters at empty strings.
			for (var i = 0; i < 2; i++)
			{
				UpdateManagerExtensions.RemoveUnsentLaunchTypeKey();
				UpdateManagerExtensions.RemoveUnsentHttpErrorCode();
				UpdateManagerExtensions.RemoveUnsentHttpErrorContent();
			}
			Assert.Equal("", UpdateManagerExtensions.GetUnsentLaunchTypeKey());
			Assert.Equal("", UpdateManagerExtensions.GetUnsentHttpErrorCode());
			Assert.Equal("", UpdateManagerExtensions.GetUnsentHttpErrorContent());
		}

		[Fact]
		public void StartMenuShortcutIsCreatedThenRetargeted()
		{
			using var install = new InstallFolder();
			install.Release("1.2.0");
			install.App("1.2.0", "new");
			var link = Path.Combine(install.Root, "Programs", "Melvorix", "ClickShare.lnk");

			install.Manager.CreateShortcutForClickShareClient("Melvo Client.exe", false);

			var exe = Path.Combine(install.Manager.RootAppDirectory, "Melvo Client.exe");
			// Target and icon are the launcher in the root app folder, the working directory is
			// the current release's folder, the description comes from the package, and the
			// AppUserModelId joins the package id with the exe name stripped of its space and
			// .exe.
			Assert.Equal(new[]
			{
				"Target=" + exe,
				"WorkingDirectory=" + install.AppDir("1.2.0"),
				"IconPath=" + exe,
				"IconIndex=0",
				"Description=Melvo client",
				"AppUserModelId=com.squirrel.MelvoApp.MelvoClient",
				"ToastActivatorCLSID=b9fdb741-63d1-51d1-9522-66cb6c289243",
			}, File.ReadAllLines(link));

			install.Release("1.2.0", "1.3.0");
			install.App("1.3.0", "newer");
			// With overwrite true the existing link is rewritten for the new current release, and
			// the toast CLSID stays as before.
			install.Manager.CreateShortcutForClickShareClient("Melvo Client.exe", true);
			var lines = File.ReadAllLines(link);
			Assert.Equal("WorkingDirectory=" + install.AppDir("1.3.0"), lines[1]);
			Assert.Equal("ToastActivatorCLSID=b9fdb741-63d1-51d1-9522-66cb6c289243", lines[6]);
		}

		[Fact]
		public void ShortcutIsNotWrittenWithoutItsPackage()
		{
			using var install = new InstallFolder();
			install.Release("1.2.0");
			File.Delete(Path.Combine(install.Manager.RootAppDirectory, "packages", "MelvoApp-1.2.0-full.nupkg"));

			// With the package file gone the call writes no link, and the test expects it not to
			// throw.
			install.Manager.CreateShortcutForClickShareClient("Melvo.exe", false);
			Assert.False(File.Exists(Path.Combine(install.Root, "Programs", "Melvorix", "ClickShare.lnk")));
		}

		[Fact]
		public void ShortcutsAreRemoved()
		{
			using var install = new InstallFolder();
			// This is the desktop folder of the user running the tests; it is created in case the
			// environment lacks one.
			var desktop = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
			Directory.CreateDirectory(desktop);
			File.WriteAllText(Path.Combine(desktop, "ClickShare.lnk"), "");
			var startMenu = Path.Combine(install.Root, "Programs", "Melvorix");
			Directory.CreateDirectory(startMenu);
			File.WriteAllText(Path.Combine(startMenu, "ClickShare.lnk"), "");

			install.Manager.RemoveShortcutForClickShareClient();

			Assert.False(File.Exists(Path.Combine(desktop, "ClickShare.lnk")));
			// Removal takes the whole Melvorix start-menu folder, not just the link in it.
			Assert.False(Directory.Exists(startMenu));
		}
	}
}
