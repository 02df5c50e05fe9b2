// Stand-in for the host's download-content pack manager: the host drops pack archives (.zip)
// into the "Packs" folder beside the data folder; each frame's Update installs the new ones
// into the data store, where their files are then found.
using System.Collections.Generic;
using System.IO;
using Ixtarex.Util;

namespace Ixtarex.Engine
{
	public class PackManager
	{
		readonly HashSet<string> installed = new HashSet<string>();

		public static string PacksPath { get { return Path.Combine(Path.GetDirectoryName(Path.GetFullPath(AssetStream.DataPath)), "Packs"); } }

		public void Update()
		{
			if(!Directory.Exists(PacksPath))
				return;
			foreach(var pack in Directory.GetFiles(PacksPath, "*.zip"))
			{
				if(installed.Add(pack))
					AssetStream.InstallPack(pack);
			}
		}
	}
}
