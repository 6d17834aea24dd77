// A stand-in for the automation object (EnvDTE's DTE) of Visual Studio .NET 2002 and 2003, which these machines
// cannot have. It answers only what ToolboxInstaller calls: one proxy serves as DTE, Windows, the Toolbox window,
// ToolBox and ToolBoxTabs, another as a tab and its ToolBoxItems. Each version's Toolbox lasts between runs in
// a text file under the user's local application data folder: a line per tab, a tab-indented line per item.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Runtime.Remoting.Activation;
using System.Runtime.Remoting.Messaging;
using System.Runtime.Remoting.Proxies;

namespace VisualStudio
{
	[Automation]
	public class VisualStudio2002 : ContextBoundObject
	{
	}

	[Automation]
	public class VisualStudio2003 : ContextBoundObject
	{
	}

	public class AutomationAttribute : ProxyAttribute
	{
		public override MarshalByRefObject CreateInstance(Type serverType)
		{
			string strFile = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), serverType.Name + ".Toolbox.txt");
			List<List<string>> tabs = new List<List<string>>();

			if (File.Exists(strFile))
			{
				foreach (string strLine in File.ReadAllLines(strFile))
				{
					if (strLine.StartsWith("\t"))
						tabs[tabs.Count - 1].Add(strLine.Substring(1));
					else
						tabs.Add(new List<string> { strLine });
				}
			}

			return (MarshalByRefObject)new Automation(serverType, strFile, tabs, null).GetTransparentProxy();
		}
	}

	// tab: null for the Toolbox, else the tab's name followed by its items ("name\tdata").
	public class Automation : RealProxy, System.Runtime.Remoting.IRemotingTypeInfo
	{
		private string m_strFile;
		private List<List<string>> m_tabs;
		private List<string> m_tab;

		public Automation(Type type, string file, List<List<string>> tabs, List<string> tab) : base(type)
		{
			m_strFile = file;
			m_tabs = tabs;
			m_tab = tab;
		}

		public string TypeName { get; set; }

		/// <summary>
		/// Every cast succeeds, so one proxy passes for any automation interface.
		/// </summary>
		public bool CanCastTo(Type fromType, object o)
		{
			return true;
		}

		private object Proxy(List<string> tab)
		{
			return new Automation(typeof(MarshalByRefObject), m_strFile, m_tabs, tab).GetTransparentProxy();
		}

		public override IMessage Invoke(IMessage msg)
		{
			if (msg is IConstructionCallMessage)
				return new ConstructionResponse(null, null);

			IMethodCallMessage call = (IMethodCallMessage)msg;
			object result = null;

			switch (call.MethodName)
			{
				case "get_Windows":
				case "get_Object":
				case "get_ToolBoxTabs":
				case "get_ToolBoxItems":
					result = GetTransparentProxy();
					break;

				case "Item":
					result = (m_tab == null) ? GetTransparentProxy() : Proxy(new List<string> { m_tab[(int)call.Args[0]] });
					break;

				case "GetEnumerator":
					result = m_tabs.ConvertAll(Proxy).GetEnumerator();
					break;

				case "Add":
					if (m_tab == null)
					{
						m_tabs.Add(new List<string> { (string)call.Args[0], "Pointer\t" });
						result = Proxy(m_tabs[m_tabs.Count - 1]);
					}
					else
						m_tab.Add(call.Args[0] + "\t" + call.Args[1]);
					break;

				case "get_Name":
					result = m_tab[0];
					break;

				case "Delete":
					m_tabs.Remove(m_tab);
					break;

				// Quit here only saves the Toolbox to its file.
				case "Quit":
					List<string> lines = new List<string>();

					foreach (List<string> tab in m_tabs)
					{
						lines.Add(tab[0]);
						lines.AddRange(tab.GetRange(1, tab.Count - 1).ConvertAll(strItem => "\t" + strItem));
					}

					Directory.CreateDirectory(Path.GetDirectoryName(m_strFile));
					File.WriteAllLines(m_strFile, lines);
					break;

				// These do nothing here, unlike in Visual Studio.
				case "ExecuteCommand":
				case "Activate":
				case "Select":
					break;

				default:
					throw new NotImplementedException(call.MethodName);
			}

			return new ReturnMessage(result, null, 0, call.LogicalCallContext, call);
		}
	}
}
