// Replacement for the third-party RedistributableChecker library, which no package registry serves:
// only the members the updater calls. It reads the record that the Visual C++ redistributable's
// installer leaves in the registry.
using Microsoft.Win32;

namespace RedistributableChecker
{
	public enum RedistributablePackageVersion
	{
		VC2015to2019x64
	}

	public static class RedistributablePackage
	{
		public static bool IsInstalled(RedistributablePackageVersion version)
		{
			using (var localMachine = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32))
			using (var key = localMachine.OpenSubKey(@"SOFTWARE\Microsoft\VisualStudio\14.0\VC\Runtimes\x64"))
			{
				return key != null && Equals(key.GetValue("Installed"), 1);
			}
		}
	}
}
