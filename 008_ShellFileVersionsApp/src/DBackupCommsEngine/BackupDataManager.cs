using System;
using System.IO;
using System.Xml;
using System.Text;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using F2FDDSDataStoreV4;

namespace DBackupCommsEngine
{
	// The backup data store: a folder tree under the policy DataPath with one small catalog file.
	//
	//   <DataPath>\Catalog.xml                          the catalog (below)
	//   <DataPath>\<client>\                            one folder per client; files being received (*.tmp) land here
	//   <DataPath>\<client>\<set ID>\<version ID>.lbx   a stored file version (the whole file), in the folder of its set
	//   <DataPath>\<client>\BadFiles\                   stored files that failed their checksum, and failed transfers
	//   <DataPath>\Events.txt, Objects.txt              server events and object records (DDSServerDataInterface)
	//
	//   <Catalog NextID="7">
	//     <Client Name="PC1">
	//       <Set ID="1" Name="..." Type="Scheduled|OnDemand" Created="..." Closed="..."
	//            Status="Open|Complete|Incomplete|Cancelled" Deleted="False|True" DeleteFiles="False|True" />
	//       <File Path="$ROOT\PC1\C\Docs\a.txt">
	//         <Version ID="2" Set="1" Date="..." BT="..." MT="..." OS="..." Size="123" Checksum="(MD5, hex)" />
	//       </File>
	//     </Client>
	//   </Catalog>
	//
	// Dates are local times as yyyy-MM-ddTHH:mm:ss. BT, MT and OS are the backup time, modified time and
	// original size as the client's store request gives them. The newest version of a file is its latest;
	// the others are previous versions. A set created with flag 1 is on-demand, else scheduled.
	public class BackupDataManager
	{
		const string	CatalogFileName = "Catalog.xml";

		string			m_szDDSPath;
		XmlDocument		m_catalog;
		uint			m_uiMaxPreviousVersions;
		string			m_szComputerName = "";
		StringBuilder	m_sbChecksumErrors = new StringBuilder();

		public BackupDataManager(string szDDSPath)
		{
			m_szDDSPath = szDDSPath;
		}

		/////////////////////////
		// Store and its space //
		/////////////////////////
		public uint OpenDatabase(uint uiMaxPreviousVersions, string szComputerName)
		{
			lock(this)
			{
				m_uiMaxPreviousVersions = uiMaxPreviousVersions;
				m_szComputerName = szComputerName;
				Directory.CreateDirectory(m_szDDSPath);
				m_catalog = new XmlDocument();
				if (File.Exists(CatalogPathname))
				{
					m_catalog.Load(CatalogPathname);
				}
				else
				{
					m_catalog.LoadXml("<Catalog NextID=\"1\" />");
				}
				return 0;
			}
		}

		public void CloseDatabase()
		{
			lock(this)
			{
				if (m_catalog != null)
				{
					Save();
					m_catalog = null;
				}
			}
		}

		public bool GetFreeDiskSpace(string szDrive, out uint ulFreeBytesHigh, out uint ulFreeBytesLow)
		{
			return new CDDSDataStoreClass().GetFreeDiskSpace(szDrive, out ulFreeBytesHigh, out ulFreeBytesLow);
		}

		// Discards the oldest previous versions, one at a time, until the drive has the target free space.
		// The latest version of a file is never discarded. 0 when reached, else 112 (disk full) with the fault flag.
		public uint DoDataDiscard(ulong ulTargetFreeBytes, out bool bDiskSpaceFault)
		{
			lock(this)
			{
				bDiskSpaceFault = false;
				List<XmlElement> previousVersions = new List<XmlElement>();
				foreach (XmlElement file in Nodes(m_catalog, "/Catalog/Client/File"))
				{
					List<XmlElement> versions = NewestFirst(Nodes(file, "Version"), "Date");
					previousVersions.AddRange(versions.GetRange(1, versions.Count - 1));
				}
				previousVersions = previousVersions.OrderBy(v => DateOf(v, "Date")).ToList();

				uint uiResult = 0;
				int iNext = 0;
				while (FreeBytes() < ulTargetFreeBytes)
				{
					if (iNext == previousVersions.Count)
					{
						bDiskSpaceFault = true;
						uiResult = 112;
						break;
					}
					RemoveVersion(previousVersions[iNext++]);
				}
				Save();
				return uiResult;
			}
		}

