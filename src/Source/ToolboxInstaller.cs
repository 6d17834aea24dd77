/*
 * Installs and uninstalls a component assembly in the Visual Studio toolbox when run by
 * InstallUtil. InitializeToolboxInstaller reads the command-line parameters into the instance
 * fields. Those fields are the assembly path, the target version, the tab name and the share
 * method. The overrides then hand the fields to the static helpers for each chosen ProgID. Each
 * helper starts an automation instance and rebuilds or deletes the named toolbox tab. It then
 * quits the instance and adds or removes the assembly's registration, in the GAC or under an
 * AssemblyFolders registry key.
 */
using System;
using System.IO;
using System.Security;
using System.Reflection;
using System.Globalization;
using System.Configuration.Install;
using System.EnterpriseServices.Internal;

using EnvDTE;
using Microsoft.Win32;

// non-local namespaces
using System.Collections;
using System.ComponentModel;
using System.ComponentModel.Design;


namespace BKToolboxInstaller
{
	/// <summary>
	/// RunInstaller(true) lets InstallUtil discover and run this installer, and ToolboxItem(false)
	/// keeps the class itself off the toolbox.
	/// </summary>
	[ToolboxItem(false)]
	[RunInstaller(true)]
	public class ToolboxInstaller : Installer
	{
		private const string VisualStudio2002ProgID = "VisualStudio.DTE.7";	
		private const string VisualStudio2003ProgID = "VisualStudio.DTE.7.1";

		/// <summary>
		/// All is the fallback for any unrecognized parameter value, and it makes the overrides act
		/// on both ProgIDs.
		/// </summary>
		public enum VisualStudioVersionInstall { VisualStudioVersionInstallAll, VisualStudioVersionInstall2002, VisualStudioVersionInstall2003 };
		/// <summary>
		/// Registry is the fallback, and GAC is kept only when InitializeToolboxInstaller confirms
		/// the platform and strong-name conditions.
		/// </summary>
		public enum AssemblyShareMethod { AssemblyShareMethodRegistry, AssemblyShareMethodGAC };

		// System.ComponentModel.Container is your friend.
		private System.ComponentModel.Container components = null;

		// set by the command line parameters of InstallUtil.exe
		private string m_strAssemblyFile = null;
		private VisualStudioVersionInstall m_vsvi = VisualStudioVersionInstall.VisualStudioVersionInstallAll;
		/// <summary>
		/// Null until InitializeToolboxInstaller runs, which fills it from the parameter or from
		/// the assembly file name.
		/// </summary>
		private string m_strToolboxTabName = null;

		// AssemblyShareMethod

		private AssemblyShareMethod m_asmsm = AssemblyShareMethod.AssemblyShareMethodRegistry;

		/// <summary>
		/// Adding itself to the container ties its disposal to the container's.
		/// </summary>
		public ToolboxInstaller(System.ComponentModel.IContainer container)
		{
			container.Add(this);

			InitializeComponent();
		}

		public ToolboxInstaller()
		{
			InitializeComponent();
		}

		private static bool FileExists(string fileName)
		{
			FileInfo fi = new FileInfo(fileName);

			return fi.Exists;
		}

		/// <summary>
		/// Loads the assembly into the current process and reports whether its name carries a
		/// non-empty public key, since only strong-named assemblies can go into the GAC.
		/// </summary>
		private static bool IsStrongNamedAssembly(string assemblyFileName)
		{
			Assembly asmTest = System.Reflection.Assembly.LoadFile(assemblyFileName);

			byte[] pbPublicKey = asmTest.GetName().GetPublicKey();

			if ((pbPublicKey != null) && (pbPublicKey.Length > 0))
				return true;
			else
				return false;
		}

