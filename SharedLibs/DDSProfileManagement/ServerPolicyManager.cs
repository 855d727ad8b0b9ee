using System;
using System.Xml;

namespace DDSProfileManagement
{
	/// <summary>
	/// The server policy: an XML file %windir%\ServerPolicyFileName holding one element per value under
	/// its root, e.g. &lt;ServerPolicy&gt;&lt;DataPath&gt;c:\RS4&lt;/DataPath&gt;...&lt;/ServerPolicy&gt;.
	/// Load throws when the file is missing or not XML; a Get throws when the value is missing or not of its type.
	/// </summary>
	public class ServerPolicyManager
	{
		public const string ServerPolicyFileName = "DDSServerPolicy.xml";

		private XmlDocument m_doc;

		/// <summary>The server only reads its policy (bReadOnly); the protocol engine writes the file itself.</summary>
		public ServerPolicyManager(bool bReadOnly)
		{
		}

		private static string PolicyPathname
		{
			// The same path the protocol engine reads and writes.
			get { return Environment.GetEnvironmentVariable("windir") + @"\" + ServerPolicyFileName; }
		}

		public void Load()
		{
			XmlDocument doc = new XmlDocument();
			doc.XmlResolver = null;
			doc.Load(PolicyPathname);
			m_doc = doc;
		}

		public string AsString()
		{
			return m_doc.OuterXml;
		}

		public string GetStringValue(string szName)
		{
			XmlNode node = m_doc.DocumentElement[szName];
			if (node == null)
			{
				throw new ArgumentException("The server policy has no value " + szName, szName);
			}
			return node.InnerText.Trim();
		}

		public ulong GetULONGValue(string szName)
		{
			return ulong.Parse(GetStringValue(szName));
		}

		public uint GetUInt32Value(string szName)
		{
			return uint.Parse(GetStringValue(szName));
		}

		public int GetInt32Value(string szName)
		{
			return int.Parse(GetStringValue(szName));
		}

		public bool GetBoolValue(string szName)
		{
			return bool.Parse(GetStringValue(szName));
		}
	}
}