		// DDSMaintenance1: purge the backup sets past the retention policy
		//   ("max scheduled sets\nmax on-demand sets\nmax age of scheduled sets in weeks\nmax age of on-demand sets in weeks",
		//   a value of 0 sets no limit) and the sets flagged for deletion.
		// DDSMaintenance2: remove orphaned files older than "OrphanedRTFileAgeInDays=n" days and check every stored
		//   file against its checksum; a damaged file goes into its client's BadFiles folder and is noted.
		// DDSMaintenance3: return the noted checksum errors as text and clear them.
		public uint DoMaintenance(string szJob, string szParameters, ref string szErrors)
		{
			lock(this)
			{
				if (szJob == "DDSMaintenance1")
				{
					string[] szLimits = szParameters.Split('\n');
					string[] szTypes = new string[]{"Scheduled", "OnDemand"};
					foreach (XmlElement client in Nodes(m_catalog, "/Catalog/Client"))
					{
						for (int t = 0; t != 2; t++)
						{
							int iMaxSets = int.Parse(szLimits[t]);
							int iMaxAgeWeeks = int.Parse(szLimits[t + 2]);
							int iKept = 0;
							foreach (XmlElement set in NewestFirst(Nodes(client, "Set[@Type='" + szTypes[t] + "' and @Status!='Open']"), "Created"))
							{
								bool bPastPolicy = (set.GetAttribute("Deleted") == "True") ||
									((iMaxSets > 0) && (iKept == iMaxSets)) ||
									((iMaxAgeWeeks > 0) && (DateOf(set, "Created") < DateTime.Now.AddDays(-7 * iMaxAgeWeeks)));
								if (bPastPolicy)
								{
									PurgeSet(client, set);
								}
								else
								{
									iKept++;
								}
							}
						}
					}
				}
				else if (szJob == "DDSMaintenance2")
				{
					DateTime dtOrphanedBefore = DateTime.Now.AddDays(-double.Parse(szParameters.Substring(szParameters.IndexOf('=') + 1)));
					HashSet<string> storedFiles = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
					foreach (XmlElement version in Nodes(m_catalog, "//Version"))
					{
						storedFiles.Add(version.GetAttribute("ID") + ".lbx");
					}
					foreach (string szClientFolder in Directory.GetDirectories(m_szDDSPath))
					{
						foreach (string szFile in Directory.GetFiles(szClientFolder, "*", SearchOption.AllDirectories))
						{
							if ((Path.GetFileName(Path.GetDirectoryName(szFile)) != "BadFiles") && !storedFiles.Contains(Path.GetFileName(szFile)) &&
								(File.GetLastWriteTime(szFile) < dtOrphanedBefore))
							{
								File.Delete(szFile);
							}
						}
					}

					foreach (XmlElement version in Nodes(m_catalog, "//Version"))
					{
						string szStoredFile = VersionPathname(version);
						if (File.Exists(szStoredFile) && (Checksum(szStoredFile) != version.GetAttribute("Checksum")))
						{
							string szBadFiles = Path.Combine(Path.GetDirectoryName(Path.GetDirectoryName(szStoredFile)), "BadFiles");
							string szBadFile = Path.Combine(szBadFiles, DateTime.Now.ToString("yyyy-MM-dd-HH-mm-ss-ffff") + "-" + Path.GetFileName(szStoredFile));
							Directory.CreateDirectory(szBadFiles);
							File.Move(szStoredFile, szBadFile);
							File.SetLastWriteTime(szBadFile, DateTime.Now);
							m_sbChecksumErrors.AppendFormat("Checksum error: {0} (backup set {1}, stored {2}) moved to {3}.\r\n",
								((XmlElement) version.ParentNode).GetAttribute("Path"), version.GetAttribute("Set"), version.GetAttribute("Date"), szBadFile);
							RemoveVersion(version);
						}
					}
				}
				else
				{
					szErrors = m_sbChecksumErrors.ToString();
					m_sbChecksumErrors.Length = 0;
				}
				Save();
				return 0;
			}
		}

		// Deletes the files in the clients' BadFiles folders last written before the date; returns how many went.
		public int CleanUpOldBadFiles(DateTime dtOlderThan)
		{
			int iDeleted = 0;
			foreach (string szClientFolder in Directory.GetDirectories(m_szDDSPath))
			{
				string szBadFiles = Path.Combine(szClientFolder, "BadFiles");
				if (Directory.Exists(szBadFiles))
				{
					foreach (string szFile in Directory.GetFiles(szBadFiles))
					{
						if (File.GetLastWriteTime(szFile) < dtOlderThan)
						{
							File.Delete(szFile);
							iDeleted++;
						}
					}
				}
			}
			return iDeleted;
		}

