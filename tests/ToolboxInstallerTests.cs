using System;
using System.IO;

using BKToolboxInstaller;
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

		[Fact]
		public void MissingAssemblyFileIsRefused()
		{
			Assert.Equal("1 The assembly (/nowhere/Gauges.dll) does not exist!" + Environment.NewLine, InstallUtil("/AssemblyFile=/nowhere/Gauges.dll", "/ToolBoxTabName=Gauges"));
			Assert.Equal("1 The assembly () does not exist!" + Environment.NewLine, InstallUtil("/ToolBoxTabName=Gauges"));
		}
	}
}
