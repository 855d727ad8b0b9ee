using System;
using System.Collections.Generic;
using System.IO;
using System.Xml;

namespace DDSProfileManagement
{
	/// <summary>
	/// The client policy: an XML file at PolicyPathname with one element per setting under its root,
	/// e.g. &lt;ClientPolicy&gt;&lt;ServerPort&gt;11000&lt;/ServerPort&gt;...&lt;/ClientPolicy&gt;.
	/// The grid edits a PropertyBag; CommitPropertyChanges takes its values into the policy.
	/// </summary>
	public class ClientPolicyManager
	{
		public static string PolicyPathname = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "TelroLin\\RestoreSure\\ClientPolicy.xml");

		// Name, category, description and default value (its type is the setting's type).
		internal static readonly object[][] DefaultSettings = new object[][]
		{
			new object[] { "LBNetworkNameLAN", "Server", "The network name the backup server announces in its heartbeat.", "BackupLAN" },
			new object[] { "ServerAddress", "Server", "Address of the backup server.", "127.0.0.1" },
			new object[] { "ServerPort", "Server", "TCP port of the backup server.", 11000 }
		};

		private Dictionary<string, object> m_Values = new Dictionary<string, object>();
		private PropertyBag m_Bag;
		private bool m_bModified;

		/// <summary>bLocalMachine: the policy of this computer, at PolicyPathname.</summary>
		public ClientPolicyManager(bool bReadOnly, bool bLocalMachine)
		{
		}

		public bool Modified
		{
			get { return m_bModified; }
		}

		/// <summary>Throws when the file is missing or not XML.</summary>
		public void Load()
		{
			XmlDocument doc = new XmlDocument();
			doc.XmlResolver = null;
			doc.Load(PolicyPathname);

			Dictionary<string, object> values = new Dictionary<string, object>();
			foreach (XmlNode node in doc.DocumentElement.ChildNodes)
			{
				if (node is XmlElement)
				{
					object defaultValue = DefaultValue(node.Name);
					values[node.Name] = (defaultValue == null) ? node.InnerText : Convert.ChangeType(node.InnerText, defaultValue.GetType());
				}
			}
			m_Values = values;
			m_Bag = null;
			m_bModified = false;
		}

		public void CreateDefaultPolicy()
		{
			m_Values = new Dictionary<string, object>();
			foreach (object[] setting in DefaultSettings)
			{
				m_Values[(string) setting[0]] = setting[3];
			}
			m_Bag = null;
			m_bModified = true;
		}

		public void Save()
		{
			XmlDocument doc = new XmlDocument();
			doc.AppendChild(doc.CreateXmlDeclaration("1.0", "utf-8", null));
			XmlElement root = doc.CreateElement("ClientPolicy");
			doc.AppendChild(root);
			foreach (KeyValuePair<string, object> value in m_Values)
			{
				root.AppendChild(doc.CreateElement(value.Key)).InnerText = Convert.ToString(value.Value);
			}
			Directory.CreateDirectory(Path.GetDirectoryName(PolicyPathname));
			doc.Save(PolicyPathname);
			m_bModified = false;
		}

		public PropertyBag GetPropertyBag()
		{
			m_Bag = new PropertyBag(m_Values);
			return m_Bag;
		}

		/// <summary>Takes the values edited in the bag into the policy; Modified tells if any changed.</summary>
		public void CommitPropertyChanges()
		{
			if (m_Bag == null)
			{
				return;
			}
			foreach (KeyValuePair<string, object> value in m_Bag.Values)
			{
				object oldValue;
				if (!m_Values.TryGetValue(value.Key, out oldValue) || !object.Equals(oldValue, value.Value))
				{
					m_Values[value.Key] = value.Value;
					m_bModified = true;
				}
			}
		}

		internal static object DefaultValue(string szName)
		{
			foreach (object[] setting in DefaultSettings)
			{
				if ((string) setting[0] == szName)
				{
					return setting[3];
				}
			}
			return null;
		}
	}
}
