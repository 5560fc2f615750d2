/*
 * Keeps the Windows registry, startup entries and Start menu shortcuts in step with a
 * Squirrel-managed install, through static and UpdateManager extension methods used around
 * install, update and uninstall. Most methods open one of two fixed subkeys, the installer subkey
 * (HKCU or HKLM) or the client subkey (HKCU), through the private Open/Create helpers, read or
 * write one named value, and dispose the key before returning. A missing key is usually logged and
 * treated as "not set". PrepareNativeExecuteFile chains the native-executable steps: it reads two
 * stored paths, decides whether to copy the current version's executable and WebComponent folder,
 * rewrites the paths, then marks other app-* folders with a .dead file. The Remove methods undo
 * the registry values and shortcuts at uninstall.
 */
using Microsoft.Win32;
using NuGet;
using Squirrel;
using Squirrel.Shell;
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text;

namespace ClickShare.Helpers
{
	public static class UpdateManagerExtensions
	{
		static readonly log4net.ILog Log = log4net.LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

		/// <summary>
		/// Starts as Unknown; being public and static, one value is shared by every caller in the
		/// process.
		/// </summary>
		public static UserMode modeUserApp = UserMode.Unknown;	

		public enum UserMode
		{
			Unknown = 0,
			PerUser = 1,
			AllUser = 2,
		}

		/// <summary>
		/// Used under both hives: the HKCU copy holds NativeAppPath, LastNativeAppPath,
		/// forceSetupInstall and showAppAfterInstall, and the HKLM copy holds InstallDate,
		/// CalendarIntegrationEnabledByAdmin and SetupFilePath.
		/// </summary>
		private const string kRegKeyClickShareInstaller = @"SOFTWARE\Melvorix\ClickShare Installer";
		private const string kCalendarImprovement = "CalendarIntegrationImprovement";
		private const string kCalendarMultiAccount = "CalendarMultiAccount";
		/// <summary>
		/// Exists only under HKCU here and holds the calendar, version, update-flag and
		/// unsent-report values.
		/// </summary>
		private const string kRegKeyClickShare = @"SOFTWARE\Melvorix\ClickShare Client";
		private const string kCalendarIntegrationChangedByAdminTimestamp = "CalendarIntegrationChangedByAdminTimestamp";
		private const string kCalendarIntegrationEnabledByAdmin = "CalendarIntegrationEnabledByAdmin";
		private const string kCalendarIntegrationKey = "CalendarIntegration";
		private const string kInstallDate = "InstallDate";
		private const string kCurrentVersion = "CurrentVersion";
		private const string kUpdateApp = "UpdateApp";
		private const string kUpdateFolder = "UpdateFolder";
		private const string kForceSetupInstall = "forceSetupInstall";
		private const string kShowAppAfterInstall = "showAppAfterInstall";
		private const string kSetupFilePath = "SetupFilePath";
		private const string kUnsentLaunchType = "UnsentLaunchType";
		private const string kUnsentHttpErrorCode = "UnsentHttpErrorCode";
		private const string kUnsentHttpErrorContent = "UnsentHttpErrorContent";
		/// <summary>
		/// Both parameters begin with a space so they can be appended directly to an executable
		/// path.
		/// </summary>
		private const string kParameterMinimized = " --minimized";
		private const string kParameterLaunchedAutoRun = " -launchedAutoRun";
		/// <summary>
		/// Name of the folder under Start menu\Programs; together with the shortcut name below it
		/// gives the one .lnk path used for creation, update and removal.
		/// </summary>
		private const string kCurrentProgramFolder = "Melvorix";
		private const string kClickShareLnk = "ClickShare.lnk";

		/// <summary>
		/// OpenSubKey returns null when the subkey is absent; with writable true it throws
		/// SecurityException when the process lacks write rights.
		/// </summary>
		static RegistryKey OpenRunAtWindowsStartupRegistryKey()
		{
			return Registry.CurrentUser.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Run", true);
		}

		/// <summary>
		/// The all-users Run key under HKLM; opening it writable needs rights over HKLM, which is
		/// why its only caller wraps everything in a catch-all.
		/// </summary>
		static RegistryKey OpenRunAtWindowsStartupAlluserRegistryKey()
		{
			return Registry.LocalMachine.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run", true);
		}

		/// <summary>
		/// A null result means the key does not exist yet, which the readers below treat as "value
		/// not set".
		/// </summary>
		static RegistryKey OpenClickShareInstallerRegistryKey(Boolean bWriteable)
		{
			return Registry.CurrentUser.OpenSubKey(kRegKeyClickShareInstaller, bWriteable);
		}
		static RegistryKey OpenClickShareInstallerAllusersRegistryKey(Boolean bWriteable)
		{
			return Registry.LocalMachine.OpenSubKey(kRegKeyClickShareInstaller, bWriteable);
		}

		/// <summary>
		/// CreateSubKey opens the key if it already exists and creates it otherwise, returning it
		/// writable.
		/// </summary>
		static RegistryKey CreateClickShareInstallerRegistryKey()
		{
			return Registry.CurrentUser.CreateSubKey(kRegKeyClickShareInstaller, true);
		}
		static RegistryKey CreateClickShareRegistryKey()
		{
			return Registry.CurrentUser.CreateSubKey(kRegKeyClickShare, true);
		}

		/// <summary>
		/// Each value under this key is one firewall rule stored as a string;
		/// RemoveFirewallRegistryValues matches rules by their text.
		/// </summary>
		static RegistryKey OpenServicesFirewallRegistryKey()
		{
			return Registry.LocalMachine.OpenSubKey(@"SYSTEM\ControlSet001\Services\SharedAccess\Parameters\FirewallPolicy\FirewallRules", true);
		}

		static RegistryKey OpenClickShareClientRegistryKey()
		{
			return Registry.CurrentUser.OpenSubKey(kRegKeyClickShare, /* writable */ true);
		}

		/// <summary>
		/// Tries the existing HKCU installer key first and creates it only when opening gives null.
		/// Returns true once the value is written, or logs and returns false when neither step
		/// yields a key.
		/// </summary>
		public static bool WriteClickShareInstallerRegistryValue(string regKey, string regValue)
        {
			bool bReturn = false;
			using (var clickShareInstallerKey = OpenClickShareInstallerRegistryKey(true))
			{
				if (clickShareInstallerKey != null)
				{
					clickShareInstallerKey.SetValue(regKey, regValue);
					bReturn = true;
				}
			}
			if (!bReturn)
			{
				//ClickShareLogin doesn't exist, have to create one
				using (var clickShareInstallerKey = CreateClickShareInstallerRegistryKey())
				{
					if (clickShareInstallerKey != null)
					{
						clickShareInstallerKey.SetValue(regKey, regValue);
						bReturn = true;
					}
					else
					{
						Log.Debug("Can not write RegKey: " + regKey);
					}
				}
			}
			return bReturn;
		}

