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

		delegate bool Request(DDSClientCommsEngine engine, out string szError);

		// Connects, logs in and runs request (if any) on the connection; false with the error's text when any fails
		bool Run(DDSClientPeerRemotingServices peerServices, Request request, out string szError)
		{
			DDSClientCommsEngine engine = null;
			try
			{
				engine = new DDSClientCommsEngine(peerServices);
				MsgHeader reply;
				return engine.SendRequest(DBackupMsgType.DBackupMsgType_DDSClient_ServerLoginRequest, peerServices.m_szProductKey, out reply, out szError)
					&& (request == null || request(engine, out szError));
			}
			catch (Exception ex)
			{
				m_log.LogException(ex);
				szError = ex.Message;
				return false;
			}
			finally
			{
				if (engine != null)
				{
					engine.Close();
				}
			}
		}

		public bool Login(DDSClientPeerRemotingServices peerServices, out string szError)
		{
			return Run(peerServices, null, out szError);
		}

		/// <summary>
		/// Adds the folder's entries to alFolderContents: its subfolders ("FD=name" lines of the listing) and
		/// every stored version of its files ("FN=name\tBT=backup time\tMT=modified ticks\tOS=size\tSI=set").
		/// </summary>
		public bool GetFolderContents(DDSClientPeerRemotingServices peerServices, string szRemotePath, ArrayList alFolderContents, out string szError)
		{
			return Run(peerServices, delegate (DDSClientCommsEngine engine, out string szRequestError)
			{
				MsgHeader reply;
				if (!engine.SendRequest(DBackupMsgType.DBackupMsgType_DDSClient_FolderInfoRequest, szRemotePath, out reply, out szRequestError))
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
			}, out szError);
		}

		/// <summary>
		/// Restores the version of szRemotePathname stored at szBackupDate to szTargetPathname (its folder is
		/// created), with the file's times. The store keeps no security data, so bRestoreSecurity changes nothing.
		/// </summary>
		public bool RestoreRemoteFile(DDSClientPeerRemotingServices peerServices, string szRemotePathname, string szBackupDate, string szCreatedTicks, string szLastModifiedTicks, long lOriginalSize, string szTargetPathname, bool bRestoreSecurity, out string szError)
		{
			return Run(peerServices, delegate (DDSClientCommsEngine engine, out string szRequestError)
			{
				MsgHeader reply;
				if (!engine.SendRequest(DBackupMsgType.DBackupMsgType_DDSClient_FileRestoreRequest, "FN=" + szRemotePathname + "\nBT=" + szBackupDate, out reply, out szRequestError))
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
			}, out szError);
		}
	}
}
