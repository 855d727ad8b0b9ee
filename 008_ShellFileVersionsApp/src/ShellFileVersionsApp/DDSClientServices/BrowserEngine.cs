using System;
using System.Collections;
using System.IO;
using System.Text;
using DBackupCommsEngine;

namespace DDSClientServices
{
	/// <summary>
	/// Browses and restores a backup on the backup server. Each call connects, logs in with the product key,
	/// sends its request and reads the reply; a refused request gives the server's error as text.
	/// Remote paths are "backup set\C:\folder\file" (the server adds "$ROOT\").
	/// </summary>
	public class BrowserEngine
	{
		DDSErrorLib.LBLogger m_log = new DDSErrorLib.LBLogger("BrowserEngine");

		// The connection once logged in; null with the error's text when either fails
		DDSClientCommsEngine Connect(DDSClientPeerRemotingServices peerServices, out string szError)
		{
			DDSClientCommsEngine engine = null;
			try
			{
				engine = new DDSClientCommsEngine(peerServices);
				MsgHeader reply;
				if (engine.SendRequest(DBackupMsgType.DBackupMsgType_DDSClient_ServerLoginRequest, peerServices.m_szProductKey, out reply, out szError))
				{
					return engine;
				}
			}
			catch (Exception ex)
			{
				m_log.LogException(ex);
				szError = ex.Message;
			}
			if (engine != null)
			{
				engine.Close();
			}
			return null;
		}

		public bool Login(DDSClientPeerRemotingServices peerServices, out string szError)
		{
			DDSClientCommsEngine engine = Connect(peerServices, out szError);
			if (engine == null)
			{
				return false;
			}
			engine.Close();
			return true;
		}

		/// <summary>
		/// Adds the folder's entries to alFolderContents: its subfolders ("FD=name" lines of the listing) and
		/// every stored version of its files ("FN=name\tBT=backup time\tMT=modified ticks\tOS=size\tSI=set").
		/// </summary>
		public bool GetFolderContents(DDSClientPeerRemotingServices peerServices, string szRemotePath, ArrayList alFolderContents, out string szError)
		{
			DDSClientCommsEngine engine = Connect(peerServices, out szError);
			if (engine == null)
			{
				return false;
			}
			try
			{
				MsgHeader reply;
				if (!engine.SendRequest(DBackupMsgType.DBackupMsgType_DDSClient_FolderInfoRequest, szRemotePath, out reply, out szError))
				{
					return false;
				}
				string szHostDDSName = "";
				foreach (string szLine in Encoding.Unicode.GetString(engine.ReadData(reply.lDataSize)).Split('\n'))
				{
					string[] fields = szLine.Split('\t');
					string szName = fields[0].Substring(fields[0].IndexOf('=') + 1);
					if (fields[0].StartsWith("DDSServer="))
					{
						szHostDDSName = szName;
					}
					else if (fields[0].StartsWith("FD="))
					{
						alFolderContents.Add(new BaseFolderEntry(BaseFolderEntry.enumEntryType.enFolder, szName));
					}
					else if (fields[0].StartsWith("FN="))
					{
						BaseFileFolderEntry bffe = new BaseFileFolderEntry(szName);
						bffe.m_szHostDDSName = szHostDDSName;
						bffe.m_szBackupTime = fields[1].Substring(3);
						bffe.m_dtLastModified = new DateTime(long.Parse(fields[2].Substring(3)));
						// The listing gives no creation time
						bffe.m_dtCreated = bffe.m_dtLastModified;
						bffe.m_lOriginalSize = long.Parse(fields[3].Substring(3));
						alFolderContents.Add(bffe);
					}
				}
				return true;
			}
			catch (Exception ex)
			{
				m_log.LogException(ex);
				szError = ex.Message;
				return false;
			}
			finally
			{
				engine.Close();
			}
		}

		/// <summary>
		/// Restores the version of szRemotePathname stored at szBackupDate to szTargetPathname (its folder is
		/// created), with the file's times. The store keeps no security data, so bRestoreSecurity changes nothing.
		/// </summary>
		public bool RestoreRemoteFile(DDSClientPeerRemotingServices peerServices, string szRemotePathname, string szBackupDate, string szCreatedTicks, string szLastModifiedTicks, long lOriginalSize, string szTargetPathname, bool bRestoreSecurity, out string szError)
		{
			DDSClientCommsEngine engine = Connect(peerServices, out szError);
			if (engine == null)
			{
				return false;
			}
			try
			{
				MsgHeader reply;
				if (!engine.SendRequest(DBackupMsgType.DBackupMsgType_DDSClient_FileRestoreRequest, "FN=" + szRemotePathname + "\nBT=" + szBackupDate, out reply, out szError))
				{
					return false;
				}
				Directory.CreateDirectory(szTargetPathname.Substring(0, szTargetPathname.LastIndexOf('\\')));
				using (FileStream file = File.Create(szTargetPathname))
				{
					engine.ReadData(file, reply.lDataSize);
				}
				File.SetCreationTime(szTargetPathname, new DateTime(long.Parse(szCreatedTicks)));
				File.SetLastWriteTime(szTargetPathname, new DateTime(long.Parse(szLastModifiedTicks)));
				return true;
			}
			catch (Exception ex)
			{
				m_log.LogException(ex);
				szError = ex.Message;
				return false;
			}
			finally
			{
				engine.Close();
			}
		}
	}
}