		// Per client its latest backup sets, newest first.
		public string GetBackupSetSummaryXML(string szComputerName, int iMaxSetsPerClient)
		{
			lock(this)
			{
				XmlDocument doc = new XmlDocument();
				XmlElement report = (XmlElement) doc.AppendChild(doc.CreateElement("BackupSetReport"));
				report.SetAttribute("Server", szComputerName);
				report.SetAttribute("Date", DateTime.Now.ToString("s"));
				foreach (XmlElement client in Nodes(m_catalog, "/Catalog/Client"))
				{
					XmlElement clientReport = (XmlElement) report.AppendChild(doc.CreateElement("Client"));
					clientReport.SetAttribute("Name", client.GetAttribute("Name"));
					foreach (XmlElement set in NewestFirst(Nodes(client, "Set[@Deleted!='True']"), "Created").Take(iMaxSetsPerClient))
					{
						XmlElement setReport = (XmlElement) clientReport.AppendChild(doc.CreateElement("BackupSet"));
						foreach (string szAttribute in new string[]{"Name", "Type", "Created", "Closed", "Status"})
						{
							setReport.SetAttribute(szAttribute, set.GetAttribute(szAttribute));
						}
						long lSize = 0;
						List<XmlElement> versions = Nodes(client, "File/Version[@Set='" + set.GetAttribute("ID") + "']");
						foreach (XmlElement version in versions)
						{
							lSize += long.Parse(version.GetAttribute("Size"));
						}
						setReport.SetAttribute("Files", versions.Count.ToString());
						setReport.SetAttribute("Size", lSize.ToString());
					}
				}
				return doc.OuterXml;
			}
		}

		///////////////////////////////////
		// Backup sets and file versions //
		///////////////////////////////////
		public uint CreateBackupSet(string szClientName, string szSetName, uint uiFlags, out uint uiSetID)
		{
			lock(this)
			{
				uiSetID = 0;
				XmlElement client = Client(szClientName);
				if (Nodes(client, "Set[@Deleted!='True']").Exists(set => set.GetAttribute("Name") == szSetName))
				{
					return 183;
				}
				uiSetID = NextID();
				XmlElement newSet = (XmlElement) client.AppendChild(m_catalog.CreateElement("Set"));
				newSet.SetAttribute("ID", uiSetID.ToString());
				newSet.SetAttribute("Name", szSetName);
				newSet.SetAttribute("Type", ((uiFlags & 1) != 0) ? "OnDemand" : "Scheduled");
				newSet.SetAttribute("Created", DateTime.Now.ToString("s"));
				newSet.SetAttribute("Closed", "");
				newSet.SetAttribute("Status", "Open");
				newSet.SetAttribute("Deleted", "False");
				newSet.SetAttribute("DeleteFiles", "False");
				Directory.CreateDirectory(Path.Combine(Path.Combine(m_szDDSPath, szClientName), uiSetID.ToString()));
				Save();
				return 0;
			}
		}

		// A cancelled set is flagged for deletion; the next deletion purge removes it.
		public uint CloseBackupSet(string szClientName, uint uiSetID, bool bCancel, string szDateFileHint)
		{
			lock(this)
			{
				XmlElement set = (XmlElement) Client(szClientName).SelectSingleNode("Set[@ID='" + uiSetID + "']");
				if (set == null)
				{
					return 2;
				}
				set.SetAttribute("Closed", DateTime.Now.ToString("s"));
				set.SetAttribute("Status", bCancel ? "Cancelled" : ((szDateFileHint.IndexOf("INCOMPLETE") != -1) ? "Incomplete" : "Complete"));
				if (bCancel)
				{
					set.SetAttribute("Deleted", "True");
				}
				Save();
				return 0;
			}
		}

		// Flags the set for the next deletion purge; with bDeleteFiles even the latest file versions it holds go.
		public uint FlagDeleteBackupSet(string szClientName, string szSetID, bool bDeleteFiles)
		{
			lock(this)
			{
				XmlElement set = (XmlElement) Client(szClientName).SelectSingleNode("Set[@ID='" + szSetID.Replace("'", "") + "']");
				if (set == null)
				{
					return 2;
				}
				set.SetAttribute("Deleted", "True");
				set.SetAttribute("DeleteFiles", bDeleteFiles.ToString());
				Save();
				return 0;
			}
		}

