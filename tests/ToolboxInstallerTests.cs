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
		/// <summary>
		/// Calls InstallUtil's Main with the ToolboxInstaller assembly appended last; having no
		/// '=', it becomes the assembly to load. Returns the exit code, a space and everything
		/// written to standard error, e.g. "1 The assembly () does not exist!" plus a newline.
		/// </summary>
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
				// Restoring the original writer in finally keeps later output visible even if Main
				// throws.
				Console.SetError(twError);
			}
		}

		private static string Run(string directory, string fileName, string arguments)
		{
			ProcessStartInfo psi = new ProcessStartInfo(fileName, arguments) { WorkingDirectory = directory, UseShellExecute = false, RedirectStandardOutput = true };

			using (Process proc = Process.Start(psi))
			{
				// Reading all output before waiting keeps a full pipe from stalling the child;
				// only standard output is returned.
				string strOutput = proc.StandardOutput.ReadToEnd();

				proc.WaitForExit();
				return strOutput;
			}
		}

		// A component assembly of version 1.2.3.4, compiled with Mono's mcs.
		private static string Component(string name, bool strongNamed)
		{
			// A new GUID folder per call keeps components and their key files apart between tests
			// and runs.
			string strDir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());

			Directory.CreateDirectory(strDir);
			File.WriteAllText(Path.Combine(strDir, name + ".cs"), "[assembly: System.Reflection.AssemblyVersion(\"1.2.3.4\")] public class Gauge : System.ComponentModel.Component {}");
			if (strongNamed)
				Run(strDir, "sn", "-k key.snk");
			Run(strDir, "mcs", "-t:library " + (strongNamed ? "-keyfile:key.snk " : "") + name + ".cs");
			return Path.Combine(strDir, name + ".dll");
		}

		private static string[] Toolbox(string version)
		{
			string strFile = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "VisualStudio" + version + ".Toolbox.txt");

			return File.Exists(strFile) ? File.ReadAllLines(strFile) : new string[0];
		}

		private static object AssemblyFolder(string name)
		{
			// Null when the component's folder was never registered or has been removed.
			return Registry.GetValue(@"HKEY_LOCAL_MACHINE\Software\Microsoft\.NETFramework\AssemblyFolders\" + name + " v1.2.3.4", "", null);
		}

		[Fact]
		public void MissingOrUnloadableAssemblyFileIsRefused()
		{
			Assert.Equal("1 The assembly (/nowhere/Gauges.dll) does not exist!" + Environment.NewLine, InstallUtil("/AssemblyFile=/nowhere/Gauges.dll", "/ToolBoxTabName=Gauges"));
			// With no AssemblyFile parameter, the message shows an empty path.
			Assert.Equal("1 The assembly () does not exist!" + Environment.NewLine, InstallUtil("/ToolBoxTabName=Gauges"));

			string strNotes = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".dll");

			File.WriteAllText(strNotes, "not an assembly");
			// Text renamed to .dll cannot be loaded, so the install fails and names the 2003
			// ProgID.
			Assert.StartsWith("1 The install for VisualStudio.DTE.7.1 failed: ", InstallUtil("/AssemblyFile=" + strNotes, "/VisualStudioVersionInstall=2003", "/ToolBoxTabName=Notes"));
			Assert.StartsWith("1 The uninstall for VisualStudio.DTE.7.1 failed: ", InstallUtil("/u", "/AssemblyFile=" + strNotes, "/VisualStudioVersionInstall=2003", "/ToolBoxTabName=Notes"));
		}

		[Fact]
		public void InstallPutsTabOnBothToolboxesAndRegistersFolder()
		{
			string strDll = Component("Dials", false);

			InstallUtil("/AssemblyFile=" + strDll, "/ToolBoxTabName=Gauges");

			foreach (string strVersion in new string[] { "2002", "2003" })
			{
				string[] lines = Toolbox(strVersion);

				// Exactly one unindented line equal to the tab name, followed by the component's
				// item line.
				Assert.Single(lines, "Gauges");
				Assert.Contains("\tGauges\t" + strDll, lines);
			}
			Assert.Equal(Path.GetDirectoryName(strDll), AssemblyFolder("Dials"));

			InstallUtil("/u", "/AssemblyFile=" + strDll, "/ToolBoxTabName=Gauges");
		}

		[Fact]
		public void InstallForOneVersionNamesTabAfterFileAndReplacesIt()
		{
			string strDll = Component("Meters", false);

			InstallUtil("/AssemblyFile=" + strDll, "/VisualStudioVersionInstall=2003");
			// The second install must replace the tab, so Single below still finds one.
			InstallUtil("/AssemblyFile=" + strDll, "/VisualStudioVersionInstall=2003");

			Assert.Single(Toolbox("2003"), "Meters");
			Assert.DoesNotContain("Meters", Toolbox("2002"));

			InstallUtil("/u", "/AssemblyFile=" + strDll);
		}

		[Fact]
		public void UninstallTakesTabAndFolderOff()
		{
			string strDll = Component("Scales", false);

			InstallUtil("/AssemblyFile=" + strDll);
			InstallUtil("/u", "/AssemblyFile=" + strDll);

			Assert.DoesNotContain("Scales", Toolbox("2002"));
			Assert.DoesNotContain("Scales", Toolbox("2003"));
			Assert.Null(AssemblyFolder("Scales"));
		}

		[Fact]
		public void GacShareInstallsStrongNamedAssemblyIntoGacAndUninstallRemovesIt()
		{
			string strDll = Component("Barometers", true);

			try
			{
				InstallUtil("/AssemblyFile=" + strDll, "/AssemblyShareMethod=gac");

				// gacutil -l prints matching entries with their full names, including version.
				Assert.Contains("Barometers, Version=1.2.3.4", Run(Path.GetTempPath(), "gacutil", "-l Barometers"));
				Assert.Null(AssemblyFolder("Barometers"));
			}
			finally
			{
				InstallUtil("/u", "/AssemblyFile=" + strDll, "/AssemblyShareMethod=gac");
			}

			Assert.DoesNotContain("Barometers", Run(Path.GetTempPath(), "gacutil", "-l Barometers"));
		}

		[Fact]
		public void GacShareFallsBackToRegistryWithoutStrongName()
		{
			string strDll = Component("Thermometers", false);

			InstallUtil("/AssemblyFile=" + strDll, "/AssemblyShareMethod=gac");

			Assert.Equal(Path.GetDirectoryName(strDll), AssemblyFolder("Thermometers"));

			InstallUtil("/u", "/AssemblyFile=" + strDll, "/AssemblyShareMethod=gac");
		}
	}
}