		/// <summary>
		/// Same open-then-create sequence as the string overload; passing an int to SetValue stores
		/// a REG_DWORD rather than a string.
		/// </summary>
		private static bool WriteClickShareInstallerRegistryValue(string regKey, int regValue)
		{
            bool bReturn = false;
            using (var clickShareInstallerKey = OpenClickShareInstallerRegistryKey(true))
			{
				if (clickShareInstallerKey != null)
				{
					clickShareInstallerKey.SetValue(regKey, regValue);
					bReturn = true;
				}
			}
			if (!bReturn)
            {
				//ClickShareLogin doesn't exist, have to create one
				using (var clickShareInstallerKey = CreateClickShareInstallerRegistryKey())
				{
					if (clickShareInstallerKey != null)
					{
						clickShareInstallerKey.SetValue(regKey, regValue);
						bReturn = true;
					}
					else
					{
						Log.Debug("Can not write RegKey: " + regKey);
					}
				}
			}
			return bReturn;
		}

		/// <summary>
		/// Adds an HKLM Run entry with only " --minimized", unless a value named after the
		/// application already exists; an existing value is kept unchanged even if its path
		/// differs. Returns true in both cases. Any exception, such as no write access to HKLM, is
		/// logged and gives false.
		/// </summary>
		public static bool TryCreateAllusersRunAtWindowsStartupRegistryKey(this UpdateManager updateManager)
		{
			bool bResult = false;

			try
			{

				var appPath = Path.Combine(updateManager.RootAppDirectory, updateManager.ApplicationName + ".exe");
				var parameter = kParameterMinimized;

				using (var key = OpenRunAtWindowsStartupAlluserRegistryKey())
				{
					// Value names are compared exactly and case-sensitively with ApplicationName.
					foreach (string valueName in key.GetValueNames())
					{
						if (valueName == updateManager.ApplicationName)
						{
							bResult = true;
							break;
						}
					}

					if (!bResult)
					{
						key.SetValue(updateManager.ApplicationName, appPath + parameter);
						bResult = true;
					}
				}
			}catch(Exception ex)
			{
				Log.Debug("TryCreateAllusersRunAtWindowsStartupRegistryKey failed!!! " + ex.Message);
			}

			return bResult;
		}
		/// <summary>
		/// Unconditionally overwrites the per-user Run value. The command line points at the
		/// executable in the root app directory, not in a versioned app-* folder, and joining the
		/// two space-prefixed parameters with a further space gives e.g. "...\App.exe --minimized
		/// -launchedAutoRun".
		/// </summary>
		public static void CreateRunAtWindowsStartupRegistryKey(this UpdateManager updateManager)
		{
			var appPath = Path.Combine(updateManager.RootAppDirectory, updateManager.ApplicationName + ".exe");

            string parameter = kParameterMinimized + " " + kParameterLaunchedAutoRun;

			try
            {

                using (var key = OpenRunAtWindowsStartupRegistryKey())
				{				
					key.SetValue(updateManager.ApplicationName, appPath + parameter);				
				}
			}
			catch (Exception ex)
            {
				Log.Error("CreateRunAtWindowsStartupRegistryKey!!! " + ex.Message);
			}

		}

		/// <summary>
		/// Appends " --minimized" to an existing per-user Run value that lacks it and returns the
		/// text appended, or "" when nothing changed because the value is missing, empty or already
		/// contains the flag. Example: "C:\x\App.exe -launchedAutoRun" becomes "C:\x\App.exe
		/// -launchedAutoRun --minimized" and the method returns " --minimized". The Contains check
		/// is case-sensitive.
		/// </summary>
		public static string UpdateRunAtWindowsStartupRegistryKey(this UpdateManager updateManager)
		{
			var appPath = Path.Combine(updateManager.RootAppDirectory, updateManager.ApplicationName + ".exe");
			var parameter = "";
			using (var key = OpenRunAtWindowsStartupRegistryKey())
            {
				var registryValue = key.GetValue(updateManager.ApplicationName) as string;
                
				if (!string.IsNullOrEmpty(registryValue) && !registryValue.Contains(kParameterMinimized)) {
					parameter += kParameterMinimized;
				}

				if (!string.IsNullOrEmpty(parameter))
                {
					key.SetValue(updateManager.ApplicationName, registryValue + parameter);
				}
			}

			return parameter;
		}

		/// <summary>
		/// DeleteValue throws ArgumentException when the value is absent; that case is logged and
		/// not rethrown.
		/// </summary>
		private static void RemoveRunAtWindowsStartupRegistryKey(this UpdateManager updateManager)
		{		
			using (var key = OpenRunAtWindowsStartupRegistryKey())
			{
				try
				{
					key.DeleteValue(updateManager.ApplicationName);
				}
				catch (ArgumentException ex)
				{					
					Log.Error("RemoveRunAtWindowsStartupRegistryKey!!! " + ex.Message);
				}
			}
		}

		/// <summary>
		/// Uninstall cleanup in this fixed order. The firewall and HKLM steps catch only
		/// UnauthorizedAccessException and SecurityException (no write access to HKLM), so any
		/// other failure there stops the remaining steps.
		/// </summary>
		public static void RemoveRegistryKeys(this UpdateManager updateManager)
        {
			RemoveClickShareClientRegistryKey(updateManager);
			RemoveClickShareInstallerRegistryKey(updateManager);
			RemoveRunAtWindowsStartupRegistryKey(updateManager);
			RemoveFirewallRegistryValues(updateManager);
            RemoveClickShareInstallerAllusersRegistryValues(updateManager);
		}

		/// <summary>
		/// Passing false makes DeleteSubKeyTree a no-op rather than an error when the subkey is
		/// absent.
		/// </summary>
		private static void RemoveClickShareInstallerRegistryKey(this UpdateManager updateManager)
        {
			Registry.CurrentUser.DeleteSubKeyTree(kRegKeyClickShareInstaller, false);
		}

		/// <summary>
		/// Removes only these four values. The client key itself and its other values, such as
		/// calendar and update flags, stay in place; false suppresses the error for a value that is
		/// already gone.
		/// </summary>
		private static void RemoveClickShareClientRegistryKey(this UpdateManager updateManager)
        {
			using (var clickShareClientKey = OpenClickShareClientRegistryKey())
			{
				if (clickShareClientKey != null) {
					clickShareClientKey.DeleteValue("FirewallAlertCount", false);
					clickShareClientKey.DeleteValue("CalendarIntegrationCheck", false);
					clickShareClientKey.DeleteValue(kInstallDate, false);
					clickShareClientKey.DeleteValue(kCurrentVersion, false);
				}
			}
		}