		public static string MachineNameFromClientName(string szClientName)
		{
			return szClientName.Substring(szClientName.LastIndexOf('\\') + 1);
		}

		// The client is the first folder of a DDS path ($ROOT\<client>\...); it is added to the catalog when new.
		public void GetClientNameFromDDSPath_Add(string szDDSPath, out string szClientName)
		{
			lock(this)
			{
				szClientName = FullDDSPath(szDDSPath).Split('\\')[1];
				Client(szClientName);
				Save();
			}
		}

		public bool CreateNewTempDDSFilename(string szDDSPath, out string szTempPathname)
		{
			string szClientName;
			GetClientNameFromDDSPath_Add(szDDSPath, out szClientName);
			szTempPathname = Path.Combine(Path.Combine(m_szDDSPath, szClientName), Path.GetRandomFileName() + ".tmp");
			File.Create(szTempPathname).Close();
			return true;
		}

		// Versions are stored whole, so the difference always starts at the beginning of the file.
		public uint GetFileDataStartPosition(string szDDSPath, string szLBXPathname, string szStoreInfo, out uint uiStartPosition)
		{
			uiStartPosition = 0;
			return 0;
		}

		// Stores the received file as a new version in the client's open backup set (3 when it has none); the
		// file's previous versions beyond the maximum are dropped.
		public uint AddFile(string szDDSPath, string szLBXPathname, string szLBDPathname, string szStoreInfo, uint uiMaxRevByteStreamWrite, uint uiMinRevByteStreamWrite, ref uint uiDDSOffset, ref uint uiDDSSize, bool bDeleteSourceFiles)
		{
			lock(this)
			{
				szDDSPath = FullDDSPath(szDDSPath);
				XmlElement client = Client(szDDSPath.Split('\\')[1]);
				XmlElement set = NewestFirst(Nodes(client, "Set[@Status='Open']"), "Created").FirstOrDefault();
				if (set == null)
				{
					return 3;
				}
				XmlElement file = Nodes(client, "File").Find(f => f.GetAttribute("Path") == szDDSPath);
				if (file == null)
				{
					file = (XmlElement) client.AppendChild(m_catalog.CreateElement("File"));
					file.SetAttribute("Path", szDDSPath);
				}
				XmlElement version = m_catalog.CreateElement("Version");
				version.SetAttribute("ID", NextID().ToString());
				version.SetAttribute("Set", set.GetAttribute("ID"));
				version.SetAttribute("Date", DateTime.Now.ToString("s"));
				foreach (string szField in new string[]{"BT", "MT", "OS"})
				{
					version.SetAttribute(szField, Field(szStoreInfo, '|', szField));
				}
				file.AppendChild(version);
				string szStoredFile = VersionPathname(version);
				Directory.CreateDirectory(Path.GetDirectoryName(szStoredFile));
				File.Move(szLBXPathname, szStoredFile);
				File.Delete(szLBDPathname);
				version.SetAttribute("Size", new FileInfo(szStoredFile).Length.ToString());
				version.SetAttribute("Checksum", Checksum(szStoredFile));
				uiDDSOffset = 0;
				uiDDSSize = uint.Parse(version.GetAttribute("Size"));

				List<XmlElement> versions = NewestFirst(Nodes(file, "Version"), "Date");
				for (int i = (int) m_uiMaxPreviousVersions + 1; i < versions.Count; i++)
				{
					RemoveVersion(versions[i]);
				}
				Save();
				return 0;
			}
		}

		// Lists the folder's subfolders (FD=name) and its files' versions (FN=name, BT, MT, OS, SI), one a line.
		public uint EnumFolder(string szDDSPath, ref StringBuilder sbResponse)
		{
			lock(this)
			{
				string szPrefix = FullDDSPath(szDDSPath).TrimEnd('\\') + "\\";
				List<string> folders = new List<string>();
				foreach (XmlElement file in Nodes(m_catalog, "/Catalog/Client/File"))
				{
					string szPath = file.GetAttribute("Path");
					if (szPath.StartsWith(szPrefix, StringComparison.OrdinalIgnoreCase))
					{
						string szName = szPath.Substring(szPrefix.Length);
						if (szName.IndexOf('\\') != -1)
						{
							szName = szName.Substring(0, szName.IndexOf('\\'));
							if (!folders.Contains(szName))
							{
								folders.Add(szName);
								sbResponse.Append("FD=" + szName + "\n");
							}
						}
						else
						{
							foreach (XmlElement version in Nodes(file, "Version"))
							{
								sbResponse.AppendFormat("FN={0}\tBT={1}\tMT={2}\tOS={3}\tSI={4}\n", szName, version.GetAttribute("BT"), version.GetAttribute("MT"), version.GetAttribute("OS"), version.GetAttribute("Set"));
							}
						}
					}
				}
				return 0;
			}
		}

