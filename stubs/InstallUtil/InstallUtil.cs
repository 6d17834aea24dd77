// A stand-in for the .NET Framework's InstallUtil.exe: Mono's installutil passes no /Key=Value parameters
// to the installer's Context, calls Install for /u, and its InstallContext lowercases every value.
// InstallUtil.exe [/u] [/Key=Value ...] path/to/Assembly.dll
using System;
using System.Collections;
using System.ComponentModel;
using System.Configuration.Install;
using System.Reflection;

namespace InstallUtil
{
	public class Program
	{
		public static int Main(string[] args)
		{
			bool bUninstall = false;
			string strAssemblyFile = null;
			InstallContext context = new InstallContext();

			foreach (string strArg in args)
			{
				int iEquals = strArg.IndexOf('=');

				if (strArg == "/u")
					bUninstall = true;
				else if (iEquals < 0)
					strAssemblyFile = strArg;
				else
					context.Parameters[strArg.Substring(1, iEquals - 1)] = strArg.Substring(iEquals + 1);
			}

			try
			{
				foreach (Type ty in Assembly.LoadFrom(strAssemblyFile).GetTypes())
				{
					RunInstallerAttribute run = (RunInstallerAttribute)Attribute.GetCustomAttribute(ty, typeof(RunInstallerAttribute));

					if (!typeof(Installer).IsAssignableFrom(ty) || (run == null) || !run.RunInstaller)
						continue;

					Installer inst = (Installer)Activator.CreateInstance(ty);
					Hashtable state = new Hashtable();

					inst.Context = context;

					if (bUninstall)
						inst.Uninstall(state);
					else
					{
						// Unlike InstallUtil.exe, a failed Install is not rolled back here.
						inst.Install(state);
						inst.Commit(state);
					}
				}
			}
			catch (InstallException e)
			{
				Console.Error.WriteLine(e.Message);
				return 1;
			}

			return 0;
		}
	}
}