		private static void RemoveFirewallRegistryValues(this UpdateManager updateManager)
		{
			try
			{
				using (var servicesKey = OpenServicesFirewallRegistryKey())
				{
					string rootAppDirectoryLower = updateManager.RootAppDirectory.ToLowerInvariant();
					var valueNames = servicesKey.GetValueNames();

					foreach (var valueName in valueNames)
					{
						// Non-string values become null through "as", and "== true" turns that
						// null into false, so they are skipped.
						if ((servicesKey.GetValue(valueName) as string)?.ToLowerInvariant().Contains(rootAppDirectoryLower) == true)
							servicesKey.DeleteValue(valueName);
					}
				}
			}
			catch (UnauthorizedAccessException ex)
			{
				Log.Debug(ex.Message ?? "");
			}
			catch (System.Security.SecurityException ex)
			{
				Log.Debug(ex.Message ?? "");
			}
		}

        /// <summary>
        /// for setup uninstall
        /// </summary>
        /// <param name="updateManager"></param>
		private static void RemoveClickShareInstallerAllusersRegistryValues(this UpdateManager updateManager)
		{
            try
            {
                Registry.LocalMachine.DeleteSubKeyTree(kRegKeyClickShareInstaller, false);
            }
            catch (UnauthorizedAccessException ex)
            {
                Log.Debug(ex.Message ?? "");
            }
            catch (System.Security.SecurityException ex)
            {
                Log.Debug(ex.Message ?? "");
            }
		}
        

		/// <summary>
		/// Fills both ref arguments from the HKCU installer key, where a missing value comes back
		/// as "". When the key itself is absent the arguments keep whatever the caller passed in. A
		/// path containing characters from GetInvalidPathChars is logged and reset to "", so
		/// callers can test both results with IsNullOrEmpty.
		/// </summary>
		public static void ReadRegistryNativeAppPath(ref string pathLastNativeApp, ref string pathInstallNativeApp)
		{
			//4.3.0.0 changed dir structure for easypresentation.exe
			//allow to specify easypresentation.exe in registry
			using (var clickShareKey = OpenClickShareInstallerRegistryKey(false))
			{
				if (clickShareKey != null)
				{
					//LastNativeAppPath: last update easypresentation.exe full path
					//NativeAppPath: running easypresentation.exe full path, which should be kept while updating
					pathLastNativeApp = clickShareKey.GetValue("LastNativeAppPath", "") as string;
					pathInstallNativeApp = clickShareKey.GetValue("NativeAppPath", "") as string;

					char[] invalid = Path.GetInvalidPathChars();
					if (pathLastNativeApp.IndexOfAny(invalid) != -1)
					{
						Log.Debug(pathLastNativeApp + " has illegal characters.");
						pathLastNativeApp = "";
					}
					if (pathInstallNativeApp.IndexOfAny(invalid) != -1)
					{
						Log.Debug(pathInstallNativeApp + " has illegal characters.");
						pathInstallNativeApp = "";
					}
				}
			}
		}

		public static string PrepareNativeExecuteFile(this UpdateManager updateManager, string nativeExeName)
		{
			//tempNativeApp: default current version easypresentation.exe in app-x.x.x.x
			//runNativeApp: parsed new easypresentation.exe if RegKey(NativeAppExePath) was set
			//sometimes, runNativeApp(current:tempNativeApp) exe may not in middle version while updating, find last version instead
			string tempNativeApp = Path.Combine(updateManager.GetShortcutsForExecutable(nativeExeName, ShortcutLocation.Desktop)[ShortcutLocation.Desktop].WorkingDirectory, nativeExeName);
			string runNativeApp = tempNativeApp;
			string lastNativeApp = "";
			string installNativeApp = "";
			ReadRegistryNativeAppPath(ref lastNativeApp, ref installNativeApp);
			bool updateNativeApp = false;
			bool updateRegistryValue = false;
			// Neither stored path is set: treated as a first run, so the registry will be written,
			// and the app-* folders are scanned for another live copy of the executable.
			if (string.IsNullOrEmpty(lastNativeApp) && string.IsNullOrEmpty(installNativeApp))
			{
				updateRegistryValue = true;
				//regkey is empty -- first run 4.3.0.0 or old version, confirm if tempNativeApp(current:default 4.3.0.0 new version dir) exist
				//find other running vesion from app-x.x.x.x folders
				string rootAppDirectory = updateManager.RootAppDirectory;
				foreach (var dir in Directory.EnumerateDirectories(rootAppDirectory, "app-*"))
				{
					string runAppPath = Path.Combine(dir, nativeExeName);
					string deadAppPath = Path.Combine(dir, ".dead");
					// A folder qualifies when its executable differs from the current one
					// (case-insensitive), it has no .dead marker and the executable exists; when
					// several qualify, the last one enumerated wins.
					if (string.Compare(runAppPath, tempNativeApp, true) != 0 && !File.Exists(deadAppPath) && File.Exists(runAppPath))
					{
						runNativeApp = runAppPath;
					}
				}
				// A different live copy was found, so the current executable must be copied over
				// it. Example: current root\app-2.0.0\x.exe, live root\app-1.0.0\x.exe gives
				// runNativeApp = the app-1.0.0 path and a copy is scheduled.
				if (string.Compare(runNativeApp, tempNativeApp, true) != 0)
				{
					//find old runnative exe while first run 4.3.0.0, need to update later
					updateNativeApp = true;
				}
			}
			else
			{
				// NativeAppPath is set but LastNativeAppPath is empty: only the registry values
				// are rewritten and nothing is copied.
				if (string.IsNullOrEmpty(lastNativeApp))
				{
					//updated from DE app directly
					updateRegistryValue = true;
				}
				else
				{
					//compare with last update native app
					if (string.Compare(lastNativeApp, tempNativeApp, true) != 0)
					{
						//update version and run-native-app dir
						updateRegistryValue = true;
						// LastNativeAppPath points at a different version than the current one, so
						// the executable is copied again and both values are rewritten.
						updateNativeApp = true;
					}
				}
			}
			
			Log.Info(string.Format("PrepareNativeExecuteFile: bUpdateNativeApp={0}, bUpdateRegValues={1}", updateNativeApp, updateRegistryValue));

			// A stored NativeAppPath overrides whatever the scan above chose as the copy
			// destination.
			if (!string.IsNullOrEmpty(installNativeApp))
			{
				runNativeApp = installNativeApp;
			}

			if (updateNativeApp)
			{
				// The registry is rewritten only if the copy succeeded; a failed copy resets the
				// flag to false. WebComponent is refreshed either way.
				updateRegistryValue = UpdateNativeApp(tempNativeApp, runNativeApp);
				UpdateWebComponent(tempNativeApp, runNativeApp);
			}

			// The destination must exist on disk. Otherwise both stored paths are cleared, so the
			// next call takes the first-run branch, and the current version's executable is
			// returned instead.
			if (File.Exists(runNativeApp))
			{
				if (updateRegistryValue)
				{
					//write run easypresentation.exe path to HKCU
					if (string.IsNullOrEmpty(installNativeApp))
					{
						// NativeAppPath is written only when it was empty, so a stored destination
						// is never replaced here; LastNativeAppPath always records the current
						// version's executable.
						WriteClickShareInstallerRegistryValue("NativeAppPath", runNativeApp);
					}
					WriteClickShareInstallerRegistryValue("LastNativeAppPath", tempNativeApp);

				}
				if (updateRegistryValue)
				{
					// Runs after both values are written, because DeleteExpiredVersion reads them
					// back from the registry to decide which folders to keep.
					DeleteExpiredVersion(updateManager, nativeExeName);
				}
				return runNativeApp;
			}
			else
			{
				Log.Debug(runNativeApp + " does not exist.");
				WriteClickShareInstallerRegistryValue("NativeAppPath", "");
				WriteClickShareInstallerRegistryValue("LastNativeAppPath", "");
				return tempNativeApp;
			}
		}