		// No security descriptors are kept in this store: a stored version gives an empty one.
		public uint GetFileSDData(string szDDSPathname, string szBackupDate, string szStreamName, out object oSDData)
		{
			lock(this)
			{
				oSDData = new byte[0];
				return (FindVersions(szDDSPathname, szBackupDate).Count > 0) ? 0u : 2u;
			}
		}

		public uint GetFileStreamData(string szDDSPathname, string szBackupDate, string szStream, out string szStreamName, out ulong lLBXSize, out ulong lTotalStreamByteSize, out ulong lLBXStreamOffset, out IntPtr fileHandle)
		{
			lock(this)
			{
				List<XmlElement> versions = FindVersions(szDDSPathname, szBackupDate);
				szStreamName = (versions.Count > 0) ? VersionPathname(versions[0]) : "";
				lLBXSize = (versions.Count > 0) ? (ulong) new FileInfo(szStreamName).Length : 0;
				lTotalStreamByteSize = lLBXSize;
				lLBXStreamOffset = 0;
				fileHandle = (IntPtr) (-1);
				return (versions.Count > 0) ? 0u : 2u;
			}
		}

		// As GetFileStreamData, with an open handle to the stored file that the caller then owns.
		public uint GetDEFFileStreamData(string szDDSPathname, string szBackupDate, string szStream, out string szStreamName, out ulong lLBXSize, out ulong lTotalStreamByteSize, out ulong lLBXStreamOffset, out IntPtr fileHandle)
		{
			uint uiResult = GetFileStreamData(szDDSPathname, szBackupDate, szStream, out szStreamName, out lLBXSize, out lTotalStreamByteSize, out lLBXStreamOffset, out fileHandle);
			if (uiResult == 0)
			{
				FileStream stream = File.OpenRead(szStreamName);
				fileHandle = stream.SafeFileHandle.DangerousGetHandle();
				stream.SafeFileHandle.SetHandleAsInvalid();
			}
			return uiResult;
		}

		// 0 when the latest version matches the modified time and size, 80 when the file has changed, 2 when none is stored.
		public uint DoesFileExist(string szDDSPathname, string szModifiedDate, string szOriginalFileSize, uint uiSetID, bool bForceGetFromLBX, out int iFileID, out string szBackupDate)
		{
			lock(this)
			{
				List<XmlElement> versions = NewestFirst(FindVersions(szDDSPathname, ""), "Date");
				iFileID = -1;
				szBackupDate = "";
				if (versions.Count == 0)
				{
					return 2;
				}
				iFileID = int.Parse(versions[0].GetAttribute("ID"));
				szBackupDate = versions[0].GetAttribute("BT");
				return ((versions[0].GetAttribute("MT") == szModifiedDate) && (versions[0].GetAttribute("OS") == szOriginalFileSize)) ? 0u : 80u;
			}
		}

		// Deletes the file's version of that backup time (every version when none is given).
		public uint DeleteFile(string szDDSPathname, string szBackupDate, bool bRecycle)
		{
			lock(this)
			{
				List<XmlElement> versions = FindVersions(szDDSPathname, szBackupDate);
				versions.ForEach(RemoveVersion);
				Save();
				return (versions.Count > 0) ? 0u : 2u;
			}
		}

		public uint DeleteFolder(string szDDSPath)
		{
			lock(this)
			{
				string szPrefix = FullDDSPath(szDDSPath).TrimEnd('\\') + "\\";
				Nodes(m_catalog, "/Catalog/Client/File/Version").FindAll(v => ((XmlElement) v.ParentNode).GetAttribute("Path").StartsWith(szPrefix, StringComparison.OrdinalIgnoreCase)).ForEach(RemoveVersion);
				Save();
				return 0;
			}
		}

		/////////////
		// Helpers //
		/////////////
		string CatalogPathname
		{
			get { return Path.Combine(m_szDDSPath, CatalogFileName); }
		}

