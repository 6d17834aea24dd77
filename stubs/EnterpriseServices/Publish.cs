// A stand-in for System.EnterpriseServices.Internal.Publish, whose GacInstall and GacRemove Mono leaves
// unimplemented: it hands the work on to Mono's gacutil.
using System.Diagnostics;
using System.Reflection;

namespace System.EnterpriseServices.Internal
{
	public class Publish
	{
		public void GacInstall(string AssemblyPath)
		{
			Gacutil("-i \"" + AssemblyPath + "\"");
		}

		public void GacRemove(string AssemblyPath)
		{
			Gacutil("-u \"" + AssemblyName.GetAssemblyName(AssemblyPath).FullName + "\"");
		}

		private static void Gacutil(string arguments)
		{
			using (Process proc = Process.Start(new ProcessStartInfo("gacutil", arguments) { UseShellExecute = false }))
			{
				proc.WaitForExit();

				if (proc.ExitCode != 0)
					throw new InvalidOperationException("gacutil " + arguments + " failed with exit code " + proc.ExitCode);
			}
		}
	}
}