		/// <summary>
		/// Returns the stored NativeAppPath as is, without checking that the file exists. Otherwise
		/// it records the current version's executable as both stored paths when it exists, or
		/// returns "" when it does not.
		/// </summary>
		public static string PrepareCurrentNativeExecuteFile(this UpdateManager updateManager, string nativeExeName)
		{
			string runNativeApp = Path.Combine(updateManager.GetShortcutsForExecutable(nativeExeName, ShortcutLocation.Desktop)[ShortcutLocation.Desktop].WorkingDirectory, nativeExeName);
			string lastNativeApp = "";
			string installNativeApp = "";
			ReadRegistryNativeAppPath(ref lastNativeApp, ref installNativeApp);
			if (!string.IsNullOrEmpty(installNativeApp))
			{
				return installNativeApp;
			}
			else if (File.Exists(runNativeApp))
			{
				WriteClickShareInstallerRegistryValue("NativeAppPath", runNativeApp);
				WriteClickShareInstallerRegistryValue("LastNativeAppPath", runNativeApp);
			}
			else
			{
				runNativeApp = "";
			}
			return runNativeApp;
		}

		/// <summary>
		/// Copies the current executable over the destination, overwriting it. The .dead marker in
		/// the destination folder is deleted first, so that folder is no longer skipped by the scan
		/// in PrepareNativeExecuteFile. Returns false after logging IO, access or argument errors;
		/// other exceptions propagate to the caller.
		/// </summary>
		private static bool UpdateNativeApp(string pathTempNativeApp, string pathRunNativeApp)
		{
			Log.Info("Copy " + pathTempNativeApp + " to " + pathRunNativeApp);
			try
			{
				string dir = Path.GetDirectoryName(pathRunNativeApp);
				// remove dead file if exist
				string sourceDeadPath = Path.Combine(dir, ".dead");
				if (File.Exists(sourceDeadPath))
				{
					File.Delete(sourceDeadPath);
				}
				//copy to run path
				if (!Directory.Exists(dir))
				{
					Directory.CreateDirectory(dir);
				}
				File.Copy(pathTempNativeApp, pathRunNativeApp, true);
				//successfully updated native app
				return true;
			}
			catch (IOException ioException)
			{
				Log.Error("Copy to run path failed: " + ioException.Message, ioException);
				return false;
			}
			catch (UnauthorizedAccessException accessException)
			{
				Log.Error("Copy to run path failed: " + accessException.Message, accessException);
				return false;
			}
			catch (ArgumentException argException)
			{
				Log.Error("Copy to run path failed: " + argException.Message, argException);
				return false;
			}
		}

		/// <summary>
		/// Marks old version folders rather than deleting them: every app-* folder whose executable
		/// path matches neither stored path gets an empty .dead file. Nothing is marked unless both
		/// values are non-empty. Matching compares full paths case-insensitively, so the stored
		/// values must have the same Path.Combine(folder, name) shape. Only IOException is caught.
		/// </summary>
		private static void DeleteExpiredVersion(this UpdateManager updateManager, string nativeExeName)
		{
			//try to clean up other running exe files in folder app-x.x.x.x except last registry RegKey(LastNativeAppPath) and current RegKey(NativeAppPath)
			//some reasons may retain expired files after update version, force to remove
			try
			{
				string lastNativeApp = "";
				string runNativeApp = "";
				using (var clickShareKey = OpenClickShareInstallerRegistryKey(false))
				{
					if (clickShareKey != null)
					{
						lastNativeApp = clickShareKey.GetValue("LastNativeAppPath", "") as string;
						runNativeApp = clickShareKey.GetValue("NativeAppPath", "") as string;
					}
				}

				if (!string.IsNullOrEmpty(lastNativeApp) && !string.IsNullOrEmpty(runNativeApp))
				{
					// remove old versions, keep runNativeApp
					List<string> deleteVersions = new List<string>();
					string rootDir = updateManager.RootAppDirectory;
					foreach (var dir in Directory.EnumerateDirectories(rootDir, "app-*"))
					{
						string appExe = Path.Combine(dir, nativeExeName);
						if (string.Compare(appExe, lastNativeApp, true) != 0 && string.Compare(appExe, runNativeApp, true) != 0)
						{
							deleteVersions.Add(dir);
						}
					}
					foreach (var dir in deleteVersions)
					{
						File.WriteAllText(Path.Combine(dir, ".dead"), "");
					}
				}
			}
			catch (IOException ioExc)
			{
				Log.Debug("Delete expired version failed: " + ioExc.Message);
			}
		}

		/// <summary>
		/// Replaces the destination's WebComponent folder with a fresh copy from the source
		/// executable's folder. PrepareNativeExecuteFile passes the current version's executable as
		/// the first argument. Any destination path containing "current" (case-sensitive substring)
		/// skips the copy, and every exception is logged as a warning.
		/// </summary>
		public static void UpdateWebComponent(string lastNativeApp, string runningNativeApp)
		{
			try
			{
                if (runningNativeApp.Contains("current"))
                {
                    Log.Info("'current' folder found, updating web component is unnecessary!");
                    return;
                }

                string lastDir = Path.GetDirectoryName(lastNativeApp);
                string runDir = Path.GetDirectoryName(runningNativeApp);
                Log.Info("UpdateWebComponent: Copy " + lastDir + " to " + runDir);
				//copy to run path
				if (Directory.Exists(runDir + @"\WebComponent"))
				{
					// The old folder is removed before copying, so files that no longer exist in
					// the source do not survive in the destination.
					Utility.DeleteDirectoryAndFiles(runDir + @"\WebComponent");
				}
                Utility.CopyDirectory(lastDir + @"\WebComponent", runDir + @"\WebComponent", true);
			}
            catch (Exception ex)
            {
                Log.Warn("Copy web component failed!. " + ex.Message);
            }						
		}