		private void InitializeToolboxInstaller()
		{
			CultureInfo cult = CultureInfo.InvariantCulture;

			#region AssemblyFile

			// A missing, empty or nonexistent path throws InstallException here, before any Visual
			// Studio instance is started.
			m_strAssemblyFile = Context.Parameters["AssemblyFile"];

			if (string.IsNullOrEmpty(m_strAssemblyFile) || (!FileExists(m_strAssemblyFile)))
			{
				throw new InstallException("The assembly (" + m_strAssemblyFile + ") does not exist!");
			}

			#endregion

			#region VisualStudioVersionInstall

			// The ?? turns an absent parameter into an empty string, so it falls to the default
			// case instead of throwing on ToLower.
			string strVSVI = (Context.Parameters["VisualStudioVersionInstall"] ?? "").ToLower(cult);

			switch(strVSVI)
			{
				case "2002":
					m_vsvi = VisualStudioVersionInstall.VisualStudioVersionInstall2002; break;

				case "2003":
					m_vsvi = VisualStudioVersionInstall.VisualStudioVersionInstall2003; break;

				default:
					m_vsvi = VisualStudioVersionInstall.VisualStudioVersionInstallAll; break;
			}

			#endregion
		
			#region ToolboxTabName

			// For example, C:\lib\Widgets.dll with no ToolBoxTabName parameter gives a tab named
			// "Widgets".
			string strTB = Context.Parameters["ToolBoxTabName"];

			if (string.IsNullOrEmpty(strTB))
				m_strToolboxTabName = Path.GetFileNameWithoutExtension(m_strAssemblyFile);
			else
				m_strToolboxTabName = strTB;

			#endregion

			#region AssemblyShareMethod
		
			// Lowercasing with the invariant culture lets "GAC" or "Gac" match the "gac" case.
			string strASM = (Context.Parameters["AssemblyShareMethod"] ?? "").ToLower(cult);

			switch (strASM)
			{
				case "gac":
					OperatingSystem opersys = System.Environment.OSVersion;
			
					// The GAC request is downgraded to the registry method without error when the
					// platform ranks below Win32NT in PlatformID, the major version is below 5, or
					// the assembly has no public key.
					if ((opersys.Platform >= PlatformID.Win32NT) && (opersys.Version.Major >= 5))
					{
						if (IsStrongNamedAssembly(m_strAssemblyFile))
							m_asmsm = AssemblyShareMethod.AssemblyShareMethodGAC;
						else
							m_asmsm = AssemblyShareMethod.AssemblyShareMethodRegistry;
					}
					else
						m_asmsm = AssemblyShareMethod.AssemblyShareMethodRegistry;

					break;

				default:
					m_asmsm = AssemblyShareMethod.AssemblyShareMethodRegistry;
					break;
			}

			#endregion
		}

		private static Type GetVisualStudioType(string visualStudioProgID)
		{
			// An appSettings entry keyed by the ProgID can supply a type name, and it takes
			// precedence over the COM ProgID lookup; GetType with true throws if that name cannot
			// be resolved.
			string strTypeName = System.Configuration.ConfigurationManager.AppSettings[visualStudioProgID];

			if (strTypeName != null)
				return Type.GetType(strTypeName, true);
			else
				return Type.GetTypeFromProgID(visualStudioProgID);
		}

