using System;

namespace DDSClientServices
{
	/// <summary>
	/// One entry of a backed-up folder: a file version or a subfolder.
	/// </summary>
	public class BaseFolderEntry
	{
		public enum enumEntryType
		{
			enFile,
			enFolder,
		}

		public enumEntryType EntryType;
		public string m_szName;

		public BaseFolderEntry(enumEntryType entryType, string szName)
		{
			EntryType = entryType;
			m_szName = szName;
		}
	}

	/// <summary>
	/// A backed-up version of a file: the server holding it, its backup time (the key of the version on the
	/// server), its times and its original size.
	/// </summary>
	public class BaseFileFolderEntry : BaseFolderEntry
	{
		public string m_szHostDDSName;
		public string m_szBackupTime;
		public DateTime m_dtCreated;
		public DateTime m_dtLastModified;
		public long m_lOriginalSize;

		public BaseFileFolderEntry(string szName) : base(enumEntryType.enFile, szName)
		{
		}
	}
}
