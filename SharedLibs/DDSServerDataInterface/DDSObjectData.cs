using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Collections.Generic;
using DDSErrorLib;
using DDSProfileManagement;

namespace DDSServerDataInterface
{
	/// <summary>
	/// Server events and object records, kept in plain text files in the data store folder (the server
	/// policy's DataPath), beside the store's catalog:
	///   Events.txt   one event a line: date (yyyy-MM-ddTHH:mm:ss) TAB level TAB computer TAB text, the text's
	///                backslashes and line breaks written as \\, \r and \n.
	///   Objects.txt  one object record a line: its fields Name=Value separated by tabs. The field Name is the
	///                record's path (e.g. $ROOT\PC1); the part before its last backslash names its parent.
	/// Requests give fields one a line (Name=Value\n...); records and events go back one a line.
	/// </summary>
	public class DDSObjectData
	{
		static readonly object s_lock = new object();
		string m_szComputerName;
		string m_szDataPath;

		public DDSObjectData(string szComputerName)
		{
			m_szComputerName = szComputerName;
			ServerPolicyManager SPM = new ServerPolicyManager(true);
			SPM.Load();
			m_szDataPath = SPM.GetStringValue("DataPath");
		}

		string EventsPathname
		{
			get { return Path.Combine(m_szDataPath, "Events.txt"); }
		}

		string ObjectsPathname
		{
			get { return Path.Combine(m_szDataPath, "Objects.txt"); }
		}

		/////////////
		// Events  //
		/////////////
		internal void AddEvent(string szLevel, string szText)
		{
			lock (s_lock)
			{
				Directory.CreateDirectory(m_szDataPath);
				File.AppendAllText(EventsPathname, DateTime.Now.ToString("s") + "\t" + szLevel + "\t" + m_szComputerName + "\t" +
					szText.Replace("\\", "\\\\").Replace("\r", "\\r").Replace("\n", "\\n") + Environment.NewLine);
			}
		}

		/// <summary>An event sent by a client.</summary>
		public int AddEventRecord(string szText)
		{
			AddEvent("Information", szText);
			return (int) DDSErrors.DDSERROR.DDSERROR_NO_ERROR;
		}

		public DDSErrors.DDSERROR GetEventRecords(string szRequest, ref StringBuilder sbResponse)
		{
			foreach (string szEvent in ReadLines(EventsPathname))
			{
				sbResponse.Append(szEvent + "\n");
			}
			return DDSErrors.DDSERROR.DDSERROR_NO_ERROR;
		}

		/// <summary>Drops the events older than the given number of weeks.</summary>
		public void DoMaintenance(uint uiMaxEventAgeWeeks)
		{
			lock (s_lock)
			{
				DateTime dtOldest = DateTime.Now.AddDays(-7.0 * uiMaxEventAgeWeeks);
				File.WriteAllLines(EventsPathname, ReadLines(EventsPathname).Where(e => DateTime.Parse(e.Substring(0, e.IndexOf('\t'))) >= dtOldest).ToArray());
			}
		}

		////////////////////
		// Object records //
		////////////////////
		/// <summary>Adds the record (its Name must be new); 0 when added.</summary>
		public int AddObjectRecord(string szFields)
		{
			string szName = Field(szFields, "Name");
			lock (s_lock)
			{
				if ((szName == null) || (FindRecord(szName) != null))
				{
					return (int) DDSErrors.DDSERROR.DDSERROR_BAD_DATA_TO_PARSE_ERROR;
				}
				Directory.CreateDirectory(m_szDataPath);
				File.AppendAllText(ObjectsPathname, string.Join("\t", Fields(szFields)) + Environment.NewLine);
			}
			return (int) DDSErrors.DDSERROR.DDSERROR_NO_ERROR;
		}

		public DDSErrors.DDSERROR GetObjectData(string szRequest, ref StringBuilder sbResponse)
		{
			string szRecord = FindRecord(Field(szRequest, "Name"));
			if (szRecord == null)
			{
				return DDSErrors.DDSERROR.DDSERROR_FILE_NOT_FOUND;
			}
			sbResponse.Append(szRecord + "\n");
			return DDSErrors.DDSERROR.DDSERROR_NO_ERROR;
		}

		public DDSErrors.DDSERROR GetChildObjectData(string szRequest, ref StringBuilder sbResponse)
		{
			string szParent = Field(szRequest, "Name");
			foreach (string szRecord in ReadLines(ObjectsPathname))
			{
				string szName = Field(szRecord, "Name");
				if (szName.Substring(0, Math.Max(szName.LastIndexOf('\\'), 0)) == szParent)
				{
					sbResponse.Append(szRecord + "\n");
				}
			}
			return DDSErrors.DDSERROR.DDSERROR_NO_ERROR;
		}

		/// <summary>Sets the given fields of the named record; the server's own record ($ROOT) needs an administrator.</summary>
		public DDSErrors.DDSERROR UpdateRecordFields(string szFields)
		{
			if (Field(szFields, "Name") == "$ROOT")
			{
				return DDSErrors.DDSERROR.DDSERROR_ACCESS_DENIED;
			}
			return UpdateRecordFields_Admin(szFields);
		}

		public DDSErrors.DDSERROR UpdateRecordFields_Admin(string szFields)
		{
			string szName = Field(szFields, "Name");
			lock (s_lock)
			{
				List<string> records = ReadLines(ObjectsPathname).ToList();
				int iRecord = records.FindIndex(r => Field(r, "Name") == szName);
				if (iRecord == -1)
				{
					return DDSErrors.DDSERROR.DDSERROR_FILE_NOT_FOUND;
				}
				List<string> fields = Fields(records[iRecord]);
				foreach (string szField in Fields(szFields))
				{
					int iField = fields.FindIndex(f => f.StartsWith(szField.Substring(0, szField.IndexOf('=') + 1)));
					if (iField == -1)
					{
						fields.Add(szField);
					}
					else
					{
						fields[iField] = szField;
					}
				}
				records[iRecord] = string.Join("\t", fields);
				File.WriteAllLines(ObjectsPathname, records.ToArray());
			}
			return DDSErrors.DDSERROR.DDSERROR_NO_ERROR;
		}

		string FindRecord(string szName)
		{
			return ReadLines(ObjectsPathname).FirstOrDefault(r => Field(r, "Name") == szName);
		}

		// The Name=Value fields of a request (one a line) or of a record (tab separated).
		static List<string> Fields(string szText)
		{
			return szText.Split('\n', '\t').Select(f => f.Trim('\r')).Where(f => f.IndexOf('=') > 0).ToList();
		}

		static string Field(string szText, string szKey)
		{
			string szField = Fields(szText).FirstOrDefault(f => f.StartsWith(szKey + "="));
			return (szField == null) ? null : szField.Substring(szKey.Length + 1);
		}

		static string[] ReadLines(string szPathname)
		{
			lock (s_lock)
			{
				return File.Exists(szPathname) ? File.ReadAllLines(szPathname) : new string[0];
			}
		}
	}
}
