// Stand-in for Squirrel's UpdateManager and ShortcutLocation: an install root laid out as Squirrel lays it out
// (<root>/<app>/packages/RELEASES, <root>/<app>/app-<version>), and the members that src calls.
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Squirrel
{
	public enum ShortcutLocation
	{
		Desktop = 1,
	}

	public class UpdateManager
	{
		public UpdateManager(string urlOrPath, string applicationName, string rootDirectory)
		{
			ApplicationName = applicationName;
			RootAppDirectory = Path.Combine(rootDirectory, applicationName);
		}

		public string ApplicationName { get; }

		public string RootAppDirectory { get; }

		/// <summary>
		/// One link for each requested location, pointing at exeName in the current release's app folder: the newest
		/// full package in packages/RELEASES.
		/// </summary>
		public Dictionary<ShortcutLocation, Shell.ShellLink> GetShortcutsForExecutable(string exeName, ShortcutLocation locations)
		{
			var releases = ReleaseEntry.ParseReleaseFile(File.ReadAllText(Path.Combine(RootAppDirectory, "packages", "RELEASES")));
			var current = releases.Where(x => !x.IsDelta).OrderByDescending(x => x.Version).First();
			var appDir = Path.Combine(RootAppDirectory, "app-" + current.Version);
			return new Dictionary<ShortcutLocation, Shell.ShellLink>
			{
				[locations] = new Shell.ShellLink { Target = Path.Combine(appDir, exeName), WorkingDirectory = appDir },
			};
		}
	}
}