		private static void Install(string visualStudioProgID, string assemblyFile, string toolBoxTabName, AssemblyShareMethod assemblyShareMethod)
		{
			try
			{
				// Late-bind to an instance of Visual Studio .NET.
				Type tyVSNET = GetVisualStudioType(visualStudioProgID);
				// If the created object is not a DTE, dte becomes null and the next line throws,
				// which the catch below reports as an InstallException.
				DTE dte = System.Activator.CreateInstance(tyVSNET) as DTE;

				Window wndToolbox = dte.Windows.Item(Constants.vsWindowKindToolbox);

				ToolBox tx = (ToolBox)wndToolbox.Object;
			
				// Remove any existing tab with the same name.
				ToolBoxTabs tbxTabHolder = tx.ToolBoxTabs;

				// Every tab whose name matches exactly, case-sensitively, is deleted, so
				// reinstalling does not leave duplicate tabs.
				foreach(ToolBoxTab tp in tbxTabHolder)
				{
					if (tp.Name == toolBoxTabName)
						tp.Delete();
				}

				// Create the tab.
				ToolBoxTab vsToolBoxTab = tbxTabHolder.Add(toolBoxTabName);

				// Show the Properties window.
				dte.ExecuteCommand("View.PropertiesWindow", "");
			
				// Activate the tab you just created.
				vsToolBoxTab.Activate();

				// Select an item on that tab. This ensures that the next command will put the 
				// item you specify at the beginning of the list.
				vsToolBoxTab.ToolBoxItems.Item(1).Select();
			
				// Actually add the item.
				vsToolBoxTab.ToolBoxItems.Add(toolBoxTabName, assemblyFile, vsToolBoxItemFormat.vsToolBoxItemFormatDotNETComponent);
						
				// Quit and the registration below run only when all the toolbox steps succeed,
				// because any earlier exception jumps straight to the catch.
				dte.Quit();

				dte = null;

				switch (assemblyShareMethod)
				{
					case AssemblyShareMethod.AssemblyShareMethodGAC:
						Publish pub = new Publish();

						pub.GacInstall(assemblyFile);

						pub = null;
						break;

					default:
						Assembly asmThis = Assembly.LoadFile(assemblyFile);

						string strREGVALNAME = Path.GetFileNameWithoutExtension(asmThis.Location) + " v" + asmThis.GetName().Version.Major + "." + asmThis.GetName().Version.Minor + "." + asmThis.GetName().Version.Build + "." + asmThis.GetName().Version.Revision;

						RegistryKey rkReg = Registry.LocalMachine.CreateSubKey(@"Software\Microsoft\.NETFramework\AssemblyFolders\" + strREGVALNAME);

						// The key's unnamed default value stores the folder holding the assembly,
						// not the file path.
						rkReg.SetValue("", Path.GetDirectoryName(assemblyFile));

						rkReg.Close();
						rkReg = null;

						asmThis = null;
						break;
				}
			}
			catch (Exception e)
			{
				// The ProgID goes into the message to show which version failed, and the original
				// exception is kept as the inner exception.
				throw new InstallException("The install for " + visualStudioProgID + " failed: " + e.Message, e);
			}
		}

		/// <summary>
		/// Mirrors Install but only deletes the matching tabs, without adding items, before undoing
		/// the registration chosen by the share method.
		/// </summary>
		private static void Uninstall(string visualStudioProgID, string assemblyFile, string toolBoxTabName, AssemblyShareMethod assemblyShareMethod)
		{
			try
			{
				// Late-bind to an instance of Visual Studio .NET.
				Type tyVSNET = GetVisualStudioType(visualStudioProgID);
				DTE dte = System.Activator.CreateInstance(tyVSNET) as DTE;

				Window wndToolbox = dte.Windows.Item(Constants.vsWindowKindToolbox);

				ToolBox tx = (ToolBox)wndToolbox.Object;
			
				// Remove the tabs and components we added.
				ToolBoxTabs tbxTabHolder = tx.ToolBoxTabs;

				foreach(ToolBoxTab tp in tbxTabHolder)
				{
					if (tp.Name == toolBoxTabName)
						tp.Delete();
				}

				dte.Quit();

				dte = null;

				switch (assemblyShareMethod)
				{
					case AssemblyShareMethod.AssemblyShareMethodGAC:
						Publish pub = new Publish();

						pub.GacRemove(assemblyFile);

						pub = null;
						break;

					default:
						Assembly asmThis = Assembly.LoadFile(assemblyFile);

						string strREGVALNAME = Path.GetFileNameWithoutExtension(asmThis.Location) + " v" + asmThis.GetName().Version.Major + "." + asmThis.GetName().Version.Minor + "." + asmThis.GetName().Version.Build + "." + asmThis.GetName().Version.Revision;

						// Passing false means a missing key is not an error, so uninstalling twice
						// or after a failed install does not throw here.
						Registry.LocalMachine.DeleteSubKey(@"Software\Microsoft\.NETFramework\AssemblyFolders\" + strREGVALNAME, false);

						asmThis = null;
						break;						
				}
			}
			catch (Exception e)
			{
				throw new InstallException("The uninstall for " + visualStudioProgID + " failed: " + e.Message, e);
			}
		}

		#region Component Designer generated code

		/// <summary>
		/// Clean up any resources being used.
		/// </summary>
		/// <param name="disposing"></param>
		protected override void Dispose(bool disposing)
		{
			// Only a true disposing releases the managed container; the base class is called in
			// either case.
			if (disposing)
			{
				if (components != null)
				{
					components.Dispose();
				}
			}

			base.Dispose(disposing);
		}

		#endregion

		#region Component Designer generated code

		public override void Install(IDictionary stateSaver) 
		{
			// The base class runs first, and the toolbox work happens only when a state dictionary
			// is supplied.
			base.Install(stateSaver);

			if (stateSaver != null)
			{
				InitializeToolboxInstaller();

				switch (m_vsvi)
				{
					case VisualStudioVersionInstall.VisualStudioVersionInstall2002:
						Install(VisualStudio2002ProgID, m_strAssemblyFile, m_strToolboxTabName, m_asmsm);
						break;

					case VisualStudioVersionInstall.VisualStudioVersionInstall2003:
						Install(VisualStudio2003ProgID, m_strAssemblyFile, m_strToolboxTabName, m_asmsm);
						break;

					// Both ProgIDs are handled in order, so an exception for 2002 propagates and
					// 2003 is never attempted.
					default:
						Install(VisualStudio2002ProgID, m_strAssemblyFile, m_strToolboxTabName, m_asmsm);
						Install(VisualStudio2003ProgID, m_strAssemblyFile, m_strToolboxTabName, m_asmsm);
						break;
				}
			}
		}

		public override void Uninstall(IDictionary savedState) 
		{
			base.Uninstall(savedState);

			if (savedState != null)
			{
				// The parameters are re-read here, so the uninstall command line must repeat the
				// same AssemblyFile, tab name and share method for the right tab and key to be
				// removed.
				InitializeToolboxInstaller();
				
				switch (m_vsvi)
				{
					case VisualStudioVersionInstall.VisualStudioVersionInstall2002:
						Uninstall(VisualStudio2002ProgID, m_strAssemblyFile, m_strToolboxTabName, m_asmsm);
						break;

					case VisualStudioVersionInstall.VisualStudioVersionInstall2003:
						Uninstall(VisualStudio2003ProgID, m_strAssemblyFile, m_strToolboxTabName, m_asmsm);
						break;

					default:
						Uninstall(VisualStudio2002ProgID, m_strAssemblyFile, m_strToolboxTabName, m_asmsm);
						Uninstall(VisualStudio2003ProgID, m_strAssemblyFile, m_strToolboxTabName, m_asmsm);
						break;
				}
			}
		}

		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
			components = new System.ComponentModel.Container();
		}
		#endregion
	}
}