		/// <summary>
		/// One-time migration for the client key, guarded by the CalendarIntegrationImprovement
		/// marker value. When the marker exists the method returns at once; otherwise a present
		/// CalendarMultiAccount value is reset to "false" and the marker is written as "done", so
		/// later calls do nothing.
		/// </summary>
		public static void CalendarIntegrationRegistryKeyUpdate()
		{
			bool bMultiAccountFound = false;

			using (var keyClickShare = OpenClickShareClientRegistryKey())
			{
				if (keyClickShare == null)
				{
					Log.Warn("ClickShareClientRegistryKey is not existed!");
					return;
				}

				foreach (string valueName in keyClickShare.GetValueNames())
				{
					if (valueName == kCalendarImprovement)
					{
						//update is done
						Log.Info("Registry key 'CalendarIntegrationImprovment' is done!");
						// The return happens as soon as the marker name is seen, even if
						// CalendarMultiAccount was already found earlier in the enumeration.
						return;
					}
					else if (valueName == kCalendarMultiAccount)
					{
						Log.Info("Registry key 'CalendarMultiAccount' is found!");
						bMultiAccountFound = true;
					}
				}

				if (bMultiAccountFound)
				{
					//reset registry key 'CalendarMultiAccount', clean up for new version installed
					keyClickShare.SetValue(kCalendarMultiAccount, "false");
					Log.Info("Registry key 'CalendarMultiAccount' is set as false!");
				}

				keyClickShare.SetValue(kCalendarImprovement, "done");
				Log.Info("Registry key 'CalendarIntegrationImprovment' is done!");
			}
		}


		/// <summary>
		/// Applies the HKLM admin calendar setting to HKCU once per HKLM InstallDate. The date is
		/// used as a stamp: when it differs from the HKCU stamp, the stamp and CurrentVersion are
		/// updated and CalendarIntegration is set to "true" only if the admin value is exactly
		/// "true", else "false". The method does nothing when the HKLM installer key is absent.
		/// Keys declared with "using var" are disposed when the method returns.
		/// </summary>
		public static void CalendarIntegrationChangedByAdminCheck(string currentVersion)
		{
			string calendarIntegrationEnabled = "";    //HKLM: string CalendarIntegrationEnabledByAdmin, 'true' if calendar integration is enabled by admin
			string installDate = "";                   //HKLM: string InstallDate, e.g: 2013/11/19_15:48:27

			using var keyAll = OpenClickShareInstallerAllusersRegistryKey(false);
			if (keyAll == null)
            {
				//App is installed with setup.exe
				Log.Info("CalendarIntegrationChangedByAdminCheck is passed, app is installed with setup.exe");
				return;
            }

			installDate = keyAll.GetValue(kInstallDate, "") as string;
			calendarIntegrationEnabled = keyAll.GetValue(kCalendarIntegrationEnabledByAdmin, "") as string;

			string calendarAdminChanged = "";
			using var keyHKCU = OpenClickShareClientRegistryKey();
			if (keyHKCU == null)
			{
				//registry key doesn't exist
				//new client installation
				//create one for recording if admin toggle calendar integration after it
				using var keyCreate = CreateClickShareRegistryKey();
				// A newly created client key gets no values on this run; its stamp stays empty, so
				// the next call sees a difference and applies the admin setting.
				if (keyCreate == null)
				{
					Log.Warn("ClickShareClientRegistryKey cannot be created!");
					return;
				}
			}
            else
			{
				calendarAdminChanged = keyHKCU.GetValue(kCalendarIntegrationChangedByAdminTimestamp, "") as string;

				//check installation timestamp in hkcu, 'InstallDate'
				if (installDate != calendarAdminChanged)
				{
					//client installation change, due to version update or uninstall/install
					keyHKCU.SetValue(kCalendarIntegrationChangedByAdminTimestamp, installDate);
					keyHKCU.SetValue(kCurrentVersion, currentVersion);

					//user switched calendar integration in admin dashboard
					if (!string.IsNullOrEmpty(calendarIntegrationEnabled) && calendarIntegrationEnabled == "true")
					{
						keyHKCU.SetValue(kCalendarIntegrationKey, "true");
						Log.Info("CalendarIntegration is switched on now!");
					}
					else
					{
						keyHKCU.SetValue(kCalendarIntegrationKey, "false");
						Log.Info("CalendarIntegration is switched off now!");
					}
				}
			}

			Log.Info("CalendarIntegrationChangedByAdminCheck done!");
		}
		/// <summary>
		/// Opens the HKCU client key, creating it if needed. When overwrite is false an existing
		/// InstallDate is kept. Otherwise the local time is stored in the "MM/dd/yyyy_HH:mm:ss"
		/// pattern; "/" and ":" in a .NET custom format are the culture's date and time separators,
		/// so the exact text can vary by culture.
		/// </summary>
		public static void SetupInstallDate(this UpdateManager updateManager, bool overwrite)
		{
			Log.Info("SetupInstallDate.");
			var keyHKCU = OpenClickShareClientRegistryKey();
			if (keyHKCU == null)
			{
				//registry key doesn't exist
				keyHKCU = CreateClickShareRegistryKey();

				if (keyHKCU == null)
				{
					Log.Warn("ClickShareClientRegistryKey cannot be created!");
					return;
				}
			}
			using (keyHKCU)
			{
				if (!overwrite)
				{
					//Check install date registry key
					foreach (string valueName in keyHKCU.GetValueNames())
					{
						if (valueName == kInstallDate)
						{
							Log.Info("HKCU InstallDate found.");
							return;
						}
					}
				}

				string installDate = DateTime.Now.ToString("MM/dd/yyyy_HH:mm:ss");
				keyHKCU.SetValue(kInstallDate, installDate);
				Log.Info("Install DateTime: " + installDate);
			}
		}
		/// <summary>
		/// Switches calendar integration off once per version: it does nothing when the stored
		/// CurrentVersion already equals currentVersion, and otherwise (also for a newly created
		/// key) writes CalendarIntegration "false" and the version.
		/// CalendarIntegrationChangedByAdminCheck also writes CurrentVersion, so if it has already
		/// recorded this version, this method leaves its setting in place.
		/// </summary>
		public static void DisableCalendarIntegrationAfterVersionUpdate(string currentVersion)
		{
			var keyHKCU = OpenClickShareClientRegistryKey();
			if (keyHKCU == null)
			{
				//registry key doesn't exist
				keyHKCU = CreateClickShareRegistryKey();
				if (keyHKCU == null)
				{
					Log.Warn("ClickShareClientRegistryKey cannot be created!");
					return;
				}
			}
			else
			{
				if (keyHKCU.GetValue(kCurrentVersion, "") as string == currentVersion)
				{
					//update is done
					keyHKCU.Dispose();
					Log.Info("Registry key 'CalendarIntegrationCheck' is done!");
					return;
				}
			}

			using (keyHKCU)
			{
				//set calendar integration after version update
				keyHKCU.SetValue(kCalendarIntegrationKey, "false");
				keyHKCU.SetValue(kCurrentVersion, currentVersion);
				Log.Info("CalendarIntegration is switched off now!");
			}

			Log.Info("DisableCalendarIntegrationAfterVersionUpdate done!");
		}
		/// <summary>
		/// Writes the flag only into an existing client key; the key is never created here.
		/// </summary>
		public static void SetUpdateAppRegistryKey()
		{
			using (var keyClickShare = OpenClickShareClientRegistryKey())
			{
				if (keyClickShare == null)
				{
					Log.Warn("ClickShareClientRegistryKey is not existed!");
					return;
				}

				keyClickShare.SetValue(kUpdateApp, "true");
				Log.Info("Registry key 'UpdateApp' is true!");
			}
		}
		/// <summary>
		/// Any non-empty string counts as set, including "false"; a missing key or value gives
		/// false.
		/// </summary>
		public static bool GetUpdateAppRegistryKey()
		{
			using (var keyClickShare = OpenClickShareClientRegistryKey())
			{
				if (keyClickShare == null)
				{
					Log.Warn("ClickShareClientRegistryKey is not existed!");
					return false;
				}

				var updateAppKey = keyClickShare.GetValue(kUpdateApp, "") as string;
				if (string.IsNullOrEmpty(updateAppKey))
				{
					Log.Info("Registry key 'UpdateApp' cannot be found!");
					return false;
				}
				Log.Info("Registry key 'UpdateApp' is true!");
				return true;
			}
		}
		/// <summary>
		/// false makes the delete a no-op when the value is already absent.
		/// </summary>
		public static void RemoveUpdateAppRegistryKey()
		{
			using (var keyClickShare = OpenClickShareClientRegistryKey())
			{
				if (keyClickShare == null)
				{
					Log.Warn("ClickShareClientRegistryKey is not existed!");
					return;
				}

				keyClickShare.DeleteValue(kUpdateApp, false);
				Log.Info("Registry key 'UpdateApp' is removed!");
			}
		}