		void Save()
		{
			m_catalog.Save(CatalogPathname);
		}

		ulong FreeBytes()
		{
			uint uiHigh, uiLow;
			GetFreeDiskSpace(m_szDDSPath.Substring(0, m_szDDSPath.IndexOf('\\') + 1), out uiHigh, out uiLow);
			return ((ulong) uiHigh << 32) + uiLow;
		}

		uint NextID()
		{
			uint uiID = uint.Parse(m_catalog.DocumentElement.GetAttribute("NextID"));
			m_catalog.DocumentElement.SetAttribute("NextID", (uiID + 1).ToString());
			return uiID;
		}

		XmlElement Client(string szClientName)
		{
			XmlElement client = Nodes(m_catalog, "/Catalog/Client").Find(c => string.Compare(c.GetAttribute("Name"), szClientName, true) == 0);
			if (client == null)
			{
				client = (XmlElement) m_catalog.DocumentElement.AppendChild(m_catalog.CreateElement("Client"));
				client.SetAttribute("Name", szClientName);
				Directory.CreateDirectory(Path.Combine(m_szDDSPath, szClientName));
			}
			return client;
		}

		static string FullDDSPath(string szDDSPath)
		{
			return szDDSPath.StartsWith("$ROOT\\") ? szDDSPath : "$ROOT\\" + szDDSPath;
		}

		List<XmlElement> FindVersions(string szDDSPathname, string szBackupDate)
		{
			szDDSPathname = FullDDSPath(szDDSPathname);
			return Nodes(m_catalog, "/Catalog/Client/File/Version").FindAll(v => (string.Compare(((XmlElement) v.ParentNode).GetAttribute("Path"), szDDSPathname, true) == 0) &&
				((szBackupDate.Length == 0) || (v.GetAttribute("BT") == szBackupDate)));
		}

		string VersionPathname(XmlElement version)
		{
			string szClientName = ((XmlElement) version.ParentNode.ParentNode).GetAttribute("Name");
			return Path.Combine(Path.Combine(Path.Combine(m_szDDSPath, szClientName), version.GetAttribute("Set")), version.GetAttribute("ID") + ".lbx");
		}

		// Deletes the stored file and its catalog entry (and the file's entry once it has no versions left).
		void RemoveVersion(XmlElement version)
		{
			File.Delete(VersionPathname(version));
			XmlNode file = version.ParentNode;
			file.RemoveChild(version);
			if (file.SelectSingleNode("Version") == null)
			{
				file.ParentNode.RemoveChild(file);
			}
		}

		// Removes the set and its file versions, keeping a version that is its file's latest unless the set's files
		// are to be deleted too.
		void PurgeSet(XmlElement client, XmlElement set)
		{
			bool bDeleteFiles = (set.GetAttribute("DeleteFiles") == "True");
			foreach (XmlElement version in Nodes(client, "File/Version[@Set='" + set.GetAttribute("ID") + "']"))
			{
				if (bDeleteFiles || (NewestFirst(Nodes(version.ParentNode, "Version"), "Date")[0] != version))
				{
					RemoveVersion(version);
				}
			}
			client.RemoveChild(set);
		}

		static List<XmlElement> Nodes(XmlNode node, string szXPath)
		{
			return node.SelectNodes(szXPath).Cast<XmlElement>().ToList();
		}

		static DateTime DateOf(XmlElement element, string szAttribute)
		{
			return XmlConvert.ToDateTime(element.GetAttribute(szAttribute), XmlDateTimeSerializationMode.Local);
		}

		// Of two entries with the same date, the later one in the catalog counts as the newer.
		static List<XmlElement> NewestFirst(IEnumerable<XmlElement> elements, string szDateAttribute)
		{
			return elements.Reverse().OrderByDescending(e => DateOf(e, szDateAttribute)).ToList();
		}

		static string Field(string szText, char cSeparator, string szKey)
		{
			foreach (string szField in szText.Split(cSeparator))
			{
				if (szField.StartsWith(szKey + "="))
				{
					return szField.Substring(szKey.Length + 1);
				}
			}
			return "";
		}

		static string Checksum(string szPathname)
		{
			using (FileStream stream = File.OpenRead(szPathname))
			using (MD5 md5 = MD5.Create())
			{
				return BitConverter.ToString(md5.ComputeHash(stream)).Replace("-", "");
			}
		}
	}
}
