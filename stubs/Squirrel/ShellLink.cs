// Stand-in for Squirrel's Shell.ShellLink, the Windows shell's link object (.lnk), which Mono cannot create.
// Save writes every value as a plain "Name=value" line, and ShellLink(linkFile) reads such a file back.
using System.IO;

namespace Squirrel.Shell
{
	public class ShellLink
	{
		/// <summary>
		/// These two values are kept only as text for Save; Squirrel writes them into the link's
		/// property store, where the shell reads them.
		/// </summary>
		string appUserModelId = "";
		string toastActivatorCLSID = "";

		public ShellLink()
		{
		}

		public ShellLink(string linkFile)
		{
			ShortCutFile = linkFile;
			foreach (var line in File.ReadAllLines(linkFile))
			{
				var separator = line.IndexOf('=');
				if (separator < 0) continue;
				var value = line.Substring(separator + 1);
				switch (line.Substring(0, separator))
				{
					case "Target": Target = value; break;
					case "WorkingDirectory": WorkingDirectory = value; break;
					case "IconPath": IconPath = value; break;
					case "IconIndex": IconIndex = int.Parse(value); break;
					case "Description": Description = value; break;
					case "AppUserModelId": appUserModelId = value; break;
					case "ToastActivatorCLSID": toastActivatorCLSID = value; break;
				}
			}
		}

		public string ShortCutFile { get; private set; }

		public string Target { get; set; } = "";

		public string WorkingDirectory { get; set; } = "";

		public string IconPath { get; set; } = "";

		public int IconIndex { get; set; }

		public string Description { get; set; } = "";

		public void SetAppUserModelId(string appId)
		{
			appUserModelId = appId;
		}

		public void SetToastActivatorCLSID(string clsid)
		{
			toastActivatorCLSID = clsid;
		}

		public void Save()
		{
			Save(ShortCutFile);
		}

		public void Save(string linkFile)
		{
			File.WriteAllLines(linkFile, new[]
			{
				"Target=" + Target,
				"WorkingDirectory=" + WorkingDirectory,
				"IconPath=" + IconPath,
				"IconIndex=" + IconIndex,
				"Description=" + Description,
				"AppUserModelId=" + appUserModelId,
				"ToastActivatorCLSID=" + toastActivatorCLSID,
			});
			ShortCutFile = linkFile;
		}
	}
}