		public static void SetUpdateFolderRegistryKey()
		{
			using (var keyClickShare = OpenClickShareClientRegistryKey())
			{
				if (keyClickShare == null)
                {
                    Log.Warn("ClickShareClientRegistryKey is not existed!");
                    return;
                }

				keyClickShare.SetValue(kUpdateFolder, "true");
				Log.Info("Registry key 'UpdateFolder' is true!");
			}
		}
		/// <summary>
		/// The opposite of the UpdateApp reader: a missing value defaults to "false", and only
		/// "false" in any letter case means unset, so every other string counts as set.
		/// </summary>
		public static bool GetUpdateFolderRegistryKey()
		{
			using (var keyClickShare = OpenClickShareClientRegistryKey())
			{
				if (keyClickShare == null)
				{
					Log.Warn("ClickShareClientRegistryKey is not existed!");
					return false;
				}

				var updateFolderKey = keyClickShare.GetValue(kUpdateFolder, "false") as string;
				
				if (string.Equals(updateFolderKey, "false", StringComparison.OrdinalIgnoreCase))
				{
					Log.Info("Registry key 'UpdateFolder' cannot be found!");
					return false;
				}
				Log.Info("Registry key 'UpdateFolder' is true!");
				return true;
			}
		}
		/// <summary>
		/// Deletes only when a non-empty string value is present, so the DeleteValue call without
		/// the throwOnMissing flag is not reached for an absent value.
		/// </summary>
		public static void RemoveUpdateFolderRegistryKey()
		{
			using (var keyClickShare = OpenClickShareClientRegistryKey())
			{
				if (keyClickShare == null)
				{
					Log.Warn("ClickShareClientRegistryKey is not existed!");
					return;
				}

				var updateFolderKey = keyClickShare.GetValue(kUpdateFolder, "") as string;

				if (!string.IsNullOrEmpty(updateFolderKey))
                {
                    keyClickShare.DeleteValue(kUpdateFolder);
                    Log.Info("Registry key 'UpdateFolder' is removed!");
                }
			}
		}

		/// <summary>
		/// Returns true unless the HKCU installer value is exactly "false"; a missing key, missing
		/// value or any other text all give true.
		/// </summary>
		public static bool hasBeenForceSetupInstalled()
        {
            using (var installer = OpenClickShareInstallerRegistryKey(false))
            {
                var forceSetupInstallKey = installer?.GetValue(kForceSetupInstall) as string;

                if (!string.IsNullOrEmpty(forceSetupInstallKey) && forceSetupInstallKey == "false")
                {                    
                    return false;
                }
                else
                {                
                    return true;
                }
            }
        }

		/// <summary>
		/// Writes "false" only into an existing HKCU installer key and never creates it.
		/// </summary>
		public static void resetShowAppAfterInstall()
		{
			using (var keyClickShare = OpenClickShareInstallerRegistryKey(true))
			{
				if (keyClickShare == null)
				{
					Log.Warn("ClickShareInstallerRegistryKey is not existed!");
					return;
				}

				keyClickShare.SetValue(kShowAppAfterInstall, "false");
				Log.Info("Registry key 'showAppAfterInstall' is false!");
			}
		}

		/// <summary>
		/// Opposite default to hasBeenForceSetupInstalled: true only for exactly "true"; missing or
		/// any other text gives false.
		/// </summary>
		public static bool hasShowAppAfterInstall()
		{
			using (var installer = OpenClickShareInstallerRegistryKey(false))
			{
				var showAppKey = installer?.GetValue(kShowAppAfterInstall) as string;

				if (!string.IsNullOrEmpty(showAppKey) && showAppKey == "true")
				{
					return true;
				}
				else
				{
					return false;
				}
			}
		}

		/// <summary>
		/// Read from the HKLM installer key; "" when the key or value is missing or empty.
		/// </summary>
		public static string getSetupFilePath()
		{
			using (var installerAll = OpenClickShareInstallerAllusersRegistryKey(false))
			{
				var setPathKey = installerAll?.GetValue(kSetupFilePath) as string;

				if (!string.IsNullOrEmpty(setPathKey))
				{
					return setPathKey;
				}
				else
				{
					return "";
				}
			}
		}

		/// <summary>
		/// Unsent launch type, HTTP error code and HTTP error content each follow the same
		/// set/get/remove pattern on the client key. Set needs an existing key, get returns "" when
		/// the key or value is missing, and remove deletes only a non-empty string value.
		/// </summary>
		public static void SetUnsentLaunchTypeKey(string launchType)
		{
			using (var keyClickShare = OpenClickShareClientRegistryKey())
			{
				if (keyClickShare == null)
				{
					Log.Warn("UnsentLaunchTypeKey is not existed!");
					return;
				}

				keyClickShare.SetValue(kUnsentLaunchType, launchType);
				Log.Info("Registry key 'UnsentLaunchTypeKey' is " + launchType);
			}
		}

