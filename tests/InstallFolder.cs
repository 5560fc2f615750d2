/*
 * The constructor wipes registry state a test could inherit, makes an empty packages folder under
 * a fresh temporary root and moves the working directory there; Dispose moves back and deletes the
 * root. Release and App lay out releases and app folders on demand, and Value and Set read and
 * write single registry strings for the assertions.
 */
using Microsoft.Win32;
using NuGet;
using Squirrel;
using System;
using System.IO;

namespace ClickShare.Helpers.Tests
{
	/// <summary>
	/// Set-up shared by the tests: a temporary install root laid out as Squirrel lays it out, the registry keys that
	/// Windows owns, and none of the keys the code writes.
	/// </summary>
	sealed class InstallFolder : IDisposable
	{
		/// <summary>
		/// The folder and registry values use AppName, while the package and its RELEASES lines use
		/// PackageId, so the shortcut test can tell which one ends up in the AppUserModelId.
		/// </summary>
		public const string AppName = "Melvo";
		public const string PackageId = "MelvoApp";
		public const string Helper = "Helper.exe";
		public const string RunKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Run";
		public const string FirewallKey = @"SYSTEM\ControlSet001\Services\SharedAccess\Parameters\FirewallPolicy\FirewallRules";
		public const string ClientKey = @"SOFTWARE\Melvorix\ClickShare Client";
		public const string InstallerKey = @"SOFTWARE\Melvorix\ClickShare Installer";

		/// <summary>
		/// Read at construction, before the constructor moves into Root, so Dispose can restore it.
		/// </summary>
		readonly string previousDirectory = Environment.CurrentDirectory;

		public InstallFolder()
		{
			// With false, DeleteSubKeyTree passes over an absent key; the firewall key is then
			// recreated empty, so it holds only rules a test adds.
			Registry.CurrentUser.DeleteSubKeyTree(@"SOFTWARE\Melvorix", false);
			Registry.LocalMachine.DeleteSubKeyTree(@"SOFTWARE\Melvorix", false);
			Registry.LocalMachine.DeleteSubKeyTree(FirewallKey, false);
			Registry.LocalMachine.CreateSubKey(FirewallKey).Dispose();
			// CreateSubKey opens the Run key or makes it, so the DeleteValue, which is silent when
			// the value is absent, always has a key to work on.
			foreach (var run in new[] { Registry.CurrentUser.CreateSubKey(RunKey), Registry.LocalMachine.CreateSubKey(RunKey) })
			{
				using (run) run.DeleteValue(AppName, false);
			}

			Root = Path.Combine(Path.GetTempPath(), "helpers-tests-" + Guid.NewGuid().ToString("N"));
			Directory.CreateDirectory(Path.Combine(Root, AppName, "packages"));
			Environment.CurrentDirectory = Root;
			Manager = new UpdateManager("", AppName, Root);
		}

		public string Root { get; }

		public UpdateManager Manager { get; }

		public string AppDir(string version) => Path.Combine(Manager.RootAppDirectory, "app-" + version);

		/// <summary>Lists the releases in packages/RELEASES and writes the full package of the newest.</summary>
		public void Release(params string[] versions)
		{
			var packages = Utility.PackageDirectoryForAppDir(Manager.RootAppDirectory);
			var lines = new StringWriter();
			foreach (var version in versions)
			{
				lines.WriteLine("0000000000000000000000000000000000000000 " + PackageId + "-" + version + "-full.nupkg 100");
			}
			File.WriteAllText(Path.Combine(packages, "RELEASES"), lines.ToString());

			// The newest is the last argument, not the highest version, so callers list versions
			// in ascending order; an empty list throws here.
			var newest = versions[versions.Length - 1];
			var content = Path.Combine(Root, "content.txt");
			File.WriteAllText(content, newest);
			var builder = new PackageBuilder { Id = PackageId, Version = new SemanticVersion(newest), Description = "Melvo client" };
			builder.Authors.Add("tests");
			builder.Files.Add(new PhysicalPackageFile { SourcePath = content, TargetPath = "content/version.txt" });
			using (var stream = File.Create(Path.Combine(packages, PackageId + "-" + newest + "-full.nupkg")))
			{
				builder.Save(stream);
			}
		}

		/// <summary>An app-&lt;version&gt; folder holding the helper exe with the given text, when that isn't null.</summary>
		public string App(string version, string helperText)
		{
			var dir = AppDir(version);
			Directory.CreateDirectory(dir);
			if (helperText != null)
			{
				File.WriteAllText(Path.Combine(dir, Helper), helperText);
			}
			// The path is returned even when helperText is null and no file was written.
			return Path.Combine(dir, Helper);
		}

		public static object Value(RegistryKey hive, string key, string name)
		{
			using (var opened = hive.OpenSubKey(key))
			{
				// Null when either the key or the value is missing.
				return opened?.GetValue(name);
			}
		}

		public static void Set(RegistryKey hive, string key, string name, string value)
		{
			using (var created = hive.CreateSubKey(key))
			{
				created.SetValue(name, value);
			}
		}

		public void Dispose()
		{
			// The directory is restored before Root is deleted; registry values stay for the next
			// constructor to clear.
			Environment.CurrentDirectory = previousDirectory;
			Directory.Delete(Root, true);
		}
	}
}
