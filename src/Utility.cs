using Squirrel;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;

namespace ClickShare.Helpers
{
	/// <summary>
	/// The install layout that UpdateManagerExtensions works on (packages/RELEASES and the app-&lt;version&gt; folders
	/// under the install root), name-based GUIDs and folder copies.
	/// </summary>
	public static class Utility
	{
		/// <summary>
		/// The RFC 4122 name space for ISO OIDs.
		/// </summary>
		public static readonly Guid IsoOidNamespace = new Guid("6ba7b812-9dad-11d1-80b4-00c04fd430c8");

		public static string PackageDirectoryForAppDir(string rootAppDirectory)
		{
			return Path.Combine(rootAppDirectory, "packages");
		}

		public static List<ReleaseEntry> LoadLocalReleases(string rootAppDirectory)
		{
			var releasesFile = Path.Combine(PackageDirectoryForAppDir(rootAppDirectory), "RELEASES");
			return ReleaseEntry.ParseReleaseFile(File.ReadAllText(releasesFile));
		}

		/// <summary>
		/// The newest full release; delta packages are left out. Null when there is none.
		/// </summary>
		public static ReleaseEntry FindCurrentVersion(IEnumerable<ReleaseEntry> releases)
		{
			return releases.Where(x => !x.IsDelta).OrderByDescending(x => x.Version).FirstOrDefault();
		}

		public static string AppDirForRelease(log4net.ILog log, string rootAppDirectory, ReleaseEntry release)
		{
			var appDir = Path.Combine(rootAppDirectory, "app-" + release.Version);
			if (!Directory.Exists(appDir))
			{
				log.Warn("App folder of release " + release.Filename + " does not exist: " + appDir);
			}
			return appDir;
		}

		/// <summary>
		/// The RFC 4122 name-based (version 5, SHA-1) UUID of data in the given name space: the same bytes always give
		/// the same GUID.
		/// </summary>
		public static Guid CreateGuidFromHash(byte[] data, Guid namespaceId)
		{
			var namespaceBytes = namespaceId.ToByteArray();
			SwapGuidByteOrder(namespaceBytes);

			byte[] hash;
			using (var sha1 = SHA1.Create())
			{
				sha1.TransformBlock(namespaceBytes, 0, namespaceBytes.Length, null, 0);
				sha1.TransformFinalBlock(data, 0, data.Length);
				hash = sha1.Hash;
			}

			var guidBytes = new byte[16];
			Array.Copy(hash, guidBytes, 16);
			guidBytes[6] = (byte)((guidBytes[6] & 0x0F) | 0x50);
			guidBytes[8] = (byte)((guidBytes[8] & 0x3F) | 0x80);
			SwapGuidByteOrder(guidBytes);
			return new Guid(guidBytes);
		}

		// Guid.ToByteArray keeps its first three fields little-endian; RFC 4122 hashes them in network order.
		static void SwapGuidByteOrder(byte[] guid)
		{
			Array.Reverse(guid, 0, 4);
			Array.Reverse(guid, 4, 2);
			Array.Reverse(guid, 6, 2);
		}

		public static void DeleteDirectoryAndFiles(string dir)
		{
			Directory.Delete(dir, true);
		}

		public static void CopyDirectory(string sourceDir, string destDir, bool recursive)
		{
			Directory.CreateDirectory(destDir);
			foreach (var file in Directory.GetFiles(sourceDir))
			{
				File.Copy(file, Path.Combine(destDir, Path.GetFileName(file)), true);
			}
			if (recursive)
			{
				foreach (var subDir in Directory.GetDirectories(sourceDir))
				{
					CopyDirectory(subDir, Path.Combine(destDir, Path.GetFileName(subDir)), true);
				}
			}
		}
	}
}
