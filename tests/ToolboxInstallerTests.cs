using System;
using System.Diagnostics;
using System.IO;

using BKToolboxInstaller;
using Microsoft.Win32;
using Xunit;

namespace BKToolboxInstaller.Tests
{
	public class ToolboxInstallerTests
	{
		private static string InstallUtil(params string[] args)
		{
			StringWriter swError = new StringWriter();
			TextWriter twError = Console.Error;

			Console.SetError(swError);

			try
			{
				string[] argsAll = new string[args.Length + 1];

				args.CopyTo(argsAll, 0);
				argsAll[args.Length] = typeof(ToolboxInstaller).Assembly.Location;

				return global::InstallUtil.Program.Main(argsAll) + " " + swError;
			}
			finally
			{
				Console.SetError(twError);
			}
		}

		private static string Run(string directory, string fileName, string arguments)
		{
			ProcessStartInfo psi = new ProcessStartInfo(fileName, arguments) { WorkingDirectory = directory, UseShellExecute = false, RedirectStandardOutput = true };

			using (Process proc = System.Diagnostics.Process.Start(psi))
			{
				string strOutput = proc.StandardOutput.ReadToEnd();

				proc.WaitForExit();
				return strOutput;
			}
		}

		// A component assembly of version 1.2.3.4, compiled with Mono's mcs.
		private static string Component(string name, string options)
		{
			string strDir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());

			Directory.CreateDirectory(strDir);
			File.WriteAllText(Path.Combine(strDir, name + ".cs"), "[assembly: System.Reflection.AssemblyVersion(\"1.2.3.4\")] public class Gauge : System.ComponentModel.Component {}");
			Run(strDir, "mcs", "-t:library " + options + " " + name + ".cs");
			return Path.Combine(strDir, name + ".dll");
		}

		private static string[] Toolbox(string version)
		{
			string strFile = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "VisualStudio" + version + ".Toolbox.txt");

			return File.Exists(strFile) ? File.ReadAllLines(strFile) : new string[0];
		}

		private static object AssemblyFolder(string name)
		{
			return Registry.GetValue(@"HKEY_LOCAL_MACHINE\Software\Microsoft\.NETFramework\AssemblyFolders\" + name + " v1.2.3.4", "", null);
		}

		[Fact]
		public void MissingAssemblyFileIsRefused()
		{
			Assert.Equal("1 The assembly (/nowhere/Gauges.dll) does not exist!" + Environment.NewLine, InstallUtil("/AssemblyFile=/nowhere/Gauges.dll", "/ToolBoxTabName=Gauges"));
			Assert.Equal("1 The assembly () does not exist!" + Environment.NewLine, InstallUtil("/ToolBoxTabName=Gauges"));
		}

		[Fact]
		public void InstallPutsTabOnBothToolboxesAndRegistersFolder()
		{
			string strDll = Component("Dials", "");

			InstallUtil("/AssemblyFile=" + strDll, "/ToolBoxTabName=Gauges");

			foreach (string strVersion in new string[] { "2002", "2003" })
			{
				Assert.Single(Toolbox(strVersion), "Gauges");
				Assert.Contains("\tGauges\t" + strDll, Toolbox(strVersion));
			}
			Assert.Equal(Path.GetDirectoryName(strDll), AssemblyFolder("Dials"));

			InstallUtil("/u", "/AssemblyFile=" + strDll, "/ToolBoxTabName=Gauges");
		}

		[Fact]
		public void InstallForOneVersionNamesTabAfterFileAndReplacesIt()
		{
			string strDll = Component("Meters", "");

			InstallUtil("/AssemblyFile=" + strDll, "/VisualStudioVersionInstall=2003");
			InstallUtil("/AssemblyFile=" + strDll, "/VisualStudioVersionInstall=2003");

			Assert.Single(Toolbox("2003"), "Meters");
			Assert.DoesNotContain("Meters", Toolbox("2002"));

			InstallUtil("/u", "/AssemblyFile=" + strDll);
		}

		[Fact]
		public void UninstallTakesTabAndFolderOff()
		{
			string strDll = Component("Scales", "");

			InstallUtil("/AssemblyFile=" + strDll);
			InstallUtil("/u", "/AssemblyFile=" + strDll);

			Assert.DoesNotContain("Scales", Toolbox("2002"));
			Assert.DoesNotContain("Scales", Toolbox("2003"));
			Assert.Null(AssemblyFolder("Scales"));
		}
	}
}
