// Stand-in for Squirrel's ReleaseEntry: one line of a RELEASES file, "SHA1 Filename Size",
// e.g. "E3F6... App-1.2.0-full.nupkg 2048".
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace Squirrel
{
	public class ReleaseEntry
	{
		static readonly Regex versionInFilename = new Regex(@"-(\d+(?:\.\d+)+)(-full|-delta)?\.nupkg$", RegexOptions.IgnoreCase);

		public ReleaseEntry(string filename)
		{
			var match = versionInFilename.Match(filename);
			if (!match.Success)
			{
				throw new FormatException("No version in release file name: " + filename);
			}
			Filename = filename;
			Version = new Version(match.Groups[1].Value);
			IsDelta = string.Equals(match.Groups[2].Value, "-delta", StringComparison.OrdinalIgnoreCase);
		}

		public string Filename { get; }

		public Version Version { get; }

		public bool IsDelta { get; }

		public static List<ReleaseEntry> ParseReleaseFile(string fileContents)
		{
			// Skips lines without three fields and drops the SHA1 and size; Squirrel keeps both
			// and throws on a malformed line.
			return fileContents.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries)
				.Select(line => line.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries))
				.Where(fields => fields.Length == 3)
				.Select(fields => new ReleaseEntry(fields[1]))
				.ToList();
		}
	}
}