		/// <summary>
		/// Client stays null when the key is absent; the null-conditional call then yields null and
		/// the method returns "".
		/// </summary>
		public static string GetUnsentLaunchTypeKey()
		{
			using (var Client = OpenClickShareClientRegistryKey())
			{
				var unsentLaunchType = Client?.GetValue(kUnsentLaunchType) as string;

				if (!string.IsNullOrEmpty(unsentLaunchType))
				{
					return unsentLaunchType;
				}
				else
				{
					return "";
				}
			}
		}

		public static void RemoveUnsentLaunchTypeKey()
		{
			using (var keyClickShare = OpenClickShareClientRegistryKey())
			{
				if (keyClickShare == null)
				{
					Log.Warn("ClickShareClientRegistryKey is not existed!");
					return;
				}

				var unsentLaunchTypeKey = keyClickShare.GetValue(kUnsentLaunchType, "") as string;

				if (!string.IsNullOrEmpty(unsentLaunchTypeKey))
				{
					keyClickShare.DeleteValue(kUnsentLaunchType);
					Log.Info("Registry key 'kUnsentLaunchType' is removed!");
				}
			}
		}

		/// <summary>
		/// Stores the code as a string value, not a number.
		/// </summary>
		public static void SetUnsentHttpErrorCode(string unsentHttpErrorCode)
		{
			using (var keyClickShare = OpenClickShareClientRegistryKey())
			{
				if (keyClickShare == null)
				{
					Log.Warn("UnsentHttpErrorCodeKey is not existed!");
					return;
				}

				keyClickShare.SetValue(kUnsentHttpErrorCode, unsentHttpErrorCode);
				Log.Info("Registry key 'UnsentHttpErrorCode' is " + unsentHttpErrorCode);
			}
		}

		public static string GetUnsentHttpErrorCode()
		{
			using (var Client = OpenClickShareClientRegistryKey())
			{
				var unsentHttpErrorCode = Client?.GetValue(kUnsentHttpErrorCode) as string;

				if (!string.IsNullOrEmpty(unsentHttpErrorCode))
				{
					return unsentHttpErrorCode;
				}
				else
				{
					return "";
				}
			}
		}

		public static void RemoveUnsentHttpErrorCode()
		{
			using (var keyClickShare = OpenClickShareClientRegistryKey())
			{
				if (keyClickShare == null)
				{
					Log.Warn("ClickShareClientRegistryKey is not existed!");
					return;
				}

				var unsentHttpErrorCodeKey = keyClickShare.GetValue(kUnsentHttpErrorCode, "") as string;

				if (!string.IsNullOrEmpty(unsentHttpErrorCodeKey))
				{
					keyClickShare.DeleteValue(kUnsentHttpErrorCode);
					Log.Info("Registry key 'kUnsentHttpErrorCode' is removed!");
				}
			}
		}

		/// <summary>
		/// The whole content is also written to the info log.
		/// </summary>
		public static void SetUnsentHttpErrorContent(string unsentHttpErrorContent)
		{
			using (var keyClickShare = OpenClickShareClientRegistryKey())
			{
				if (keyClickShare == null)
				{
					Log.Warn("UnsentHttpErrorContentKey is not existed!");
					return;
				}

				keyClickShare.SetValue(kUnsentHttpErrorContent, unsentHttpErrorContent);
				Log.Info("Registry key 'UnsentHttpErrorContent' is " + unsentHttpErrorContent);
			}
		}

		public static string GetUnsentHttpErrorContent()
		{
			using (var Client = OpenClickShareClientRegistryKey())
			{
				var unsentHttpErrorContent = Client?.GetValue(kUnsentHttpErrorContent) as string;

				if (!string.IsNullOrEmpty(unsentHttpErrorContent))
				{
					return unsentHttpErrorContent;
				}
				else
				{
					return "";
				}
			}
		}

		public static void RemoveUnsentHttpErrorContent()
		{
			using (var keyClickShare = OpenClickShareClientRegistryKey())
			{
				if (keyClickShare == null)
				{
					Log.Warn("ClickShareClientRegistryKey is not existed!");
					return;
				}

				var unsentHttpErrorContentKey = keyClickShare.GetValue(kUnsentHttpErrorContent, "") as string;

				if (!string.IsNullOrEmpty(unsentHttpErrorContentKey))
				{
					keyClickShare.DeleteValue(kUnsentHttpErrorContent);
					Log.Info("Registry key 'kUnsentHttpErrorContent' is removed!");
				}
			}
		}

		/// <summary>
		/// Repoints an existing shortcut file at the root-level executable. Example: old target
		/// root\app-1.2.0\x.exe becomes root\x.exe, with the working directory set to the current
		/// release's folder. Only Save failures are caught; errors while loading releases or the
		/// shortcut reach the caller, where they are logged.
		/// </summary>
		private static void UpdateAppLink(this UpdateManager updateManager, string pathShortcut, string exeName)
		{
			var rootAppDirectory = updateManager.RootAppDirectory;
			var releases = Utility.LoadLocalReleases(rootAppDirectory);
			var currentRelease = Utility.FindCurrentVersion(releases);
			// The current release is found in the local releases list of the root directory, and
			// its app folder supplies the working directory.
			var target = Path.Combine(Utility.AppDirForRelease(Log, rootAppDirectory, currentRelease), exeName);
			var shortcut = new ShellLink(pathShortcut);

			Log.Info("Processing shortcut '" + shortcut.ShortCutFile + "'");

			var oldTarget = Environment.ExpandEnvironmentVariables(shortcut.Target);
			Log.Info("Old shortcut target: '" + oldTarget + "'");

			// Keeps only the file name of the old target, so the shortcut survives later updates
			// that replace versioned folders.
			string newTarget = Path.Combine(rootAppDirectory, Path.GetFileName(shortcut.Target));
			Log.Info("New shortcut target: '" + newTarget + "'");

			shortcut.Target = newTarget;
			shortcut.WorkingDirectory = Path.GetDirectoryName(target);
			shortcut.IconPath = newTarget; // NB: We always want to use a consistent icon for desktop icons so it doesn't change on updates
			shortcut.IconIndex = 0;

			try
			{
				shortcut.Save();
				Log.Info("Finished shortcut successfully");
			}
			catch (Exception ex)
			{
				Log.Error("UpdateAppLink ERROR: " + ex.Message, ex);
			}
		}
		/// <summary>
		/// Creates a new shortcut file to root\exeName, with the current release's folder as
		/// working directory and the description read from that release's package in the packages
		/// directory. Every exception is logged and not rethrown, so no file is written on failure.
		/// </summary>
		private static void CreateAppLink(this UpdateManager updateManager, string pathShortcut, string exeName)
		{
			var rootAppDirectory = updateManager.RootAppDirectory;
			var releases = Utility.LoadLocalReleases(rootAppDirectory);
			var currentRelease = Utility.FindCurrentVersion(releases);
			var target = Path.Combine(Utility.AppDirForRelease(Log, rootAppDirectory, currentRelease), exeName);

			try
			{
				var packagesDir = Utility.PackageDirectoryForAppDir(rootAppDirectory);
				var zipPath = Path.Combine(packagesDir, currentRelease.Filename);
				var zpkg = new ZipPackage(zipPath);
				var updatePath = Path.Combine(rootAppDirectory, exeName);
								
				var sl = new ShellLink
				{
					Target = updatePath,
					IconPath = updatePath,
					IconIndex = 0,
					WorkingDirectory = Path.GetDirectoryName(target),
					Description = zpkg.Description,
				};

				// Every ".exe" in the name is removed, not only the extension, and so is every
				// space. For example, "Click Share.exe" becomes "ClickShare".
				var exeId = exeName.Replace(".exe", "").Replace(" ", "");
				var packageId = zpkg.Id.Replace(" ", "");

				// Example: package id "My App" and exe "My App.exe" give
				// "com.squirrel.MyApp.MyApp".
				var squirrelAumId = string.Format("com.squirrel.{0}.{1}", packageId, exeId);
				// A name-based GUID hashed from the AppUserModelId, so the same package and exe
				// always produce the same toast activator CLSID.
				var id = Utility.CreateGuidFromHash(Encoding.UTF8.GetBytes(squirrelAumId), Utility.IsoOidNamespace);

				sl.SetAppUserModelId(squirrelAumId);
				sl.SetToastActivatorCLSID(id.ToString());

				Log.Info("Save Shortcut: (target " + sl.Target + ", workingDir " + sl.WorkingDirectory + ", toastActivatorCSLID " + id.ToString() + ")");
				sl.Save(pathShortcut);
			}
			catch (Exception ex)
			{
				Log.Error("CreateAppLink ERROR: " + ex.Message);
			}
		}
		
