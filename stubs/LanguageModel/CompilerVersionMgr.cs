// Stand-in for the host's compiler version manager: the host sets the version it compiles for.
using System;

namespace PELTELOR.ElreVia.Core.LanguageModel
{
	public static class CompilerVersionMgr
	{
		public static Version CurrentVersion { get; set; } = new Version(3, 5, 17, 0);

		public static bool CompilerVersionGreaterEq(int nMajor, int nMinor, int nServicePack, int nPatch)
		{
			return CurrentVersion >= new Version(nMajor, nMinor, nServicePack, nPatch);
		}
	}
}