		/// <summary>
		/// Builds Start menu\Programs\&lt;folder&gt;\&lt;lnk&gt; for the current user. With
		/// updateOnly it rewrites the existing shortcut through UpdateAppLink; otherwise it ensures
		/// the folder exists, deletes any old file and creates a new one through CreateAppLink.
		/// Only IOException is caught here; the public wrapper catches the rest.
		/// </summary>
		private static void CreateStartMenuShortcutsForExecutable(this UpdateManager updateManager, string exeName, bool updateOnly)
		{
			var specialDirectory = Environment.SpecialFolder.StartMenu;

			string shortcutDir = "";
			string shortCutFile = "";
			try
			{
				shortcutDir = Path.Combine(Environment.GetFolderPath(specialDirectory), "Programs", kCurrentProgramFolder);
				shortCutFile = Path.Combine(shortcutDir, kClickShareLnk);
			}
			catch (Exception e)
			{
				Log.Error("Get Startmenu Failed!!! " + e.Message);
				shortcutDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.StartMenu), "Programs", kCurrentProgramFolder);
				shortCutFile = Path.Combine(shortcutDir, kClickShareLnk);
			}

			try
			{
				if (updateOnly)
				{
					if (!File.Exists(shortCutFile))
					{
						//use origin startmenu folder
						shortcutDir = Path.Combine(Environment.GetFolderPath(specialDirectory), "Programs", kCurrentProgramFolder);
						shortCutFile = Path.Combine(shortcutDir, kClickShareLnk);
					}

					UpdateAppLink(updateManager, shortCutFile, exeName);
				}
				else
				{
					if (!Directory.Exists(shortcutDir))
					{
						Directory.CreateDirectory(shortcutDir);
					}
					// File.Delete does not throw for a missing file, so this also works on a first
					// install.
					File.Delete(shortCutFile);

					//just change from Desktop to startmenu, CreateShortcutsForExecutable is easy-to-use
					CreateAppLink(updateManager, shortCutFile, exeName);
				}
			}
			catch (System.IO.IOException ex)
			{
				Log.Error("Can't write shortcut: " + shortCutFile + " ERROR: " + ex.Message);
			}
		}

		/// <summary>
		/// Deletes the desktop shortcut by the fixed shortcut file name only; a file that is in use
		/// is logged and left in place.
		/// </summary>
		private static void RemoveDesktopShortcutsForExecutable(this UpdateManager updateManager, string exeName)
		{
			string shortCutFile = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), kClickShareLnk);
			try
			{
				if (File.Exists(shortCutFile))
				{
					File.Delete(shortCutFile);
				}
			}
			catch (System.IO.IOException exDesktop)
			{
				//can't remove the file if it is in use
				Log.Error("Remove desktop shortcut ERROR: " + exDesktop.Message);
			}
		}

		/// <summary>
		/// Deletes the shortcut, then its folder. A non-recursive Directory.Delete throws
		/// IOException if other files remain, which is logged after the shortcut itself is already
		/// gone; nothing is touched when the shortcut is missing.
		/// </summary>
		private static void RemoveStartMenuShortcutsForExecutable(this UpdateManager updateManager, string exeName)
		{
			try
			{
				string shortcutDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.StartMenu), "Programs", kCurrentProgramFolder);
				string shortCutFile = Path.Combine(shortcutDir, kClickShareLnk);
				if (File.Exists(shortCutFile))
				{
					File.Delete(shortCutFile);
					Directory.Delete(shortcutDir);
				}
			}
			catch (System.IO.IOException exStartMenu)
			{
				//can't remove the file if it is in use
				Log.Error("Remove start menu shortcut ERROR: " + exStartMenu.Message);
			}
		}
		/// <summary>
		/// Catches every exception so that shortcut problems never stop the caller's install or
		/// update.
		/// </summary>
		public static void CreateShortcutForClickShareClient(this UpdateManager updateManager, string exeName, bool updateOnly)
		{
			//create shortcut for start menu
			try
            {
				updateManager.CreateStartMenuShortcutsForExecutable(exeName, updateOnly);
			}
			catch ( Exception ex)
            {
				Log.Error("CreateStartMenuShortcutsForExecutable failed!!! " + ex.Message);
			}
		}

        
		/// <summary>
		/// The executable name is the file name of the entry assembly. Desktop removal runs before
		/// Start menu removal, and each handles its own IO errors, so one failing does not stop the
		/// other.
		/// </summary>
		public static void RemoveShortcutForClickShareClient(this UpdateManager updateManager)
		{
			//remove shortcuts for desktop and start menu

			var exeName = Path.GetFileName(Assembly.GetEntryAssembly().Location);

			updateManager.RemoveDesktopShortcutsForExecutable(exeName);
			updateManager.RemoveStartMenuShortcutsForExecutable(exeName);

		}
	}
}
