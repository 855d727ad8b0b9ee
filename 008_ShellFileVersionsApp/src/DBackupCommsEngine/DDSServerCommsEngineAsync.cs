/*
 * Serves one client connection of a backup store as a chain of asynchronous reads and writes on a
 * single stream. Each read completion advances a three-state receiver: message header, UTF-16 text
 * ending in "::", or binary payload. A finished request goes to a handler, which replies by
 * serializing a header into the shared raw buffer and starting a write. HandleSendCallback then
 * finishes partial writes, streams any payload in chunks from memory or a file, and either awaits
 * the next header or calls Finish. Only one operation is ever outstanding, because the buffers,
 * the counters and currentMsgHeader serve both directions.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Text;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Collections.Generic;
using ByteLevelFileLibCPPATLLib;
using DBackupCommsEngine.DDSServerCommsEngineAsyncEvents;
using DDSDataInterface;
using DDSDataStorage;

namespace DBackupCommsEngine
{
	/// <summary>
	/// Relies on members inherited from CommsEngine, among them m_log, MsgHeaderToByteBuffer,
	/// ReceiveMsgHeader, m_iHeaderSizeInBytes, _BufferSize and DecompressFromBase64. An upload runs
	/// in three steps. A DataInfo request creates the temp file and is answered with an ACK.
	/// StoreData chunks are then appended to that file without replies. The final chunk ends in
	/// WriteBinaryDataToDDS, which diffs the file, stores it and sends one StoreResult.
	/// </summary>
	public class DDSServerCommsEngineAsync : CommsEngine
	{
		/// <summary>
		/// Raised with empty EventArgs by HandleClientResyncAdminRequest. It is invoked without a
		/// null check, so a handler must be attached before an admin resync request can arrive.
		/// </summary>
		public event ClientResyncEventHandler m_eventClientResyncEvent;

		/// <summary>
		/// Raised by SetServerPolicy only after the policy file was written. Like the resync event
		/// it is invoked without a null check.
		/// </summary>
		public event ServerPolicyChangedEventHandler m_eventServerPolicyChangedEvent;

		/// <summary>
		/// Raised from Finish when the client stream is closed. It carries the remote endpoint
		/// saved by the constructor and is checked for null before use.
		/// </summary>
		public event DDSServerCommsEngineAsync_ConnectionClosedEventHandler _eventConnectionClosed;

		/// <summary>
		/// Raised by the create and close backup set handlers when the client's request carries a
		/// true alert flag. It is invoked without a null check.
		/// </summary>
		public event DDSServerCommsEngineAsyncEvents_AsyncAlertEventHandler _eventAsyncAlert;

		/// <summary>
		/// Receive phases of HandleRx. The state decides how the next completed read is
		/// interpreted. SetupForNextRx, the Ack send path and Finish(false) reset it to
		/// State_ReceiveMsgHeader.
		/// </summary>
		public enum States
		{
			/// <summary>
			/// Bytes accumulate in _rxBufferStream until ReceiveMsgHeader can parse a whole header
			/// from the start of the receive array.
			/// </summary>
			State_ReceiveMsgHeader = 0,
			/// <summary>
			/// Bytes are decoded as UTF-16 into m_sb until the accumulated text ends with two
			/// colons.
			/// </summary>
			State_ReceiveTextData = 1,
			/// <summary>
			/// Bytes are appended to _rxBufferStream until m_lTotalBytesReceived reaches the
			/// header's lDataSize.
			/// </summary>
			State_ReceiveBinaryData = 2,
		}
		/*****************************************************/
		private const long BufferSize = 65564;
		/// <summary>
		/// The client connection. Every read and write in this class goes through it, and
		/// Finish(true) closes it and sets it to null, after which nothing may post another
		/// operation.
		/// </summary>
		System.IO.Stream				_stream;

		/// <summary>
		/// Computes the diff definition between an uploaded LBX temp file and a new LBD file in
		/// WriteBinaryDataToDDS.
		/// </summary>
		F2FByteLevelFileControlClass m_ByteLevelFileControlClass = new F2FByteLevelFileControlClass();

		/// <summary>
		/// Count of undecoded bytes held at the start of _rawBuffer while text is received. It is
		/// always 0 or 1: the odd byte of a split UTF-16 character that waits for the next read.
		/// </summary>
		long							m_lCurrentBufferContentLength = 0;
		/// <summary>
		/// Size of the write in flight. DoBeginWrite records it and HandleSendCallback reads and
		/// clears it, because EndWrite reports no byte count.
		/// </summary>
		int								_bytesInTxOp = 0;

		/// <summary>
		/// Target of every BeginRead and also the array that outgoing headers are serialized into.
		/// A read and a write on it must never overlap.
		/// </summary>
		byte[]							_rawBuffer = new byte[BufferSize];
		/// <summary>
		/// Backing array of _rxBufferStream, twice BufferSize long so that a header read and the
		/// payload reads that follow can accumulate. Headers are parsed from its start.
		/// </summary>
		byte[]							_bufferStreamRxBuffer = new byte[2*BufferSize];
		/// <summary>
		/// MemoryStream over the fixed array above, created in DoRecieveBackupData. Because it is
		/// built on an existing array it cannot grow, so writing past 2*BufferSize bytes throws.
		/// </summary>
		MemoryStream					_rxBufferStream;
		/// <summary>
		/// Handed to CryptoStreamWrapper.WriteFromZipStream for compressed chunks. Finish closes it
		/// and sets it to null.
		/// </summary>
		GZipStream						_zipStream = null;

		/// <summary>
		/// Current receive phase, read by HandleRx on every read completion.
		/// </summary>
		States							currentState = States.State_ReceiveMsgHeader;
		/// <summary>
		/// Holds the last received header, then is overwritten in place by each reply.
		/// HandleSendCallback therefore dispatches on the reply's msgType, not the request's.
		/// </summary>
		MsgHeader						currentMsgHeader = new MsgHeader();

		/// <summary>
		/// Bytes counted for the current message. In the header and binary phases it counts from
		/// the first header byte, and the Process methods subtract the header and extra-data sizes
		/// to leave only payload bytes.
		/// </summary>
		long							m_lTotalBytesReceived = 0;
		/// <summary>
		/// Bytes of the current outgoing buffer already written. HandleSendCallback compares this
		/// with the count below to decide whether the same buffer must continue.
		/// </summary>
		long							m_lTotalBytesInBufferTxed = 0;
		/// <summary>
		/// Size of the current outgoing buffer: the serialized header during a header phase, or the
		/// whole payload or one file chunk during a data phase.
		/// </summary>
		long							m_lTotalBytesInBufferToTx = 0;

		/// <summary>
		/// Total file-stream bytes a restore or DEF data phase must send. SendDDSFileBinaryData or
		/// SendDDSDefinitionBinaryData sets it.
		/// </summary>
		long							m_lTotalBytesInStreamToTx = 0;
		/// <summary>
		/// File-stream bytes already read into the chunk buffer. The data phase ends when this
		/// reaches the total above.
		/// </summary>
		long							m_lTotalBytesInStreamTxed = 0;
		/// <summary>
		/// Payload of the data phase of a two-phase reply: either a whole UTF-16 string or one
		/// chunk read from a file stream.
		/// </summary>
		byte[]							m_byteInMemoryTxData = null;

		/// <summary>
		/// Path of the upload temp file. Non-null means an upload is in progress, and
		/// CreateTempFile then refuses to start another. Finish deletes the file and clears the
		/// path.
		/// </summary>
		string							tempFilePathname = null;

		/// <summary>
		/// Used only to build the decryptor for a DEF stream in HandleDDSFileExistsRequest, keyed
		/// with m_Key and m_IV.
		/// </summary>
		SymmetricAlgorithm				m_rijn = SymmetricAlgorithm.Create();
		/// <summary>
		/// Request text of the message being handled, taken from m_sb once the terminator arrives.
		/// Handlers strip and reparse it in place, and WriteBinaryDataToDDS rewrites it.
		/// </summary>
		string							m_szTextData = null;
		/// <summary>
		/// Collects decoded text across reads until it ends with "::". HandleEndOfTextReceive and
		/// ProcessStringDataRx empty it.
		/// </summary>
		StringBuilder					m_sb = new StringBuilder();

		/// <summary>
		/// Storage back end for every file, folder and backup set operation. WriteBinaryDataToDDS
		/// refuses to run while it is null.
		/// </summary>
		BackupDataManager				m_BackupDataManager = null;
		/// <summary>
		/// Wraps whichever file the current request uses: the upload temp file, a restore file or a
		/// DEF stream. Finish closes it.
		/// </summary>
		DDSStreamWrapper.CryptoStreamWrapper m_CryptoStreamWrapper = null;

		/// <summary>
		/// Statistics shared by every connection because the field is static. Backups, restores and
		/// set closes update it, and the volume status and general info requests read it.
		/// </summary>
		public static DDSStats.LBStats m_Stats = new DDSStats.LBStats();

		// Licencing info
		bool							m_bLicenseOK = false;
		/// <summary>
		/// Product key that the first line of a login must match, compared without regard to case.
		/// </summary>
		string							_productKey = "";

		// Data encryption keys
		byte[]							m_Key = null;
		/// <summary>
		/// IV paired with m_Key for the DEF stream decryptor. Neither array is changed after
		/// construction.
		/// </summary>
		byte[]							m_IV = null;
		/// <summary>
		/// The password key and the IV below start with the same bytes as the data key and IV.
		/// GenerateNewPasswordCryptoHash rewrites their first 16 bytes in place after each failed
		/// password login, so both arrays must be at least 16 bytes long.
		/// </summary>
		byte[]							m_PasswordKey = null;
		byte[]							m_PasswordIV = null;

		// Login variables
		bool							_loggedInAdmin = false;
		/// <summary>
		/// Set by a product-key match during login. Until it is true, every request except login is
		/// answered with access denied. The admin flag above additionally requires a matching
		/// password hash.
		/// </summary>
		bool							_loggedInClient = false;

		// Key generation
		string							m_szComputerName;
		/// <summary>
		/// Created the first time a password login fails and kept for drawing later challenge
		/// values.
		/// </summary>
		RandomNumberGenerator			m_randomNumbers = null;

		// Server start time
		public static DateTime			m_dtServerStartTime;

		// Store the remote endpoint to send back in the Log Event Alert
		System.Net.IPEndPoint			_remoteEndPoint = null;

		/*****************************************************/
		public DDSServerCommsEngineAsync( Stream workerStream, BackupDataManager backupDataManager, bool bLicenseOK, byte[] PWKey, byte[] PWIV, string szComputerName, string productKey, System.Net.IPEndPoint remoteEndPoint)
		{
			// Stores the connection's collaborators and settings. No I/O starts until
			// DoRecieveBackupData is called.
			m_log = new DDSErrorLib.LBLogger("DDSServerCommsEngineAsync");

			// Save the incoming remote endpoint
			_remoteEndPoint = remoteEndPoint;

			_stream = workerStream;

			m_BackupDataManager = backupDataManager;

			// Save the license expiry information
			m_bLicenseOK = bLicenseOK;

			// Save the encryption keys
			m_Key = new byte[PWKey.Length];
			// The key and IV are copied into new arrays rather than kept. In-place rewrites of the
			// password key and IV therefore never reach the caller's arrays or m_Key and m_IV.
			PWKey.CopyTo(m_Key, 0);
			m_IV = new byte[PWIV.Length];
			PWIV.CopyTo(m_IV, 0);
			m_PasswordKey = new byte[PWKey.Length];
			PWKey.CopyTo(m_PasswordKey, 0);
			m_PasswordIV = new byte[PWIV.Length];
			PWIV.CopyTo(m_PasswordIV, 0);

			// Save the machine name
			m_szComputerName = szComputerName;

			// Save the product key
			_productKey = productKey;
		}

		////////////////
		// Properties //
		////////////////
		private bool	ClientLoggedIn
		{
			get
			{
				// Read-only view used by HandleEndOfTextReceive to let only login requests through
				// before a successful login.
				return _loggedInClient;
			}
		}

		//////////////
		// Security //
		//////////////
		private bool TestResourceAccess(string szResource)
		{
			// If you can't access the specified resource, return false; the root may end in separators
			string szRoot = szResource.TrimEnd('\\');
			// Trimming trailing backslashes makes "$ROOT" and "$ROOT\" equal, and an empty or
			// all-backslash path trims to "". Both forms name the store root, which only an admin
			// login may reach. A deeper path such as "$ROOT\ClientA" is allowed for any login.
			if(((szRoot == "$ROOT") || (szRoot.Length == 0)) && (_loggedInAdmin == false))
			{
				return false;
			}
			return true;
		}

		///////////////
		// Data Prep //
		///////////////
		private string	CleanRxedStringAndDecompress(string szIn)
		{
			// Chop the $EOF$
			string szOut = CleanRxedString(szIn);

			// Decompress the base-64 string
			return DecompressFromBase64(szOut);
		}
		/// <summary>
		/// Removes the two-colon terminator that ends every text message, but only when both final
		/// characters are colons. "a::" becomes "a", while "a:" or a string shorter than two
		/// characters comes back unchanged.
		/// </summary>
		private string	CleanRxedString(string szIn)
		{
			if(szIn.Length >= 2 && szIn[szIn.Length - 1] == ':' && szIn[szIn.Length - 2] == ':')
			{
				szIn = szIn.Remove(szIn.Length-2, 2);
			}
			return szIn;
		}

		/// <summary>
		/// Starts an upload by deriving a store path from the DataInfo text and opening an
		/// appending writer on a fresh temp file. Returns false if an upload is already in
		/// progress, if the text has no '|', or on any exception. HandleDDSDataInfo turns the
		/// result into a positive or negative ACK.
		/// </summary>
		private bool CreateTempFile()
		{
			// The path is cleared only by Finish, so a second DataInfo before the current upload
			// ends is refused.
			if (this.tempFilePathname != null)
			{
				return false;
			}
			try
			{
				// create a file and open a writer to it
				int iDDSPathOpIdx = this.m_szTextData.IndexOf("|");
				String dBackupFileName;
				if(iDDSPathOpIdx != -1)
				{
					int iOpModeIdx = m_szTextData.IndexOf("OP=");
					// The name runs from just after "OP=" up to the first '|'.
					// "OP=Client\Docs\a.txt|T=lbx|V=2" yields "Client\Docs\a.txt", which becomes
					// "$ROOT\Client\Docs\a.txt". If the first '|' comes before "OP=", the length
					// is negative and Substring throws into the catch.
					dBackupFileName = m_szTextData.Substring(iOpModeIdx + 3, iDDSPathOpIdx - (iOpModeIdx + 3));
					//Modify file path for temporary file use
					dBackupFileName = "$ROOT\\" + dBackupFileName;
				}
				else
				{
					return false;
				}

				// BackupDataManager picks a temp file name for that store path. The wrapper on the
				// next line opens it for appending writes.
				CreateTempFile(dBackupFileName, out tempFilePathname);
				m_CryptoStreamWrapper = new DDSStreamWrapper.CryptoStreamWrapper(tempFilePathname, 0, FileMode.Append, FileAccess.Write);

			}
			catch (Exception e)
			{
				System.Console.Write(e.ToString());
				return false;
			}
			return true;
		}

		/// <summary>
		/// Thin wrapper over BackupDataManager.CreateNewTempDDSFilename that returns false when the
		/// manager declines. Exceptions are written to the console.
		/// </summary>
		private bool CreateTempFile(string inputPath, out string TemporaryDDSFilePath)
		{
			TemporaryDDSFilePath = null;
			try
			{
				// create a file and open a writer to it
				if (!m_BackupDataManager.CreateNewTempDDSFilename(inputPath, out TemporaryDDSFilePath))
				{
					return false;
				}
			}
			catch (Exception e)
			{
				System.Console.Write(e.ToString());
			}
			return true;
		}

		/// <summary>
		/// Writes one received chunk to the upload temp file. Plain chunks go straight to the
		/// wrapper's fout at the given offset and length. Compressed chunks ignore Buffer, iOffset
		/// and bytesToWrite: WriteFromZipStream reads the whole chunk from _rxBufferStream and is
		/// told the uncompressed size. Any exception is logged and turns into false.
		/// </summary>
		private bool WriteBufferToTempFile(byte[] Buffer, int iOffset, int bytesToWrite, bool useZipStream, int uncompressedSizeIfCompressed)
		{
			bool retval = false;
			try
			{
				if(useZipStream == true)
				{
					// After receiving, the memory stream sits at the end of the data, so it is
					// rewound for the decompressor to read from position 0.
					this._rxBufferStream.Seek(0, System.IO.SeekOrigin.Begin);
					this.m_CryptoStreamWrapper.WriteFromZipStream(this._zipStream, uncompressedSizeIfCompressed, this._rxBufferStream);
				}
				else
				{
					// write the string to it
					this.m_CryptoStreamWrapper.fout.Write(Buffer, iOffset, bytesToWrite);
				}
				retval = true;
			}
			catch(Exception ex)
			{

				m_log.LogException(ex);
			}

			return retval;
		}


		/// <summary>
		/// Finalizes an upload once the last chunk is on disk. It parses the store path, closes the
		/// temp file, stamps the completion time, computes a diff against the stored data, adds
		/// both files to the store and sends the StoreResult reply. A missing manager or unparsable
		/// text returns false with no reply, which closes the connection. Every later failure is
		/// reported to the client as a failed store result.
		/// </summary>
		private bool WriteBinaryDataToDDS()
		{
			// The final chunk's extra data, such as "E" or "C", would otherwise be serialized with
			// the StoreResult header, because MsgHeaderToByteBuffer writes szExtraData
			// (SendDDSDefinitionBinaryData relies on this).
			currentMsgHeader.szExtraData = "";
			// Make sure we are inited before we get any data!
			if (m_BackupDataManager == null)
			{
				return false;
			}

			// Do some basic checks
			if ((m_szTextData == null) ||(m_szTextData.Length < 4))
			{
				return false;
			}

			// DDS_PATH|OP=MODE
			int MODE_IDX = m_szTextData.IndexOf("|");
			if (MODE_IDX == -1)
			{
				return false;
			}

			// Parse the DDS_PATH|OP=...
			string DDS_PATH = m_szTextData.Substring(0, MODE_IDX);
			// From here on m_szTextData holds only the attribute fields after the first '|'. The
			// version, the type markers and the time stamp are all read from this remainder.
			m_szTextData = m_szTextData.Substring(MODE_IDX + 1); // szStoreInfo has the OP_MODE...

			// Look for the OP= 
			MODE_IDX = DDS_PATH.IndexOf("OP=");
			// DDS_PATH is then cut to what follows "OP=", so "OP=Client\Docs\a.txt" gives
			// "Client\Docs\a.txt", the same path CreateTempFile used without its "$ROOT\" prefix.
			if (MODE_IDX == -1)
			{
				return false;
			}

			// Pull the OP mode
			DDS_PATH = DDS_PATH.Substring(MODE_IDX + 3);

			// Ok, finish off this file.
			bool bRetval = false;
			try
			{
				// Close the temp file for this pass...
				this.m_CryptoStreamWrapper.m_encStream.Close();
				// Both streams on the temp file are closed before it is renamed and handed to the
				// diff step, which must see the complete file.
				this.m_CryptoStreamWrapper.fout.Close();

				// Stamp it with the completion time...
				DateTime CompletionTime = DateTime.Now;
				long lTime = CompletionTime.ToFileTime();
				// Appends the completion time as a Windows FILETIME split into high and low 32-bit
				// halves in lowercase hex. The mask 4294967295 is 0xFFFFFFFF. For example, lTime
				// 0x0000000A000000FF gives "|BT=a:ff".
				m_szTextData += "|BT=" + 
					Convert.ToString((lTime>>32), 16) + 
					":" + 
					Convert.ToString(lTime & 4294967295, 16);

				uint iRetValue = 31;

				// The upload type comes from "|T=" markers in the attribute text. Only "lbx" is
				// stored; "lbd" and any other type throw and are reported as DDSERROR_EXCEPTION.
				bool IsFlatFileWithDiffs = (this.m_szTextData.IndexOf("|T=lbd") != -1);
				bool IsLBXFile = (this.m_szTextData.IndexOf("|T=lbx") != -1);

				// Is IsFlatFileWithDiffs a LBD file ?
				if(IsFlatFileWithDiffs == true)
				{
					throw new Exception("Lone LBD files not supported.");
				}
				// Is IsLBXFile a LBX file ?
				else if(IsLBXFile == true)
				{
					uint lRetDDSOFFSET = 0;
					uint lRetDDSSIZE = 0;

					String tempFileDirectory = System.IO.Path.GetDirectoryName(this.tempFilePathname);
					String newRandomNameForOriginalTempFile = System.IO.Path.GetRandomFileName();
					String newFullPathForOriginalTempFile = System.IO.Path.Combine(tempFileDirectory, newRandomNameForOriginalTempFile);

					// The uploaded file is renamed to a random name in the same folder, so
					// tempFilePathname no longer names a file. File.Delete in Finish does not
					// throw for a file that does not exist.
					System.IO.File.Move(this.tempFilePathname, newFullPathForOriginalTempFile);

					string outClientName;
					this.m_BackupDataManager.GetClientNameFromDDSPath_Add(DDS_PATH, out outClientName);
					// The diff output gets its own temp name under the client's folder,
					// "$ROOT\<client>\", where the client name comes from
					// GetClientNameFromDDSPath_Add.
					string dbackupPathForLBDSaveInDDS = "$ROOT\\" + outClientName + "\\";

					string LBDFileName;
					CreateTempFile(dbackupPathForLBDSaveInDDS, out LBDFileName);

					string computedDiffPath = System.IO.Path.Combine(tempFileDirectory, LBDFileName);

					int iTempIdx = this.m_szTextData.IndexOf("|V=");
					if(iTempIdx == -1)
					{
						throw new Exception("Version number no specified on DIFF text data");
					}
					iTempIdx += 3;
					int iTempIdx2 = this.m_szTextData.IndexOf('|', iTempIdx);
					// Reads the number between "|V=" and the next '|', so "|V=12|X=1" yields 12.
					// Another '|' must follow the field; otherwise IndexOf returns -1, Substring
					// throws, and the store fails with DDSERROR_EXCEPTION.
					string szTempVersion = this.m_szTextData.Substring(iTempIdx, iTempIdx2 - iTempIdx);
					int iVersionToDiff = Convert.ToInt32(szTempVersion);

					uint iStartByteOffsetInDDSFileForDifferenceStartPosition;
					// The byte offset returned here is passed on as the diff start position. Any
					// non-zero result aborts the store.
					uint lRetValue = this.m_BackupDataManager.GetFileDataStartPosition(DDS_PATH, 
						newFullPathForOriginalTempFile, 
						this.m_szTextData,
						out iStartByteOffsetInDDSFileForDifferenceStartPosition);
					if (lRetValue != 0)
					{
						throw new Exception("GetFileDataStartPosition Failed for Diff file");
					}

					System.IO.FileInfo fileinfo = new System.IO.FileInfo(computedDiffPath);
					long currentByteStreamLBDSize = fileinfo.Length;

					uint maxRevByteStreamWrite = 0;
					uint minRevByteStreamWrite = 0;
					// The diff gets the version number, the renamed upload, the diff path and the
					// start offset. A non-zero result, or uint.MaxValue in either out value,
					// counts as failure below.
					lRetValue = this.m_ByteLevelFileControlClass.ComputeDiffDefinition(iVersionToDiff,
						newFullPathForOriginalTempFile,
						computedDiffPath,
						(int) iStartByteOffsetInDDSFileForDifferenceStartPosition,
						out maxRevByteStreamWrite,
						out minRevByteStreamWrite);


					if ((lRetValue != 0) || (maxRevByteStreamWrite == uint.MaxValue) || (minRevByteStreamWrite == uint.MaxValue))
					{	
						// Do a bad file copy to the right folder!
						try
						{
							// After a failed diff, both files are kept in a BadFiles subfolder of
							// the temp folder. Errors while creating the folder or moving the
							// files are only logged, and the store still fails through the
							// exception further down.
							string badFilesDestinationDirectory = tempFileDirectory + "\\BadFiles";
							if(!System.IO.Directory.Exists(badFilesDestinationDirectory))
							{
								try
								{
									System.IO.Directory.CreateDirectory(badFilesDestinationDirectory);
								}
								catch(Exception ex)
								{
									m_log.LogException(ex);
								}
							}

							System.DateTime currentTime = System.DateTime.Now;
							string timeStampForNewFileNames = currentTime.ToString("yyyy-MM-dd-HH-mm-ss-ffff");

							int lastSlashFileName = DDS_PATH.LastIndexOf('\\');
							string fileNameToBe = DDS_PATH.Substring(lastSlashFileName + 1);

							// The kept name joins a timestamp, the version, both bounds in
							// uppercase hex and the stored file name, for example
							// "<time>-Version_3-MaxRev_1A-MinRev_2-a.txt". The suffixes ".LBXFile"
							// and ".LBDFile" then mark the upload and the diff.
							string lbxDestinationFilePath = badFilesDestinationDirectory + "\\" + timeStampForNewFileNames + "-Version_" + iVersionToDiff.ToString() + "-MaxRev_" + maxRevByteStreamWrite.ToString("X") + "-MinRev_" + minRevByteStreamWrite.ToString("X") + "-" + fileNameToBe;
							string outPutLBXFile = lbxDestinationFilePath + ".LBXFile";
							string outPutLBDFile = lbxDestinationFilePath + ".LBDFile";

							try
							{
								System.IO.File.Move(newFullPathForOriginalTempFile, outPutLBXFile);
								System.IO.File.Move(computedDiffPath, outPutLBDFile);
							}
							catch(Exception ex)
							{
								m_log.LogException(ex);
							}
						}
						catch(Exception ex)
						{
							m_log.LogException(ex);
						}
						throw new Exception("ComputeDiffDefinition Failed for Diff file");
					}

					// Adds the upload, its diff, the attribute text (now ending in the BT stamp)
					// and both bounds to the store. A return of 0 means success; the manager fills
					// in the ref offset and size.
					iRetValue = this.m_BackupDataManager.AddFile(DDS_PATH, 
						newFullPathForOriginalTempFile,
						computedDiffPath, 
						this.m_szTextData, 
						maxRevByteStreamWrite, 
						minRevByteStreamWrite,
						ref lRetDDSOFFSET, 
						ref lRetDDSSIZE, 
						true);
				}
				else
				{
					throw new Exception("Legacy LBA files not supported.");
				}
				// Success sends a StoreResult carrying 0. Its completion in HandleSendCallback
				// calls Finish(false), which deletes the temp path and waits for the next header.
				if(iRetValue == 0)
				{
					// Save it as successful
					bRetval = this.SendStoreBackupOK(0);

					// Update the stats
					DateTime dtComplete = DateTime.Now;
					m_Stats.AddStat("TotalBackups", 1);
					m_Stats.SetStat("LastBackupTime", dtComplete.ToShortDateString() + " " + dtComplete.ToShortTimeString());
				}
				else
				{
					var errorCode = DDSErrorLib.DDSErrors.DDSERROR.DDSERROR_BD_UNKNOWN_ERROR;
					// Maps manager codes to protocol errors: 170 becomes DDSERROR_NO_MEMORY, 3
					// becomes DDSERROR_INVALID_DATABASE, and any other code
					// DDSERROR_BD_UNKNOWN_ERROR.
					switch (iRetValue)
					{
						case 170:
							errorCode = DDSErrorLib.DDSErrors.DDSERROR.DDSERROR_NO_MEMORY;
							break;
						case 3:
							errorCode = DDSErrorLib.DDSErrors.DDSERROR.DDSERROR_INVALID_DATABASE;
							break;
					}
					bRetval = this.SendStoreBackupFailed(errorCode);
				}
			}
			catch (Exception e)
			{
				// Any exception, including the explicit throws above, is sent to the client as
				// DDSERROR_EXCEPTION rather than closing the connection.
				Trace.WriteLine(e.ToString());
				bRetval = this.SendStoreBackupFailed(DDSErrorLib.DDSErrors.DDSERROR.DDSERROR_EXCEPTION);
			}
			return bRetval;
		}


		/// <summary>
		/// Deletes the upload temp file and traces any failure instead of propagating it.
		/// tempFilePathname is left unchanged.
		/// </summary>
		private void DeleteTempFile()
		{
			// Delete the tempfile
			try
			{
				File.Delete(this.tempFilePathname);
			}
			catch (Exception e)
			{
				Trace.WriteLine(e.ToString());
			}
		}
		/*****************************************************/
		public bool DoRecieveBackupData()
		{
			// Entry point for a new connection. It wraps the fixed receive array in a MemoryStream
			// and posts the first header read; everything afterwards runs on read and write
			// callbacks. It returns true even when starting fails, because by then Finish(true)
			// has already closed the connection.
			bool bRetval = true;
			try
			{
				_rxBufferStream = new MemoryStream(this._bufferStreamRxBuffer);
				// Reads at most _BufferSize bytes into _rawBuffer at offset 0, and ReadCallback
				// picks up the completion.
				this._stream.BeginRead(this._rawBuffer, 0, this._BufferSize, new AsyncCallback(ReadCallback), this);		
			}
			catch (Exception e)
			{
				Trace.WriteLine("WARNING: Exception in DoRecieveBackupData: " + e.ToString());

				Finish(true);
			}
			return bRetval;
		}

		/// <summary>
		/// Static entry point for every BeginRead completion. The engine passes itself as the async
		/// state, so the callback recovers the instance and continues in HandleRx.
		/// </summary>
		public static void ReadCallback (IAsyncResult ar)
		{
			DDSServerCommsEngineAsync recieveThreadObj = (DDSServerCommsEngineAsync)ar.AsyncState;
			recieveThreadObj.HandleRx(ar);
		}

		/// <summary>
		/// Completes the pending read and passes the bytes to the handler for the current receive
		/// state. Each handler either posts the next read or write itself and returns true, or
		/// returns false. A false result or any exception closes the connection through
		/// Finish(true).
		/// </summary>
		private void HandleRx(IAsyncResult ar)
		{
			bool bRetval = true;
			int bytesRead = 0;
			try
			{
				// END READ
				bytesRead = this._stream.EndRead(ar);
				m_Stats.AddStat("TotalRxBytes", (long) bytesRead);

				switch (this.currentState)
				{
					case States.State_ReceiveMsgHeader:
						// ReadMsgHeader returns true only once the whole header and its extra data
						// are in. Until then it has already posted another read, and bRetval stays
						// true.
						if(ReadMsgHeader(ar, bytesRead, ref currentMsgHeader, ref bRetval) == true)
						{
							bRetval = this.ProcessMsgHeader(this.currentMsgHeader);
						}
						break;
					case States.State_ReceiveTextData:
						bRetval = this.ReceiveMoreTextData(ar, bytesRead);
						break;
					case States.State_ReceiveBinaryData:
						bRetval = this.ReceiveMoreBinaryData(ar, bytesRead);
						break;
					default: 
						bRetval = false;
						break;
				} // switch
			}
			catch(Exception ex)
			{
				Trace.WriteLine("WARNING: Exception in HandleRx: " + ex.ToString());
				bRetval = false;
			}

			if (bRetval == false)
			{
				// Graceful close of the client connection
				Trace.WriteLine("Server - Closing socket.");

				this.Finish(true);
			}
		}

		/*****************************************************/
        private bool ReceiveMoreTextData(IAsyncResult ar, int bytesRead)
		{
			// Adds one read to the text being received. UTF-16 needs two bytes per character, so
			// only an even byte count is decoded and an odd last byte waits at _rawBuffer[0]; the
			// next read is then posted at offset 1. When the accumulated text ends with "::", the
			// request is dispatched. A zero-byte read or an exception returns false.
			bool	bRetval = true;
			try
			{
				if (bytesRead > 0)
				{
					// Adds the new bytes to any byte held from the last read: 1 held plus 6 read
					// gives 7.
					this.m_lCurrentBufferContentLength += bytesRead;

					// Test for an odd-value buffer amount
					long lOddBytes = m_lCurrentBufferContentLength % 2;

					// Save it off for stats
					m_lTotalBytesReceived += bytesRead;

					// Decode it into the current run string
					if (m_lCurrentBufferContentLength > 0)
					{
						// if this was not an odd value, just append it to the string, otherwise take the quantity that was even,
						// move the odd value to buffer[0] and request just one byte so we are always left with an even value of bytes.
						this.m_sb.Append(Encoding.Unicode.GetString(this._rawBuffer, 0, (int) (m_lCurrentBufferContentLength - lOddBytes)));
						// With 7 bytes pending, 6 are decoded into three characters and byte 6
						// moves to index 0. The count becomes 1, so the next read lands at offset
						// 1, and a 3-byte read then leaves 4 decodable bytes.
						if (lOddBytes == 1)
						{
							this._rawBuffer[0] = this._rawBuffer[m_lCurrentBufferContentLength - 1]; //Move the odd byte to the Rx[0] location.
						}
						// After decoding, only the held byte, 0 or 1, still counts as pending.
						m_lCurrentBufferContentLength = lOddBytes;
					}

					if (this.m_sb.Length > 1)
					{
						// Only the last two characters are tested, so a "::" inside the text does
						// not end it. The request is processed only when the text ends with the
						// terminator.
						if (this.m_sb[this.m_sb.Length - 1] == ':' &&
							this.m_sb[this.m_sb.Length - 2] == ':')
						{
							// We are done
							bRetval = this.HandleEndOfTextReceive();
						}
						else
						{
							// Try to read some more data
							this._stream.BeginRead(this._rawBuffer, (int) m_lCurrentBufferContentLength, (int) (BufferSize - m_lCurrentBufferContentLength), new AsyncCallback (ReadCallback), this);
						}
					}
					else
					{
						// Try to read some more data
						this._stream.BeginRead(this._rawBuffer, (int) m_lCurrentBufferContentLength, (int) (BufferSize - m_lCurrentBufferContentLength), new AsyncCallback (ReadCallback), this);
					}
										
				}
				else
				{
					// Exception
					bRetval = false;
				}
			}
			catch(Exception ex)
			{
				Trace.WriteLine("WARNING: Exception in ReceiveMoreTextData: " + ex.ToString());
				bRetval = false;
			}
			return bRetval;
		} // ReceiveMoreTextData(ar, bytesRead)

		/*****************************************************/
        private bool HandleEndOfTextReceive()
		{
			// Runs once a whole text request is in. Until the client logs in, every type except
			// login gets a RequestFailure reply with access denied. Otherwise the text moves into
			// m_szTextData, m_sb is cleared, and the request is dispatched by msgType; each
			// handler sends its own reply. Reply types and unknown types assert and return false,
			// which closes the connection.
			if (currentMsgHeader.msgType != DBackupMsgType.DBackupMsgType_DDSClient_ServerLoginRequest)
			{
				if (!this.ClientLoggedIn) 
				{
					return this.SendLoginRequiredResponse();
				}
			}

			// Pull the accumulated text data and clear the buffer for the next transaction
			this.m_szTextData = this.m_sb.ToString();
			this.m_sb.Length = 0;
			
			// Process the message header request.
			bool bRetval = false;
			switch (currentMsgHeader.msgType)
			{
				case DBackupMsgType.DBackupMsgType_DDSClient_DataInfo:    // Set up to receive the data for this file
					bRetval = this.HandleDDSDataInfo();
					break;
				case DBackupMsgType.DBackupMsgType_DDSClient_FolderInfoRequest:
					bRetval = this.SendDDSFolderInfo();
					break;
				case DBackupMsgType.DBackupMsgType_DDSClient_FileRestoreRequest:
					bRetval = this.HandleDDSFileRestoreRequest();
					break;
				case DBackupMsgType.DBackupMsgType_DDSClient_FileDeleteRequest:
					bRetval = this.HandleDDSFileDeleteRequest();
					break;
				case DBackupMsgType.DBackupMsgType_DDSClient_FolderDeleteRequest:
					bRetval = this.HandleDDSFolderDeleteRequest();
					break;
				case DBackupMsgType.DBackupMsgType_DDSClient_FileSDRequest:
					bRetval = this.HandleDDSFileSDRequest();
					break;
				case DBackupMsgType.DBackupMsgType_DDSClient_FileExistsRequest:
					bRetval = this.HandleDDSFileExistsRequest();
					break;
				case DBackupMsgType.DBackupMsgType_DDSClient_ServerLoginRequest:	// Handle the login request 
					bRetval = this.HandleServerLoginRequest();
					break;
				case DBackupMsgType.DBackupMsgType_DDSClient_GetObjectInfoRequest:	// Server object get
					bRetval = this.HandleGetObjectInfoRequest();
					break;
				case DBackupMsgType.DBackupMsgType_DDSClient_BatchFileExistsRequest:
					bRetval = this.HandleDDSBatchFileExistsRequest();
					break;
				case DBackupMsgType.DBackupMsgType_DDSClient_GetChildObjectInfoRequest:	// Server object get
					bRetval = this.HandleGetChildObjectInfoRequest();
					break;
				case DBackupMsgType.DBackupMsgType_DDSClient_GetEventInfoRequest:	// Server object get
					bRetval = this.HandleGetEventInfoRequest();
					break;
				case DBackupMsgType.DBackupMsgType_DDSClient_CreateObjectNodeRequest:	// Server object create
					bRetval = this.HandleCreateObjectNodeRequest();
					break;
				case DBackupMsgType.DBackupMsgType_DDSClient_SetObjectInfoRequest:	// Server object set
					bRetval = this.HandleSetObjectInfoRequest();
					break;
				case DBackupMsgType.DBackupMsgType_DDSClient_SetObjectInfoAdminRequest:	// Server object set Admin
					bRetval = this.HandleSetObjectInfoAdminRequest();
					break;
				case DBackupMsgType.DBackupMsgType_DDSClient_LogToNetRequest:	// Log by client init
					bRetval = this.HandleLogToNetRequest();
					break;
				case DBackupMsgType.DBackupMsgType_DDSClient_ClientResyncAdminRequest:	// Client Resync init
					bRetval = this.HandleClientResyncAdminRequest();
					break;
				case DBackupMsgType.DBackupMsgType_DDSClient_GetServerPolicyRequest:	// Get Server policy
					bRetval = this.HandleGetServerPolicyRequest();
					break;
				case DBackupMsgType.DBackupMsgType_DDSClient_SetServerPolicyRequest:	// Set Server Policy
					bRetval = this.HandleSetServerPolicyRequest();
					break;
				case DBackupMsgType.DBackupMsgType_DDSClient_CreateBackupSetRequest:	// Create Backup Set
					bRetval = this.HandleCreateBackupSetRequest();
					break;
				case DBackupMsgType.DBackupMsgType_DDSClient_CloseBackupSetRequest:	// Close Backup Set
					bRetval = this.HandleCloseBackupSetRequest();
					break;
				case DBackupMsgType.DBackupMsgType_DDSClient_DeleteBackupSetRequest:	// Delete Backup Set
					bRetval = this.HandleDeleteBackupSetRequest();
					break;
				case DBackupMsgType.DBackupMsgType_DDSClient_GetGeneralInfoRequest:	// Server Status Request
					bRetval = this.HandleGetGeneralInfoRequest();
					break;
				case DBackupMsgType.DBackupMsgType_DDSClient_SetServerPropertyRequest:	// Set Server property
					bRetval = this.HandleSetServerPropertyRequest();
					break;

				// These are server reply types, so receiving one from the client is treated as a
				// protocol error.
				case DBackupMsgType.DBackupMsgType_DDSServer_FileDeleteResponse:
				case DBackupMsgType.DBackupMsgType_DDSServer_FileExistsResponse:
				case DBackupMsgType.DBackupMsgType_DDSServer_ServerLoginResponse:
				case DBackupMsgType.DBackupMsgType_DDSServer_CreateObjectNodeResponse:
				case DBackupMsgType.DBackupMsgType_DDSServer_SetObjectInfoResponse:
				case DBackupMsgType.DBackupMsgType_DDSServer_SetObjectInfoAdminResponse:
				case DBackupMsgType.DBackupMsgType_DDSServer_LogToNetResponse:
				case DBackupMsgType.DBackupMsgType_DDSServer_SetServerPolicyResponse:
				case DBackupMsgType.DBackupMsgType_DDSServer_CreateBackupSetResponse:
				case DBackupMsgType.DBackupMsgType_DDSServer_CloseBackupSetResponse:
				case DBackupMsgType.DBackupMsgType_DDSServer_DeleteBackupSetResponse:
					Trace.Assert(false);
					break;

				// We should have never gotten here.
				default:
					Trace.Assert(false);
					break;
			} // switch (currentMsgHeader.msgType)
			return bRetval;
		} // private void HandleEndOfTextReceive 

		/*****************************************************/
        private bool ReceiveMoreBinaryData(IAsyncResult ar, int bytesRead)
		{
			// Accumulates a binary payload. Reads go into _rxBufferStream until
			// m_lTotalBytesReceived reaches lDataSize, and then the buffered chunk is written to
			// the temp file in one call. The chunk is decompressed only for StoreData with extra
			// data "C", with lVal as the uncompressed size. A StoreSDData chunk is then
			// acknowledged. A StoreData chunk either waits for the next chunk header or, if it is
			// the last, finalizes the upload.
			bool bRetval = true;
			try
			{
				// We are reading binary data...
				if (bytesRead > 0)
				{
					// Each read lands at offset 0 of _rawBuffer and is copied into the memory
					// stream, so the chunk is assembled only in the memory stream.
					this._rxBufferStream.Write(this._rawBuffer, 0, bytesRead);

					// Save it off for stats
					m_lTotalBytesReceived += bytesRead;

					// Have we got all the data?
					if (m_lTotalBytesReceived < this.currentMsgHeader.lDataSize)
					{
						this._stream.BeginRead(this._rawBuffer, 0, this._BufferSize, new AsyncCallback (ReadCallback), this);
						bRetval = true;
					}
					else
					{
						// Check for a compressed stream
						bool bCompressed = ((this.currentMsgHeader.msgType == DBackupMsgType.DBackupMsgType_DDSClient_StoreData) && (this.currentMsgHeader.szExtraData == "C"));

						// This uses the Buffer Stream...
						if (this.WriteBufferToTempFile(this._bufferStreamRxBuffer, 0, (int) this._rxBufferStream.Position, bCompressed, (int) this.currentMsgHeader.lVal) == true)
						{
							// See if we are done...
							if (this.currentMsgHeader.msgType == DBackupMsgType.DBackupMsgType_DDSClient_StoreSDData)
							{
								bRetval = this.SendACK(true);
							}
							else if (this.currentMsgHeader.msgType == DBackupMsgType.DBackupMsgType_DDSClient_StoreData)
							{
								// A StoreData chunk that has data and lacks the "E" extra data is
								// an intermediate chunk: no reply is sent and the next header is
								// awaited. A zero-length chunk or "E" marks the end of the file.
								if ((this.currentMsgHeader.lDataSize > 0) &&
									(this.currentMsgHeader.szExtraData != "E"))
								{
									// Reset for another Rx
									this.SetupForNextRx();
								}
								else
								{
									// We are done, so just off the temp file !
									bRetval = this.WriteBinaryDataToDDS();
								}
							}
							else
							{
								bRetval = false;
							}
						}
						else
						{
							bRetval = false;
						}
					}
				}  // if (bytesRead > 0)	
				else
				{
					// The client closed the connection
					bRetval = false;
				}
			}
			catch(Exception ex)
			{
				m_log.LogException(ex);
				bRetval = false;
			}
			return bRetval;
		} // ReceiveMoreBinaryData(ar, bytesRead)

		/********************************************************************/
        private void SetupForNextRx()
		{
			// Returns to header reception for the next upload chunk without sending a reply. The
			// temp file, the crypto wrapper and m_szTextData are left untouched because the final
			// chunk still needs them.
			this.currentState = States.State_ReceiveMsgHeader;
			m_lTotalBytesReceived = 0;
			this._rxBufferStream.Seek(0, SeekOrigin.Begin);
			m_lTotalBytesInBufferTxed = 0;
			m_lTotalBytesInBufferToTx = 0;
			this._stream.BeginRead(this._rawBuffer, 0, this._BufferSize, new AsyncCallback (ReadCallback), this);
		} // SetupForNextRx()

		/********************************************************************/
        private bool ReadMsgHeader(IAsyncResult ar, int bytesRead, ref MsgHeader msgHeader, ref bool bRxSuccessful)
		{
			// Accumulates header bytes in _rxBufferStream until ReceiveMsgHeader can parse a whole
			// header from the start of the receive array. Returns true once the header and its
			// extra data are read. Returns false while more bytes are needed, with a read already
			// posted, or on failure. bRxSuccessful is false only on end of stream or an exception,
			// which HandleRx turns into a close.
			bool bMoreBuffToRead = false;
			bRxSuccessful = true;

			try
			{
				if (bytesRead > 0)
				{
					m_lTotalBytesReceived += bytesRead;
					this._rxBufferStream.Write(this._rawBuffer, 0, bytesRead);

					// Look for the entire header struct to have been read...
					if (this.ReceiveMsgHeader(this._bufferStreamRxBuffer, (int) m_lTotalBytesReceived, ref currentMsgHeader) == false)
					{
						// The next request shrinks by what has arrived so far: with 40 bytes in,
						// it asks for at most BufferSize - 40.
						this._stream.BeginRead(this._rawBuffer, 0, (int) (BufferSize-m_lTotalBytesReceived), new AsyncCallback (ReadCallback), this);
					}
					else
					{
						if (currentMsgHeader.szExtraDataLength > 0)
						{
							// The extra data follows the header as UTF-16 and is read with
							// blocking Read calls until all szExtraDataLength bytes arrive or the
							// stream ends. A short read leaves the rest of the array zero, which
							// decodes as NUL characters.
							byte[] extraDataBuffer = new byte[currentMsgHeader.szExtraDataLength];
							int iLenRead = 0, iRead;
							while ((iLenRead < extraDataBuffer.Length) && ((iRead = this._stream.Read(extraDataBuffer, iLenRead, extraDataBuffer.Length - iLenRead)) > 0))
							{
								iLenRead += iRead;
							}
							currentMsgHeader.szExtraData = Encoding.Unicode.GetString(extraDataBuffer);
							// These bytes are counted but were never written to _rxBufferStream,
							// which is why the Process methods subtract szExtraDataLength again.
							m_lTotalBytesReceived += iLenRead;
						}
						else
						{
							currentMsgHeader.szExtraData = "";
						}

						bMoreBuffToRead = true;
					}
				}
				else
				{
					// End-Of-Data w/o finishing the message header
					bRxSuccessful = false;
				}
			}
			catch(Exception ex)
			{
				Trace.WriteLine("WARNING: Exception in ReadMsgHeader: " + ex.ToString());
				bRxSuccessful = false;
				bMoreBuffToRead = false;
			}
			return bMoreBuffToRead; // Either successful or unsuccesful.
		} // ReadMsgHeader(ar, bytesRead, msgHeader, bRxSuccessful)

		/********************************************************************/
		private bool ProcessMsgHeader(MsgHeader msgHeader)
		{
			// Decides what a complete header starts. A StoreRequest is answered at once. DataInfo
			// and the text requests move to text reception, and StoreSDData and StoreData start
			// binary reception. Any other type returns false and closes the connection.
			bool bRetval = false;
			switch (msgHeader.msgType)
			{
				// Handle the DDSClient_StoreRequest
				case DBackupMsgType.DBackupMsgType_DDSClient_StoreRequest:
					// The licence flag becomes the ACK value, so an unlicensed server refuses a
					// store at this first step.
					bRetval = this.SendACK(this.m_bLicenseOK);
					break;

				// Handle the DDSClient_DataInfo
				case DBackupMsgType.DBackupMsgType_DDSClient_DataInfo:
					bRetval = this.ProcessStringDataRx(msgHeader);
					break;
				// Handle the DBackupMsgType_DDSClient_StoreSDData
				case DBackupMsgType.DBackupMsgType_DDSClient_StoreSDData:
					bRetval = this.ProcessStoreSDData(msgHeader);
					break;

				// Handle the DBackupMsgType_DDSClient_StoreData
				case DBackupMsgType.DBackupMsgType_DDSClient_StoreData:
					bRetval = this.ProcessStoreData(msgHeader);
					break;

				// Now handle the expected string types
				case DBackupMsgType.DBackupMsgType_DDSClient_FolderInfoRequest:
				case DBackupMsgType.DBackupMsgType_DDSClient_FileRestoreRequest:
				case DBackupMsgType.DBackupMsgType_DDSClient_FileDeleteRequest:
				case DBackupMsgType.DBackupMsgType_DDSClient_FolderDeleteRequest:
				case DBackupMsgType.DBackupMsgType_DDSClient_FileSDRequest:
				case DBackupMsgType.DBackupMsgType_DDSClient_FileExistsRequest:
				case DBackupMsgType.DBackupMsgType_DDSClient_ServerLoginRequest:
				case DBackupMsgType.DBackupMsgType_DDSClient_GetObjectInfoRequest:
				case DBackupMsgType.DBackupMsgType_DDSClient_GetChildObjectInfoRequest:
				case DBackupMsgType.DBackupMsgType_DDSClient_CreateObjectNodeRequest:
				case DBackupMsgType.DBackupMsgType_DDSClient_SetObjectInfoRequest:
				case DBackupMsgType.DBackupMsgType_DDSClient_SetObjectInfoAdminRequest:
				case DBackupMsgType.DBackupMsgType_DDSClient_ClientResyncAdminRequest:
				case DBackupMsgType.DBackupMsgType_DDSClient_LogToNetRequest:
				case DBackupMsgType.DBackupMsgType_DDSClient_GetEventInfoRequest:
				case DBackupMsgType.DBackupMsgType_DDSClient_GetServerPolicyRequest:
				case DBackupMsgType.DBackupMsgType_DDSClient_SetServerPolicyRequest:
				case DBackupMsgType.DBackupMsgType_DDSClient_CreateBackupSetRequest:
				case DBackupMsgType.DBackupMsgType_DDSClient_CloseBackupSetRequest:
				case DBackupMsgType.DBackupMsgType_DDSClient_DeleteBackupSetRequest:
				case DBackupMsgType.DBackupMsgType_DDSClient_GetGeneralInfoRequest:
				case DBackupMsgType.DBackupMsgType_DDSClient_BatchFileExistsRequest:
				case DBackupMsgType.DBackupMsgType_DDSClient_SetServerPropertyRequest:
					bRetval = this.ProcessStringDataRx(msgHeader);
					break;

				default:
					// Unknown types are logged with every header field and any pending text before
					// the false result closes the connection.
					m_log.Log("**** Error: ProcessMsgHeader - Invalid msgType ****");
					m_log.Log("msgHeader.msgType=" + msgHeader.msgType);
					m_log.Log("msgHeader.lDataSize=" + msgHeader.lDataSize);
					m_log.Log("msgHeader.lVal=" + msgHeader.lVal);
					m_log.Log("msgHeader.szExtraDataLength=" + msgHeader.szExtraDataLength);
					m_log.Log("msgHeader.szSignature=" + msgHeader.szSignature);
					if (this.m_szTextData != null)
					{
						m_log.Log("m_szTextData=" + this.m_szTextData);
					}
					break;
			} // switch 

			// Return the success flag
			return bRetval;
		} // ProcessMsgHeader(msgHeader)

		/********************************************************************/
		// This passes on the initial string data read during the ReceiveMsgHeader to
		// the bulk of the string data processor.  It also finishes the reception if the
		// possibility the remaining strings were part of the initial read!
		private bool ProcessStringDataRx(MsgHeader msgHeader)
		{
			// Moves text bytes that arrived in the same read as the header into m_sb, holding an
			// odd last byte as ReceiveMoreTextData does. If the text already ends with "::", the
			// request is dispatched at once; otherwise the state switches to text reception and
			// more is read.
			bool bRetval = true;

			// Do dummy math for the end-of-string test!!
			long lSaveReceived = this.m_lTotalBytesReceived;

			// Slightly hacky subtraction from the removal of the previously written bytes
			this.m_lTotalBytesReceived -= this.m_iHeaderSizeInBytes + msgHeader.szExtraDataLength;

			// The subtraction above leaves only the text bytes. For example, 300 counted bytes
			// with a 100-byte header and 8 extra-data bytes leave 192 text bytes, decoded from
			// offset m_iHeaderSizeInBytes of the receive array.
			try
			{
				long lOddBytes = this.m_lTotalBytesReceived % 2;
				this.m_lCurrentBufferContentLength = 0;

				// Decode it into the current run string
				if (this.m_lTotalBytesReceived > 0)
				{
					// if this was not an odd value, just append it to the string, otherwise take the quantity that was even,
					// move the odd value to buffer[0] and request just one byte so we are always left with an even value of bytes.
					this.m_sb.Length = 0;
					// m_sb is emptied first, so no text from an earlier message leaks into this
					// one.
					this.m_sb.Append(Encoding.Unicode.GetString(this._bufferStreamRxBuffer, this.m_iHeaderSizeInBytes, (int) (m_lTotalBytesReceived - lOddBytes)));
					if (lOddBytes == 1)
					{
						this._rawBuffer[0] = _bufferStreamRxBuffer[lSaveReceived - 1]; //Move the odd byte to the Rx[0] location.
					}
					this.m_lCurrentBufferContentLength = lOddBytes;
				}

				// Consume the remaining input buffer for the first run.
				if (this.m_sb.Length > 1 &&
					this.m_sb[this.m_sb.Length - 1] == ':' &&
					this.m_sb[this.m_sb.Length - 2] == ':')
				{
					// We have all the data...
					bRetval = this.HandleEndOfTextReceive();
				}
				else
				{
					// Get more data
					this.currentState = States.State_ReceiveTextData;
					this._stream.BeginRead(this._rawBuffer, (int) m_lCurrentBufferContentLength, (int) (BufferSize - m_lCurrentBufferContentLength), new AsyncCallback (ReadCallback), this);
				}
			}
			catch(Exception ex)
			{
				Trace.WriteLine("WARNING: Exception in ProcessStringDataRx: " + ex.ToString());
				bRetval = false;
			}
			return bRetval;
		} // ProcessStringDataRx(msgHeader)

		/********************************************************************/
		private bool ProcessStoreSDData(MsgHeader msgHeader)
		{
			// Starts receiving a StoreSDData payload. Payload bytes that came with the header are
			// written straight to the temp file from just past the header, and then the memory
			// stream is rewound for later reads. If those bytes already make up lDataSize, the
			// chunk is acknowledged; otherwise binary reception continues.
			bool bRetval = true;
			this.m_lTotalBytesReceived -= this.m_iHeaderSizeInBytes + msgHeader.szExtraDataLength;

			try
			{
				// Write the first buffer...
				if (this.m_lTotalBytesReceived > 0)
				{
					// Use the file stream to write this data!
					if (this.WriteBufferToTempFile(this._bufferStreamRxBuffer, this.m_iHeaderSizeInBytes, (int) this.m_lTotalBytesReceived, false, 0) == false)
					{
						// The throw only routes control to the catch below, which logs and returns
						// false, closing the connection.
						throw new System.ArgumentNullException();
					}
				}

				this._rxBufferStream.Seek(0, System.IO.SeekOrigin.Begin);

				// Does this get all the data in a single read? No, go get more...
				if (this.m_lTotalBytesReceived != this.currentMsgHeader.lDataSize)
				{
					// Get the rest
					this.currentState = States.State_ReceiveBinaryData;
					this._stream.BeginRead(this._rawBuffer, 0, this._BufferSize, new AsyncCallback (ReadCallback), this);
				}
				else
				{
					// The whole payload arrived with the header, so the ACK is sent without
					// entering binary reception.
					bRetval = this.SendACK(true);
				}
			}
			catch(Exception ex)
			{
				m_log.LogException(ex);
				bRetval = false;
			}
			return bRetval;
		} // ProcessStoreSDData(msgHeader)

		/********************************************************************/
		private bool ProcessStoreData(MsgHeader msgHeader)
		{
			// Starts receiving one StoreData chunk. Payload bytes that arrived with the header are
			// copied to the start of the rewound memory stream. If they complete lDataSize, the
			// chunk is written to the temp file here; otherwise ReceiveMoreBinaryData writes it
			// later. In both places a zero-length chunk or extra data "E" finalizes the upload,
			// and anything else waits for the next chunk header.
			bool bRetval = true;
			int iHeaderAndExtraDataSizeInBytes = this.m_iHeaderSizeInBytes + msgHeader.szExtraDataLength;
			this.m_lTotalBytesReceived -= iHeaderAndExtraDataSizeInBytes;

			try
			{
				//Start byte offset where the LBD information starts on the _rawBuffer
				//In ReceiveMoreBinaryData, write to _rxBufferStream the _rawBuffer on the memory stream
				this._rxBufferStream.Seek(0, System.IO.SeekOrigin.Begin);

				// On the first pass, there may be some bytes in the ReceiveMsgHeader
				// buffer stream that needs to go to the disk.
				if (this.m_lTotalBytesReceived > 0)
				{
					// The copy starts in _rawBuffer just past the header and its extra data, and
					// lands at position 0 of the memory stream.
					this._rxBufferStream.Write(this._rawBuffer, iHeaderAndExtraDataSizeInBytes, (int) this.m_lTotalBytesReceived);
				}

				// Check for the entire file being written already or just the beginning
				if (this.m_lTotalBytesReceived != this.currentMsgHeader.lDataSize)
				{
					// Get the rest
					this.currentState = States.State_ReceiveBinaryData; 
					this._stream.BeginRead(this._rawBuffer, 0, this._BufferSize, new AsyncCallback (ReadCallback), this);
				}
				else
				{
					// Check for a compressed stream
					bool bCompressed = (this.currentMsgHeader.szExtraData == "C");

					// Use the file stream to write this data!
					if (this.WriteBufferToTempFile(this._bufferStreamRxBuffer, 0, (int) this.m_lTotalBytesReceived, bCompressed, (int) this.currentMsgHeader.lVal) == false)
					{
						throw new System.ArgumentNullException();
					}

					// Is this get all the data in a single read? Yes, for 0 byte file sizes.
					if ((this.currentMsgHeader.lDataSize == 0 || this.currentMsgHeader.szExtraData == "E"))
					{
						// We have the entire file...
						bRetval = this.WriteBinaryDataToDDS();
					}
					else
					{
						// Reset for another Rx
						this.SetupForNextRx();
						bRetval = true;
					}
				}
			}
			catch(Exception ex)
			{
				m_log.LogException(ex);
				bRetval = false;
			}
			return bRetval;
		} // ProcessStoreData(msgHeader)

		/********************************************************************/
		private static void SendCallback(IAsyncResult ar)
		{
			// Static entry point for every BeginWrite completion. Exceptions escaping
			// HandleSendCallback are traced here.
			try
			{
				DDSServerCommsEngineAsync sendThreadObj = (DDSServerCommsEngineAsync)ar.AsyncState;
				sendThreadObj.HandleSendCallback(ar);
			}
			catch(Exception ex)
			{
				Trace.WriteLine("WARNING: Exception in SendCallback: " + ex.ToString());
			}
		}

		// Data reading/writing
		protected bool HandleSendCallback(IAsyncResult ar)
		{
			// Completes the pending write and picks the next step from the reply type. Header-only
			// replies finish any unsent part of the header and then call Finish(false). Two-phase
			// replies switch msgType to their DataSend type and send the payload in BufferSize
			// chunks from memory or a file stream, calling Finish(false) after the last chunk. An
			// error code in lDataSize skips the data phase. An Ack restarts header reception
			// without Finish.
			bool bRetval = false;
			try
			{
				bool bReadyForNewHeader = false;

				// END READ
				this._stream.EndWrite(ar);
				// The count comes from DoBeginWrite and is cleared so the same write is never
				// counted twice.
				int bytesWritten = this._bytesInTxOp;
				this._bytesInTxOp = 0;
				m_Stats.AddStat("TotalTxBytes", (long) bytesWritten);

				// Increment the total bytes sent on the current buffer
				this.m_lTotalBytesInBufferTxed += bytesWritten;

				// Check if we are done with this buffer 
				if (this.currentMsgHeader.msgType == DBackupMsgType.DBackupMsgType_DDSServer_StoreResult)
				{
					// A StoreResult ends the upload, so Finish(false) closes the crypto wrapper,
					// deletes the temp path and posts the next header read.
					if (this.m_lTotalBytesInBufferTxed != this.m_lTotalBytesInBufferToTx)
					{
						// Resend from where we left off
						this.DoBeginWrite(this._rawBuffer, (int) this.m_lTotalBytesInBufferTxed, (int) (this.m_lTotalBytesInBufferToTx - this.m_lTotalBytesInBufferTxed), new AsyncCallback(SendCallback), this);
					}
					else
					{
						// We are done
						this.Finish(false);
						bRetval = true;
					}
				}
				else if(this.currentMsgHeader.msgType == DBackupMsgType.DBackupMsgType_Ack)
				{
					// Acks are sent mid-upload, after DataInfo and after StoreSDData chunks. The
					// next read is therefore posted without Finish, which keeps the temp file and
					// its writer open for the chunks that follow.
					if(this.m_lTotalBytesInBufferTxed != this.m_lTotalBytesInBufferToTx)
					{
						// Resend from where we left off
						this.DoBeginWrite(this._rawBuffer, (int) this.m_lTotalBytesInBufferTxed, (int) (this.m_lTotalBytesInBufferToTx - this.m_lTotalBytesInBufferTxed), new AsyncCallback(SendCallback), this);
					}
					else
					{
						// We are done, wait for the next header
						bReadyForNewHeader = true;
						bRetval = true;
					}
				}
				else if (this.currentMsgHeader.msgType == DBackupMsgType.DBackupMsgType_DDSServer_FolderInfoResponse)
				{
					if (this.m_lTotalBytesInBufferTxed != this.m_lTotalBytesInBufferToTx)
					{
						// Resend from where we left off
						this.DoBeginWrite(this._rawBuffer, (int) this.m_lTotalBytesInBufferTxed, (int) (this.m_lTotalBytesInBufferToTx - this.m_lTotalBytesInBufferTxed), new AsyncCallback(SendCallback), this);
					}
					else // We are done with the packaged sends
					{
						// Did the operation succeed, 
						if (!DDSErrorLib.DDSErrors.IsError(this.currentMsgHeader.lDataSize))
						{
							// Start the next data phase...
							this.currentMsgHeader.msgType = DBackupMsgType.DBackupMsgType_DDSServer_FolderInfoDataSend;
							// IsError on lDataSize has decided that the header carried a byte
							// count, not an error. The data phase sends all of
							// m_byteInMemoryTxData; an empty payload makes
							// PrepareNextInMemoryBufferChunkForTx return true at once, and the
							// exchange finishes.
							this.m_lTotalBytesInBufferToTx = this.m_byteInMemoryTxData.Length;
							this.m_lTotalBytesInBufferTxed = 0;
							if (this.PrepareNextInMemoryBufferChunkForTx())
							{
								this.Finish(false);
								bRetval = true;
							}
						}
						else
						{
							this.Finish(false);
						}
					}
				}
				else if (this.currentMsgHeader.msgType == DBackupMsgType.DBackupMsgType_DDSServer_FolderInfoDataSend)
				{
					// Each completed chunk arrives here. PrepareNextInMemoryBufferChunkForTx posts
					// the next chunk and returns false, or returns true once every byte is out.
					if (this.PrepareNextInMemoryBufferChunkForTx() == true)
					{
						this.Finish(false);
						bRetval = true;
					}
				}
				else if (this.currentMsgHeader.msgType == DBackupMsgType.DBackupMsgType_DDSServer_FileRestoreResponse)
				{
					if (this.m_lTotalBytesInBufferTxed != this.m_lTotalBytesInBufferToTx)
					{
						// Resend from where we left off
						this.DoBeginWrite(this._rawBuffer, (int) this.m_lTotalBytesInBufferTxed, (int) (this.m_lTotalBytesInBufferToTx - this.m_lTotalBytesInBufferTxed), new AsyncCallback(SendCallback), this);
					}
					else // We are done with the packaged sends
					{
						// Did the operation succeed (without a matching start Stream pointer bit mask)? 
						if (!DDSErrorLib.DDSErrors.IsError(this.currentMsgHeader.lDataSize))
						{
							// Start the next data phase...
							this.currentMsgHeader.msgType = DBackupMsgType.DBackupMsgType_DDSServer_FileRestoreDataSend;
							// For a restore, the data phase reads the file opened in
							// HandleDDSFileRestoreRequest through the crypto wrapper. Zeroing both
							// buffer counters makes the next call read its first chunk from that
							// file.
							this.m_lTotalBytesInBufferToTx = 0;
							this.m_lTotalBytesInBufferTxed = 0;
							if (this.PrepareNextTxFileStreamBufferChunkForTx(this.m_CryptoStreamWrapper.m_encStream))
							{
								this.Finish(false);
								bRetval = true;
							}
						}
						else
						{
							this.Finish(false);
						}
					}
				}
				else if (this.currentMsgHeader.msgType == DBackupMsgType.DBackupMsgType_DDSServer_FileRestoreDataSend)
				{
					if (this.PrepareNextTxFileStreamBufferChunkForTx(this.m_CryptoStreamWrapper.m_encStream) == true)
					{
						this.Finish(false);
						bRetval = true;
					}
				}
				else if (this.currentMsgHeader.msgType == DBackupMsgType.DBackupMsgType_DDSServer_FileDeleteResponse)
				{
					if (this.m_lTotalBytesInBufferTxed != this.m_lTotalBytesInBufferToTx)
					{
						// Resend from where we left off
						this.DoBeginWrite(this._rawBuffer, (int) this.m_lTotalBytesInBufferTxed, (int) (this.m_lTotalBytesInBufferToTx - this.m_lTotalBytesInBufferTxed), new AsyncCallback(SendCallback), this);
					}
					else
					{
						// We are done
						this.Finish(false);
						bRetval = true;
					}
				}
				else if (this.currentMsgHeader.msgType == DBackupMsgType.DBackupMsgType_DDSServer_FolderDeleteResponse)
				{
					if (this.m_lTotalBytesInBufferTxed != this.m_lTotalBytesInBufferToTx)
					{
						// Resend from where we left off
						this.DoBeginWrite(this._rawBuffer, (int) this.m_lTotalBytesInBufferTxed, (int) (this.m_lTotalBytesInBufferToTx - this.m_lTotalBytesInBufferTxed), new AsyncCallback(SendCallback), this);
					}
					else
					{
						// We are done
						this.Finish(false);
						bRetval = true;
					}
				}
				else if (this.currentMsgHeader.msgType == DBackupMsgType.DBackupMsgType_DDSServer_FileSDResponse)
				{
					if (this.m_lTotalBytesInBufferTxed != this.m_lTotalBytesInBufferToTx)
					{
						// Resend from where we left off
						this.DoBeginWrite(this._rawBuffer, (int) this.m_lTotalBytesInBufferTxed, (int) (this.m_lTotalBytesInBufferToTx - this.m_lTotalBytesInBufferTxed), new AsyncCallback(SendCallback), this);
					}
					else // We are done with the packaged sends
					{
						// Did the operation succeed (without a matching start Stream pointer bit mask)? 
						if (!DDSErrorLib.DDSErrors.IsError(this.currentMsgHeader.lDataSize))
						{
							// Start the next data phase...
							this.currentMsgHeader.msgType = DBackupMsgType.DBackupMsgType_DDSServer_FileSDResponse_DataSend;
							this.m_lTotalBytesInBufferToTx = this.m_byteInMemoryTxData.Length;
							this.m_lTotalBytesInBufferTxed = 0;
							if (this.PrepareNextInMemoryBufferChunkForTx())
							{
								this.Finish(false);
								bRetval = true;
							}
						}
						else
						{
							this.Finish(false);
						}
					}
				}
				else if (this.currentMsgHeader.msgType == DBackupMsgType.DBackupMsgType_DDSServer_FileSDResponse_DataSend)
				{
					if (this.PrepareNextInMemoryBufferChunkForTx() == true)
					{
						this.Finish(false);
						bRetval = true;
					}
				}
				else if (this.currentMsgHeader.msgType == DBackupMsgType.DBackupMsgType_DDSServer_FileExistsResponse)
				{
					// returns relative path without \
					if (this.m_lTotalBytesInBufferTxed != this.m_lTotalBytesInBufferToTx)
					{
						// Resend from where we left off
						this.DoBeginWrite(this._rawBuffer, (int) this.m_lTotalBytesInBufferTxed, (int) (this.m_lTotalBytesInBufferToTx - this.m_lTotalBytesInBufferTxed), new AsyncCallback(SendCallback), this);
					}
					else // We are done with the packaged sends
					{
						// Did the operation succeed (without a matching start Stream pointer bit mask)? 
						if (!DDSErrorLib.DDSErrors.IsDDSStatusCode(this.currentMsgHeader.lDataSize))
						{
							// Start the next data phase...
							this.currentMsgHeader.msgType = DBackupMsgType.DBackupMsgType_DDSServer_FileExistsResponse_DEF;
							// Reached only when IsDDSStatusCode does not recognise lDataSize.
							// lDataSize holds either a status from SendDDSFileExistsResponse or
							// the total DEF length from SendDDSDefinitionBinaryData, and only the
							// length leads to streaming the DEF data from the wrapper.
							this.m_lTotalBytesInBufferToTx = 0;
							this.m_lTotalBytesInBufferTxed = 0;
							if (this.PrepareNextTxFileStreamBufferChunkForTx(this.m_CryptoStreamWrapper.m_encStream))
							{
								this.Finish(false);
								bRetval = true;
							}
						}
						else
						{
							this.Finish(false);
						}
					}
				}
				else if (this.currentMsgHeader.msgType == DBackupMsgType.DBackupMsgType_DDSServer_BatchFileExistsResponse)
				{
					// returns relative path without \
					if (this.m_lTotalBytesInBufferTxed != this.m_lTotalBytesInBufferToTx)
					{
						// Resend from where we left off
						this.DoBeginWrite(this._rawBuffer, (int) this.m_lTotalBytesInBufferTxed, (int) (this.m_lTotalBytesInBufferToTx - this.m_lTotalBytesInBufferTxed), new AsyncCallback(SendCallback), this);
					}
					else // We are done with the packaged sends
					{
						// Did the operation succeed (without a matching start Stream pointer bit mask)? 
						if (!DDSErrorLib.DDSErrors.IsError(this.currentMsgHeader.lDataSize))
						{
							// Start the next data phase...
							this.currentMsgHeader.msgType = DBackupMsgType.DBackupMsgType_DDSServer_BatchFileExistsResponse_DataSend;
							// The batch result text, possibly compressed, is sent from memory in
							// the data phase.
							this.m_lTotalBytesInBufferToTx = this.m_byteInMemoryTxData.Length;
							this.m_lTotalBytesInBufferTxed = 0;
							if (this.PrepareNextInMemoryBufferChunkForTx())
							{
								this.Finish(false);
								bRetval = true;
							}
						}
						else
						{
							this.Finish(false);
						}
					}
				}
				else if (this.currentMsgHeader.msgType == DBackupMsgType.DBackupMsgType_DDSServer_BatchFileExistsResponse_DataSend)
				{
					if (this.PrepareNextInMemoryBufferChunkForTx() == true)
					{
						this.Finish(false);
						bRetval = true;
					}
				}
				else if (this.currentMsgHeader.msgType == DBackupMsgType.DBackupMsgType_DDSServer_FileExistsResponse_DEF)
				{
					if (this.PrepareNextTxFileStreamBufferChunkForTx(this.m_CryptoStreamWrapper.m_encStream) == true)
					{
						this.Finish(false);
						bRetval = true;
					}
				}
				else if (this.currentMsgHeader.msgType == DBackupMsgType.DBackupMsgType_DDSServer_ServerLoginResponse)
				{
					if (this.m_lTotalBytesInBufferTxed != this.m_lTotalBytesInBufferToTx)
					{
						// Resend from where we left off
						this.DoBeginWrite(this._rawBuffer, (int) this.m_lTotalBytesInBufferTxed, (int) (this.m_lTotalBytesInBufferToTx - this.m_lTotalBytesInBufferTxed), new AsyncCallback(SendCallback), this);
					}
					else
					{
						// We are done
						this.Finish(false);
						bRetval = true;
					}
				}
				else if (this.currentMsgHeader.msgType == DBackupMsgType.DBackupMsgType_DDSClient_GetObjectInfoResponse)
				{
					if (this.m_lTotalBytesInBufferTxed != this.m_lTotalBytesInBufferToTx)
					{
						// Resend from where we left off
						this.DoBeginWrite(this._rawBuffer, (int) this.m_lTotalBytesInBufferTxed, (int) (this.m_lTotalBytesInBufferToTx - this.m_lTotalBytesInBufferTxed), new AsyncCallback(SendCallback), this);
					}
					else // We are done with the packaged sends
					{
						// Did the operation succeed?
						if (!DDSErrorLib.DDSErrors.IsError(this.currentMsgHeader.lDataSize))
						{
							// Start the next data phase...
							this.currentMsgHeader.msgType = DBackupMsgType.DBackupMsgType_DDSServer_GetObjectInfoResponse_DataSend;
							this.m_lTotalBytesInBufferToTx = this.m_byteInMemoryTxData.Length;
							this.m_lTotalBytesInBufferTxed = 0;
							if (this.PrepareNextInMemoryBufferChunkForTx())
							{
								this.Finish(false);
								bRetval = true;
							}
						}
						else
						{
							this.Finish(false);
						}
					}
				}
				else if (this.currentMsgHeader.msgType == DBackupMsgType.DBackupMsgType_DDSServer_GetObjectInfoResponse_DataSend)
				{
					if (this.PrepareNextInMemoryBufferChunkForTx() == true)
					{
						this.Finish(false);
						bRetval = true;
					}
				}
				else if (this.currentMsgHeader.msgType == DBackupMsgType.DBackupMsgType_DDSClient_GetChildObjectInfoResponse)
				{
					if (this.m_lTotalBytesInBufferTxed != this.m_lTotalBytesInBufferToTx)
					{
						// Resend from where we left off
						this.DoBeginWrite(this._rawBuffer, (int) this.m_lTotalBytesInBufferTxed, (int) (this.m_lTotalBytesInBufferToTx - this.m_lTotalBytesInBufferTxed), new AsyncCallback(SendCallback), this);
					}
					else // We are done with the packaged sends
					{
						// Did the operation succeed?
						if (!DDSErrorLib.DDSErrors.IsError(this.currentMsgHeader.lDataSize))
						{
							// Start the next data phase...
							this.currentMsgHeader.msgType = DBackupMsgType.DBackupMsgType_DDSServer_GetChildObjectInfoResponse_DataSend;
							this.m_lTotalBytesInBufferToTx = this.m_byteInMemoryTxData.Length;
							this.m_lTotalBytesInBufferTxed = 0;
							if (this.PrepareNextInMemoryBufferChunkForTx())
							{
								this.Finish(false);
								bRetval = true;
							}
						}
						else
						{
							this.Finish(false);
						}
					}
				}
				else if (this.currentMsgHeader.msgType == DBackupMsgType.DBackupMsgType_DDSServer_GetChildObjectInfoResponse_DataSend)
				{
					if (this.PrepareNextInMemoryBufferChunkForTx() == true)
					{
						this.Finish(false);
						bRetval = true;
					}
				}
				else if (this.currentMsgHeader.msgType == DBackupMsgType.DBackupMsgType_DDSServer_GetEventInfoResponse)
				{
					if (this.m_lTotalBytesInBufferTxed != this.m_lTotalBytesInBufferToTx)
					{
						// Resend from where we left off
						this.DoBeginWrite(this._rawBuffer, (int) this.m_lTotalBytesInBufferTxed, (int) (this.m_lTotalBytesInBufferToTx - this.m_lTotalBytesInBufferTxed), new AsyncCallback(SendCallback), this);
					}
					else // We are done with the packaged sends
					{
						// Did the operation succeed?
						if (!DDSErrorLib.DDSErrors.IsError(this.currentMsgHeader.lDataSize))
						{
							// Start the next data phase...
							this.currentMsgHeader.msgType = DBackupMsgType.DBackupMsgType_DDSServer_GetEventInfoResponse_DataSend;
							this.m_lTotalBytesInBufferToTx = this.m_byteInMemoryTxData.Length;
							this.m_lTotalBytesInBufferTxed = 0;
							if (this.PrepareNextInMemoryBufferChunkForTx())
							{
								this.Finish(false);
								bRetval = true;
							}
						}
						else
						{
							this.Finish(false);
						}
					}
				}
				else if (this.currentMsgHeader.msgType == DBackupMsgType.DBackupMsgType_DDSServer_GetEventInfoResponse_DataSend)
				{
					if (this.PrepareNextInMemoryBufferChunkForTx() == true)
					{
						this.Finish(false);
						bRetval = true;
					}
				}
				else if (this.currentMsgHeader.msgType == DBackupMsgType.DBackupMsgType_DDSServer_CreateObjectNodeResponse)
				{
					if (this.m_lTotalBytesInBufferTxed != this.m_lTotalBytesInBufferToTx)
					{
						// Resend from where we left off
						this.DoBeginWrite(this._rawBuffer, (int) this.m_lTotalBytesInBufferTxed, (int) (this.m_lTotalBytesInBufferToTx - this.m_lTotalBytesInBufferTxed), new AsyncCallback(SendCallback), this);
					}
					else
					{
						// We are done
						this.Finish(false);
						bRetval = true;
					}
				}
				else if (this.currentMsgHeader.msgType == DBackupMsgType.DBackupMsgType_DDSServer_SetObjectInfoResponse)
				{
					if (this.m_lTotalBytesInBufferTxed != this.m_lTotalBytesInBufferToTx)
					{
						// Resend from where we left off
						this.DoBeginWrite(this._rawBuffer, (int) this.m_lTotalBytesInBufferTxed, (int) (this.m_lTotalBytesInBufferToTx - this.m_lTotalBytesInBufferTxed), new AsyncCallback(SendCallback), this);
					}
					else
					{
						// We are done
						this.Finish(false);
						bRetval = true;
					}
				}
				else if (this.currentMsgHeader.msgType == DBackupMsgType.DBackupMsgType_DDSServer_SetObjectInfoAdminResponse)
				{
					if (this.m_lTotalBytesInBufferTxed != this.m_lTotalBytesInBufferToTx)
					{
						// Resend from where we left off
						this.DoBeginWrite(this._rawBuffer, (int) this.m_lTotalBytesInBufferTxed, (int) (this.m_lTotalBytesInBufferToTx - this.m_lTotalBytesInBufferTxed), new AsyncCallback(SendCallback), this);
					}
					else
					{
						// We are done
						this.Finish(false);
						bRetval = true;
					}
				}
				else if (this.currentMsgHeader.msgType == DBackupMsgType.DBackupMsgType_DDSServer_LogToNetResponse)
				{
					if (this.m_lTotalBytesInBufferTxed != this.m_lTotalBytesInBufferToTx)
					{
						// Resend from where we left off
						this.DoBeginWrite(this._rawBuffer, (int) this.m_lTotalBytesInBufferTxed, (int) (this.m_lTotalBytesInBufferToTx - this.m_lTotalBytesInBufferTxed), new AsyncCallback(SendCallback), this);
					}
					else
					{
						// We are done
						this.Finish(false);
						bRetval = true;
					}
				}
				else if (this.currentMsgHeader.msgType == DBackupMsgType.DBackupMsgType_DDSServer_GetServerPolicyResponse)
				{
					if (this.m_lTotalBytesInBufferTxed != this.m_lTotalBytesInBufferToTx)
					{
						// Resend from where we left off
						this.DoBeginWrite(this._rawBuffer, (int) this.m_lTotalBytesInBufferTxed, (int) (this.m_lTotalBytesInBufferToTx - this.m_lTotalBytesInBufferTxed), new AsyncCallback(SendCallback), this);
					}
					else // We are done with the packaged sends
					{
						// Did the operation succeed?
						if (!DDSErrorLib.DDSErrors.IsError(this.currentMsgHeader.lDataSize))
						{
							// Start the next data phase...
							this.currentMsgHeader.msgType = DBackupMsgType.DBackupMsgType_DDSServer_GetServerPolicyResponse_DataSend;
							this.m_lTotalBytesInBufferToTx = this.m_byteInMemoryTxData.Length;
							this.m_lTotalBytesInBufferTxed = 0;
							if (this.PrepareNextInMemoryBufferChunkForTx())
							{
								this.Finish(false);
								bRetval = true;
							}
						}
						else
						{
							this.Finish(false);
						}
					}
				}
				else if (this.currentMsgHeader.msgType == DBackupMsgType.DBackupMsgType_DDSServer_GetServerPolicyResponse_DataSend)
				{
					if (this.PrepareNextInMemoryBufferChunkForTx() == true)
					{
						this.Finish(false);
						bRetval = true;
					}
				}
				else if (this.currentMsgHeader.msgType == DBackupMsgType.DBackupMsgType_DDSServer_SetServerPolicyResponse)
				{
					if (this.m_lTotalBytesInBufferTxed != this.m_lTotalBytesInBufferToTx)
					{
						// Resend from where we left off
						this.DoBeginWrite(this._rawBuffer, (int) this.m_lTotalBytesInBufferTxed, (int) (this.m_lTotalBytesInBufferToTx - this.m_lTotalBytesInBufferTxed), new AsyncCallback(SendCallback), this);
					}
					else
					{
						// We are done
						this.Finish(false);
						bRetval = true;
					}
				}
				else if (this.currentMsgHeader.msgType == DBackupMsgType.DBackupMsgType_DDSServer_ClientResyncAdminResponse)
				{
					if (this.m_lTotalBytesInBufferTxed != this.m_lTotalBytesInBufferToTx)
					{
						// Resend from where we left off
						this.DoBeginWrite(this._rawBuffer, (int) this.m_lTotalBytesInBufferTxed, (int) (this.m_lTotalBytesInBufferToTx - this.m_lTotalBytesInBufferTxed), new AsyncCallback(SendCallback), this);
					}
					else
					{
						// We are done
						this.Finish(false);
						bRetval = true;
					}
				}
				else if (this.currentMsgHeader.msgType == DBackupMsgType.DBackupMsgType_DDSServer_CreateBackupSetResponse)
				{
					if (this.m_lTotalBytesInBufferTxed != this.m_lTotalBytesInBufferToTx)
					{
						// Resend from where we left off
						this.DoBeginWrite(this._rawBuffer, (int) this.m_lTotalBytesInBufferTxed, (int) (this.m_lTotalBytesInBufferToTx - this.m_lTotalBytesInBufferTxed), new AsyncCallback(SendCallback), this);
					}
					else
					{
						// We are done
						this.Finish(false);
						bRetval = true;
					}
				}
				else if (this.currentMsgHeader.msgType == DBackupMsgType.DBackupMsgType_DDSServer_CloseBackupSetResponse)
				{
					if (this.m_lTotalBytesInBufferTxed != this.m_lTotalBytesInBufferToTx)
					{
						// Resend from where we left off
						this.DoBeginWrite(this._rawBuffer, (int) this.m_lTotalBytesInBufferTxed, (int) (this.m_lTotalBytesInBufferToTx - this.m_lTotalBytesInBufferTxed), new AsyncCallback(SendCallback), this);
					}
					else
					{
						// We are done
						this.Finish(false);
						bRetval = true;
					}
				}
				else if (this.currentMsgHeader.msgType == DBackupMsgType.DBackupMsgType_DDSServer_DeleteBackupSetResponse)
				{
					if (this.m_lTotalBytesInBufferTxed != this.m_lTotalBytesInBufferToTx)
					{
						// Resend from where we left off
						this.DoBeginWrite(this._rawBuffer, (int) this.m_lTotalBytesInBufferTxed, (int) (this.m_lTotalBytesInBufferToTx - this.m_lTotalBytesInBufferTxed), new AsyncCallback(SendCallback), this);
					}
					else
					{
						// We are done
						this.Finish(false);
						bRetval = true;
					}
				}
				else if (this.currentMsgHeader.msgType == DBackupMsgType.DBackupMsgType_DDSClient_GetGeneralInfoResponse)
				{
					if (this.m_lTotalBytesInBufferTxed != this.m_lTotalBytesInBufferToTx)
					{
						// Resend from where we left off
						this.DoBeginWrite(this._rawBuffer, (int) this.m_lTotalBytesInBufferTxed, (int) (this.m_lTotalBytesInBufferToTx - this.m_lTotalBytesInBufferTxed), new AsyncCallback(SendCallback), this);
					}
					else // We are done with the packaged sends
					{
						// Did the operation succeed?
						if (!DDSErrorLib.DDSErrors.IsError(this.currentMsgHeader.lDataSize))
						{
							// Start the next data phase...
							this.currentMsgHeader.msgType = DBackupMsgType.DBackupMsgType_DDSServer_GetGeneralInfoResponse_DataSend;
							this.m_lTotalBytesInBufferToTx = this.m_byteInMemoryTxData.Length;
							this.m_lTotalBytesInBufferTxed = 0;
							if (this.PrepareNextInMemoryBufferChunkForTx())
							{
								this.Finish(false);
								bRetval = true;
							}
						}
						else
						{
							this.Finish(false);
						}
					}
				}
				else if (this.currentMsgHeader.msgType == DBackupMsgType.DBackupMsgType_DDSServer_GetGeneralInfoResponse_DataSend)
				{
					if (this.PrepareNextInMemoryBufferChunkForTx() == true)
					{
						this.Finish(false);
						bRetval = true;
					}
				}
				else if (this.currentMsgHeader.msgType == DBackupMsgType.DBackupMsgType_RequestFailure)
				{
					// Reached after the access-denied reply to a client that has not logged in.
					// Finish(false) keeps the connection open for a login request.
					if (this.m_lTotalBytesInBufferTxed != this.m_lTotalBytesInBufferToTx)
					{
						// Resend from where we left off
						this.DoBeginWrite(this._rawBuffer, (int) this.m_lTotalBytesInBufferTxed, (int) (this.m_lTotalBytesInBufferToTx - this.m_lTotalBytesInBufferTxed), new AsyncCallback(SendCallback), this);
					}
					else
					{
						// We are done
						this.Finish(false);
						bRetval = true;
					}
				}
				else if (this.currentMsgHeader.msgType == DBackupMsgType.DBackupMsgType_DDSServer_SetServerPropertyResponse)
				{
					if (this.m_lTotalBytesInBufferTxed != this.m_lTotalBytesInBufferToTx)
					{
						// Resend from where we left off
						this.DoBeginWrite(this._rawBuffer, (int) this.m_lTotalBytesInBufferTxed, (int) (this.m_lTotalBytesInBufferToTx - this.m_lTotalBytesInBufferTxed), new AsyncCallback(SendCallback), this);
					}
					else
					{
						// We are done
						this.Finish(false);
						bRetval = true;
					}
				}

				// Only the Ack branch sets this. The receive counters are reset and the next
				// header read is posted in place of calling Finish.
				if (bReadyForNewHeader == true)
				{
					// We are done and ready for the next header
					this.currentState = States.State_ReceiveMsgHeader;
					this.m_lTotalBytesReceived = 0;
					this._rxBufferStream.Seek(0, SeekOrigin.Begin);
					this._stream.BeginRead(this._rawBuffer, 0, this._BufferSize, new AsyncCallback (ReadCallback), this);

					// Everything is normal
					bRetval = true;
				}
			}
			catch(Exception ex)
			{
				// Graceful close of the client connection
				this.Finish(true);
				Trace.WriteLine("WARNING: Exception in HandleSendCallback: " + ex.ToString());
			}
			return bRetval;
		}
		/// <summary>
		/// Posts the next slice of m_byteInMemoryTxData, at most BufferSize bytes from the sent
		/// offset, and returns false; returns true when everything has been sent. For 150,000 bytes
		/// the writes are 65,564, 65,564 and 18,872 bytes, and the fourth call returns true.
		/// HandleSendCallback advances the offset by adding each completed write to
		/// m_lTotalBytesInBufferTxed.
		/// </summary>
		protected bool PrepareNextInMemoryBufferChunkForTx()
		{
			if (this.m_lTotalBytesInBufferToTx == this.m_lTotalBytesInBufferTxed)
			{
				return true; // We are done
			}
			else
			{
				long lSize = BufferSize;

				// Is this final write smaller than the buffer?
				long lRemainingSend = this.m_lTotalBytesInBufferToTx - this.m_lTotalBytesInBufferTxed;
				if (lRemainingSend < lSize)
				{
					lSize = lRemainingSend;
				}	

				// Ok, pump in some text and resend.
				this.DoBeginWrite(this.m_byteInMemoryTxData, (int) this.m_lTotalBytesInBufferTxed, (int) lSize, new AsyncCallback(SendCallback), this);
				return false;
			}
		}
		/// <summary>
		/// Streams a file in two nested loops. When the in-memory chunk is fully sent, the next
		/// chunk of at most BufferSize bytes is read from file; then a write of whatever is still
		/// unsent from that chunk is posted. Returns true only when the chunk is drained and the
		/// stream total is reached. For a 100,000-byte stream the reads are 65,564 and 34,436
		/// bytes.
		/// </summary>
		protected bool PrepareNextTxFileStreamBufferChunkForTx(Stream file)
		{
			long lSize = BufferSize;

			// We are ready for more data
			if (this.m_lTotalBytesInBufferToTx == this.m_lTotalBytesInBufferTxed)
			{
				if (this.m_lTotalBytesInStreamTxed == this.m_lTotalBytesInStreamToTx)
				{
					return true; // We are done
				}
				else
				{
					if (this.m_lTotalBytesInStreamTxed == 0)
					{
						// The chunk buffer is allocated with _BufferSize bytes at the start of
						// each stream and reused for its later chunks.
						this.m_byteInMemoryTxData = new byte[this._BufferSize];
					}

					// Unload a chunk of bytes from the file...
					lSize = this.m_lTotalBytesInStreamToTx - this.m_lTotalBytesInStreamTxed;
					if (lSize > BufferSize)
					{
						lSize = BufferSize;
					}
					if (this.m_byteInMemoryTxData == null)
					{
						this.m_byteInMemoryTxData = new byte[this._BufferSize];
					}

					int lSizetoRead = (int) lSize;
					// A chunk larger than _BufferSize, or one of zero bytes, is not read; it sets
					// the count to 0, which leads to the exception below.
					if ((lSize >= 1) && (lSizetoRead <= this._BufferSize))
					{
						// Read may return fewer bytes than asked. The stream counter advances by
						// the actual count, so a short read only means more chunks.
						this.m_lTotalBytesInBufferToTx = file.Read(this.m_byteInMemoryTxData, 0, lSizetoRead);
					}
					else
					{
						this.m_lTotalBytesInBufferToTx = 0;
					}

					// Make sure the read operation returned valid data.
					if (this.m_lTotalBytesInBufferToTx == 0)
					{					
						// A zero-byte read before the announced total means the file is shorter
						// than announced. The exception reaches HandleSendCallback's catch, which
						// closes the connection.
						throw new Exception("file.Read returned unexpected 0-length bytes read when requesting restore data.");
					}

					// Update the Stream amounts next.
					this.m_lTotalBytesInStreamTxed += this.m_lTotalBytesInBufferToTx;

					// setup the local buffer pump
					this.m_lTotalBytesInBufferTxed = 0;
					lSize = this.m_lTotalBytesInBufferToTx;
				}
			}

			// Is this final write smaller than the buffer?
			long lRemainingSend = this.m_lTotalBytesInBufferToTx - this.m_lTotalBytesInBufferTxed;
			// For a fresh chunk, lSize already equals the chunk length. When a partial write
			// resumes, it shrinks to the unsent remainder.
			if (lRemainingSend < lSize)
			{
				lSize = lRemainingSend;
			}	

			// Ok, pump in some buffer
			this.DoBeginWrite(this.m_byteInMemoryTxData, (int) this.m_lTotalBytesInBufferTxed, (int) lSize, new AsyncCallback(SendCallback), this);
			return false;
		}

		/********************************************************************/
		private IAsyncResult DoBeginWrite(byte[] buffer, int offset, int count, AsyncCallback callback, object state)
		{
			// Every write goes through here so that HandleSendCallback learns how many bytes the
			// completed write carried.
			this._bytesInTxOp = count;
			return this._stream.BeginWrite(buffer, offset, count, callback, state);
		}

		/********************************************************************/
		// Basic Rx/Tx responses
		private bool SendACK(bool bOK)
		{
			// Sends an Ack header whose lDataSize is 1 for success and 0 for failure. As in every
			// reply, the header is serialized into _rawBuffer and the buffer counters are set to
			// its size before the write starts. On completion, header reception resumes without
			// Finish.
			bool bRetval = true;
			try
			{
				this.currentMsgHeader.szSignature = CommsEngine.szDDSMsgSignature;
				this.currentMsgHeader.msgType = DBackupMsgType.DBackupMsgType_Ack;
				this.currentMsgHeader.dataType = DBackupMsgDataType.DBackupMsgDataType_Literal;
				this.currentMsgHeader.lDataSize = bOK ? 1 : 0;
				long lSendSize = MsgHeaderToByteBuffer(this._rawBuffer, currentMsgHeader);
				this.m_lTotalBytesInBufferTxed = 0;
				this.m_lTotalBytesInBufferToTx = (int) lSendSize;
				this.DoBeginWrite(this._rawBuffer, 0, (int) lSendSize, new AsyncCallback(SendCallback), this);
			}
			catch (Exception ex)
			{
				Trace.WriteLine("WARNING: Exception in SendACK: " + ex.ToString());
				bRetval = false;
			}
			return bRetval;
		}

		private bool SendFailACK()
		{
			// Equivalent to SendACK(false): an Ack carrying 0.
			bool bRetval = true;
			try
			{
				this.currentMsgHeader.szSignature = CommsEngine.szDDSMsgSignature;
				this.currentMsgHeader.msgType = DBackupMsgType.DBackupMsgType_Ack;
				this.currentMsgHeader.dataType = DBackupMsgDataType.DBackupMsgDataType_Literal;
				this.currentMsgHeader.lDataSize = 0;
				long lSendSize = MsgHeaderToByteBuffer(this._rawBuffer, currentMsgHeader);
				this.m_lTotalBytesInBufferTxed = 0;
				this.m_lTotalBytesInBufferToTx = (int) lSendSize;
				this.DoBeginWrite(this._rawBuffer, 0, (int) lSendSize, new AsyncCallback(SendCallback), this);
			}
			catch (Exception ex)
			{
				Trace.WriteLine("WARNING: Exception in SendACK: " + ex.ToString());
				bRetval = false;
			}
			return bRetval;
		}
		private bool SendLoginRequiredResponse()
		{
			// Answers a request sent before login with a RequestFailure header carrying
			// DDSERROR_ACCESS_DENIED. Its completion calls Finish(false), so the client can still
			// log in on the same connection.
			bool bRetval = true;
			try
			{
				this.currentMsgHeader.szSignature = CommsEngine.szDDSMsgSignature;
				this.currentMsgHeader.msgType = DBackupMsgType.DBackupMsgType_RequestFailure;
				this.currentMsgHeader.dataType = DBackupMsgDataType.DBackupMsgDataType_Literal;
				this.currentMsgHeader.lDataSize = (int) DDSErrorLib.DDSErrors.DDSERROR.DDSERROR_ACCESS_DENIED;
				long lSendSize = MsgHeaderToByteBuffer(this._rawBuffer, currentMsgHeader);
				this.m_lTotalBytesInBufferTxed = 0;
				this.m_lTotalBytesInBufferToTx = (int) lSendSize;
				this.DoBeginWrite(this._rawBuffer, 0, (int) lSendSize, new AsyncCallback(SendCallback), this);
			}
			catch (Exception ex)
			{
				Trace.WriteLine("WARNING: Exception in SendLoginRequiredResponse: " + ex.ToString());
				bRetval = false;
			}
			return bRetval;
		}

		protected bool SendStoreBackupOK(DDSErrorLib.DDSErrors.DDSERROR error)
		{
			// Sends an upload's final StoreResult with the code in lDataSize; WriteBinaryDataToDDS
			// passes 0 for success. The receive memory stream is rewound first. Returns true once
			// the write is posted.
			bool bRetval = false;
			try
			{
				this._rxBufferStream.Seek(0, SeekOrigin.Begin);
				this.currentMsgHeader.szSignature = CommsEngine.szDDSMsgSignature;
				this.currentMsgHeader.msgType = DBackupMsgType.DBackupMsgType_DDSServer_StoreResult;
				this.currentMsgHeader.dataType = DBackupMsgDataType.DBackupMsgDataType_Literal;
				this.currentMsgHeader.lDataSize = (int) error;
				long lSendSize = MsgHeaderToByteBuffer(this._rawBuffer, currentMsgHeader);
				this.m_lTotalBytesInBufferTxed = 0;
				this.m_lTotalBytesInBufferToTx = (int) lSendSize;
				this.DoBeginWrite(this._rawBuffer, 0, (int) lSendSize, new AsyncCallback(SendCallback), this);
				bRetval = true;
			}
			catch (Exception ex)
			{
				Trace.WriteLine("WARNING: Exception in SendStoreBackupOK: " + ex.ToString());
			}
			return bRetval;
		}

		protected bool SendStoreBackupFailed(DDSErrorLib.DDSErrors.DDSERROR error)
		{
			// Traces the error name and sends it through the same StoreResult path, so the client
			// tells success from failure by the code alone.
			Trace.WriteLine("SendStoreBackupFailed - " + error.ToString());
			return this.SendStoreBackupOK(error);
		}

		/********************************************************************/
		// Specific Handlers
		private bool HandleDDSDataInfo()
		{
			// Test the licence and bail if not OK
			if (!this.m_bLicenseOK)
			{
				// Announces an upload. After the licence and length checks, the terminator is
				// stripped and the ACK carries the result of CreateTempFile, so the client learns
				// whether the temp file is ready. Text shorter than four characters returns false
				// with no reply. An unlicensed server answers with a FolderInfoResponse carrying
				// DDSERROR_NOT_LICENSED, the reply type many handlers reuse for licence and access
				// errors.
				return this.SendDDSFolderData(DDSErrorLib.DDSErrors.DDSERROR.DDSERROR_NOT_LICENSED, "");
			}

			bool bRetval = false;

			// Do some basic checks
			if ((this.m_szTextData == null) ||(this.m_szTextData.Length < 4))
			{
				return false;
			}
			this.m_szTextData = CleanRxedString(this.m_szTextData);
			
			// send the TX_ACK or FAIL !
			bRetval = this.SendACK(this.CreateTempFile());
			return bRetval;
		}
		/********************************************************************/
		private bool SendDDSFolderInfo()
		{
			// Test the licence and bail if not OK
			if (!this.m_bLicenseOK)
			{
				// Lists a store folder whose path is the request text, checked with
				// TestResourceAccess. The reply text starts with "DDSServer=<computer name>",
				// followed by EnumFolder's listing and a newline, and goes through EncryptString
				// for admin logins. Code 170 maps to DDSERROR_NO_MEMORY and other non-zero codes
				// to DDSERROR_BD_UNKNOWN_ERROR, each with an empty payload.
				return this.SendDDSFolderData(DDSErrorLib.DDSErrors.DDSERROR.DDSERROR_NOT_LICENSED, "");
			}

			bool bRetval = false;

			// Do some basic checks
			if ((this.m_szTextData == null) ||(this.m_szTextData.Length < 4))
			{
				return false;
			}
			this.m_szTextData = CleanRxedString(this.m_szTextData);

			// Check that we are allowed to get to this resource
			if (!TestResourceAccess(this.m_szTextData))
			{
				return this.SendDDSFolderData(DDSErrorLib.DDSErrors.DDSERROR.DDSERROR_ACCESS_DENIED, "");
			}

			// Test the various return cases-- OK and error
			StringBuilder szResponse = new StringBuilder(64000);

			// do first 
			szResponse.Append("DDSServer=" + this.m_szComputerName + "\n");
			uint lRetValue = this.m_BackupDataManager.EnumFolder(this.m_szTextData, ref szResponse);
			szResponse.Append("\n");
			if (lRetValue == 0)
			{
				// Encrypt the folder listing
				if (this._loggedInAdmin)
				{
					// Clones are passed, so nothing EncryptString does to its arrays can reach the
					// stored password key and IV.
					bRetval = this.SendDDSFolderData(DDSErrorLib.DDSErrors.DDSERROR.DDSERROR_NO_ERROR, EncryptString(szResponse.ToString(), (byte[]) this.m_PasswordKey.Clone(), (byte[]) this.m_PasswordIV.Clone()));
				}
				else
				{
					bRetval = this.SendDDSFolderData(DDSErrorLib.DDSErrors.DDSERROR.DDSERROR_NO_ERROR, szResponse.ToString());
				}
			}
			else
			{
				DDSErrorLib.DDSErrors.DDSERROR ddsError = DDSErrorLib.DDSErrors.DDSERROR.DDSERROR_BD_UNKNOWN_ERROR;
				if (lRetValue == 170)
				{
					ddsError = DDSErrorLib.DDSErrors.DDSERROR.DDSERROR_NO_MEMORY;
				}

				bRetval = this.SendDDSFolderData(ddsError, "");
			}
			return bRetval;
		}
		/********************************************************************/
		protected bool SendDDSFolderData(DDSErrorLib.DDSErrors.DDSERROR error, string szFolderData)
		{
			// Starts a two-phase FolderInfoResponse. The header carries the payload's UTF-16 byte
			// length on success, or the error code otherwise, and the FolderInfoDataSend phase
			// sends the payload only on success. For example, "ab" encodes to 4 bytes, so
			// lDataSize is 4.
			bool bRetval = false;
			try
			{
				// encode the incoming strings to a byte buffer
				this.m_byteInMemoryTxData = Encoding.Unicode.GetBytes(szFolderData);

				// Seek the RX buffer back to zero
				this._rxBufferStream.Seek(0, SeekOrigin.Begin);

				// Setup the initial header...
				this.currentMsgHeader.szSignature = CommsEngine.szDDSMsgSignature;
				this.currentMsgHeader.msgType = DBackupMsgType.DBackupMsgType_DDSServer_FolderInfoResponse;
				this.currentMsgHeader.dataType = DBackupMsgDataType.DBackupMsgDataType_Literal;

				// Check for error or success
				if (error == DDSErrorLib.DDSErrors.DDSERROR.DDSERROR_NO_ERROR)
				{
					this.currentMsgHeader.lDataSize = this.m_byteInMemoryTxData.Length;
				}
				else
				{
					this.currentMsgHeader.lDataSize = (int) error;
				}

				// Get the byteCount
				long lSendSize = MsgHeaderToByteBuffer(this._rawBuffer, currentMsgHeader);

				// Initialize the count and size limits
				this.m_lTotalBytesInBufferTxed = 0;
				this.m_lTotalBytesInBufferToTx = (int) lSendSize;

				// Send it!  -- Function handles all call backs now....
				this.DoBeginWrite(this._rawBuffer, 0, (int) lSendSize, new AsyncCallback(SendCallback), this);
				
				// Done!
				bRetval = true;
			}
			catch(Exception ex)
			{
				Trace.WriteLine("WARNING: Exception in SendStoreBackupOK: " + ex.ToString());
			}
			return bRetval;
		}

		/********************************************************************/
		private bool HandleDDSFileSDRequest()
		{
			// Test the licence and bail if not OK
			if (!this.m_bLicenseOK)
			{
				// Returns a stored file's SD data. The text holds FN and BT lines, and
				// GetFileSDData's object result is cast to byte[] and kept for the data phase.
				// Code 170 maps to DDSERROR_NO_MEMORY, 2 or 3 to DDSERROR_FILE_NOT_FOUND and 5 to
				// DDSERROR_FILE_ACCESS_DENIED. Unparsable text or any other code gives
				// DDSERROR_BD_UNKNOWN_ERROR.
				return this.SendDDSFileSDBinaryData(DDSErrorLib.DDSErrors.DDSERROR.DDSERROR_NOT_LICENSED);
			}

			bool bRetval = false;

			// Do some basic checks
			if ((this.m_szTextData == null) ||(this.m_szTextData.Length < 4))
			{
				return false;
			}
			this.m_szTextData = CleanRxedString(this.m_szTextData);

			// Test the various return cases-- file restore
			string szDDSPathname = "";
			string szBackupDate = "";
			DDSErrorLib.DDSErrors.DDSERROR ddsError = DDSErrorLib.DDSErrors.DDSERROR.DDSERROR_BD_UNKNOWN_ERROR;
			if (GetRestoreInfo(this.m_szTextData, ref szDDSPathname, ref szBackupDate))
			{
				// Get the yam yams..
				object oSDData = null;
				uint res = this.m_BackupDataManager.GetFileSDData(szDDSPathname, szBackupDate, "", out oSDData);

				// Check the retVal code -- decode yum yum!
				if (res == 0)
				{
					// Save it off as the bytes to send...
					this.m_byteInMemoryTxData = (byte[]) oSDData;

					ddsError = DDSErrorLib.DDSErrors.DDSERROR.DDSERROR_NO_ERROR;
					bRetval = true;
				}
				else if (res == 170)
				{
					ddsError = DDSErrorLib.DDSErrors.DDSERROR.DDSERROR_NO_MEMORY;
				}
				else if (res == 2 || res == 3)
				{
					ddsError = DDSErrorLib.DDSErrors.DDSERROR.DDSERROR_FILE_NOT_FOUND;
				}
				else if (res == 5)
				{
					ddsError = DDSErrorLib.DDSErrors.DDSERROR.DDSERROR_FILE_ACCESS_DENIED;
				}
			}

			// Check for file missing case...
			if (bRetval == true)
			{
				// Both branches send the same reply; only the error code tells the client whether
				// data follows.
				bRetval = this.SendDDSFileSDBinaryData(ddsError);
			}
			else
			{
				// Fail...
				bRetval = this.SendDDSFileSDBinaryData(ddsError);
			}
			return bRetval;
		}
		/********************************************************************/
		protected bool SendDDSFileSDBinaryData(DDSErrorLib.DDSErrors.DDSERROR error)
		{
			// Two-phase FileSDResponse. On success the header carries the length of
			// m_byteInMemoryTxData, which the FileSDResponse_DataSend phase then sends; otherwise
			// it carries the error and nothing follows.
			bool bRetval = false;
			try
			{
				// Setup the initial header...
				this.currentMsgHeader.szSignature = CommsEngine.szDDSMsgSignature;
				this.currentMsgHeader.msgType = DBackupMsgType.DBackupMsgType_DDSServer_FileSDResponse;
				this.currentMsgHeader.dataType = DBackupMsgDataType.DBackupMsgDataType_Literal;

				// Check for error or success
				if (error == DDSErrorLib.DDSErrors.DDSERROR.DDSERROR_NO_ERROR)
				{
					this.currentMsgHeader.lDataSize = this.m_byteInMemoryTxData.Length;
				}
				else
				{
					this.currentMsgHeader.lDataSize = (int) error;
				}

				// Get the byteCount
				long lSendSize = MsgHeaderToByteBuffer(this._rawBuffer, currentMsgHeader);

				// Initialize the count and size limits
				this.m_lTotalBytesInBufferTxed = 0;
				this.m_lTotalBytesInBufferToTx = (int) lSendSize;

				// Send it -- Function handles all call backs now....
				this.DoBeginWrite(this._rawBuffer, 0, (int) lSendSize, new AsyncCallback(SendCallback), this);

				// Done!
				bRetval = true;
			}
			catch(Exception ex)
			{
				Trace.WriteLine("WARNING: Exception in SendDDSFileSDBinaryData: " + ex.ToString());
			}
			return bRetval;
		}
		/********************************************************************/
		protected bool SendDDSFileBinaryData(DDSErrorLib.DDSErrors.DDSERROR error, long lLBXStreamLength, long lTotalStreamLength)
		{
			// Header of a restore. On success lDataSize and the stream total are both
			// lTotalStreamLength, so the FileRestoreDataSend phase streams exactly that many bytes
			// from the crypto wrapper. On error the stream total is still set, but no data phase
			// runs. lLBXStreamLength does not enter the header.
			bool bRetval = false;
			try
			{
				// Setup the initial header...
				this.currentMsgHeader.szSignature = CommsEngine.szDDSMsgSignature;
				this.currentMsgHeader.msgType = DBackupMsgType.DBackupMsgType_DDSServer_FileRestoreResponse;
				this.currentMsgHeader.dataType = DBackupMsgDataType.DBackupMsgDataType_Literal;

				// Check for error or success
				if (error == DDSErrorLib.DDSErrors.DDSERROR.DDSERROR_NO_ERROR)
				{
					// Send the full length of all the restore data
					this.currentMsgHeader.lDataSize = lTotalStreamLength;
				}
				else
				{
					this.currentMsgHeader.lDataSize = (int) error;
				}

				// Get the byteCount
				long lSendSize = MsgHeaderToByteBuffer(this._rawBuffer, currentMsgHeader);

				// Initialize the count and size limits
				this.m_lTotalBytesInBufferTxed = 0;
				this.m_lTotalBytesInBufferToTx = (int) lSendSize;

				// Initialize the Stream limits
				this.m_lTotalBytesInStreamTxed = 0;
				this.m_lTotalBytesInStreamToTx = lTotalStreamLength;

				// Send it -- Function handles all call backs now....
				this.DoBeginWrite(this._rawBuffer, 0, (int) lSendSize, new AsyncCallback(SendCallback), this);

				// Done!
				bRetval = true;
			}
			catch(Exception ex)
			{
				Trace.WriteLine("WARNING: Exception in SendStoreBackupOK: " + ex.ToString());
			}
			return bRetval;
		}

		/********************************************************************/
		private bool HandleDDSFileRestoreRequest()
		{
			// Test the licence and bail if not OK
			if (!this.m_bLicenseOK)
			{
				// Restores one stored version named by FN and BT lines. GetFileStreamData yields a
				// stream name, which is opened for reading through a new CryptoStreamWrapper; the
				// reply announces that file's length and the restore statistics are updated. A
				// missing file or folder maps to DDSERROR_FILE_NOT_FOUND, and manager codes 170, 2
				// or 3, and 5 map as in the SD request.
				return this.SendDDSFileBinaryData(DDSErrorLib.DDSErrors.DDSERROR.DDSERROR_NOT_LICENSED, 0, 0);
			}

			bool bRetval = false;

			// Do some basic checks
			if ((this.m_szTextData == null) || (this.m_szTextData.Length < 4))
			{
				return false;
			}
			this.m_szTextData = CleanRxedString(this.m_szTextData);

			// Test the various return cases-- file restore
			string szDDSPathname = "";
			string szBackupDate = "";
			DDSErrorLib.DDSErrors.DDSERROR ddsError = DDSErrorLib.DDSErrors.DDSERROR.DDSERROR_BD_UNKNOWN_ERROR;
			ulong lLBXStreamOffset = 0;
			ulong lTotalStreamByteSize = 0;

			if (GetRestoreInfo(this.m_szTextData, ref szDDSPathname, ref szBackupDate))
			{
				// Get the LBX Offset and Size...
				ulong lLBXSize;
				IntPtr fileHandle = IntPtr.Zero;
				string szStreamName;
				uint res = this.m_BackupDataManager.GetFileStreamData(szDDSPathname, szBackupDate, "FileData", out szStreamName, out lLBXSize, out lTotalStreamByteSize, out lLBXStreamOffset, out fileHandle);

				// Check the retVal code -- decode yum yum!
				if (res == 0)
				{
					// Create buffer from filesystem.
					// The stream position pointer (file.Position) should start and
					// ZERO bytes since we know the EncryptedStreamFileTransfer
					// will never migrate the pointer---becasue the stream
					// read operation is a blocked response to the Socket Send socket operation.
					try
					{
						// Setup to test the retrieved bytes...
						this.m_CryptoStreamWrapper = new DDSStreamWrapper.CryptoStreamWrapper(szStreamName, 0, FileMode.Open, FileAccess.Read);

						ddsError = DDSErrorLib.DDSErrors.DDSERROR.DDSERROR_NO_ERROR;
						bRetval = true;
					}
					catch (System.IO.FileNotFoundException)
					{
						ddsError = DDSErrorLib.DDSErrors.DDSERROR.DDSERROR_FILE_NOT_FOUND;
					}
					catch (System.IO.DirectoryNotFoundException)
					{
						ddsError = DDSErrorLib.DDSErrors.DDSERROR.DDSERROR_FILE_NOT_FOUND;
					}
					catch (Exception e)
					{
						Console.Write(e.ToString());
						ddsError = DDSErrorLib.DDSErrors.DDSERROR.DDSERROR_BD_UNKNOWN_ERROR;
					}
					finally
					{
						// Close the handle if we asked for one this time.
						if ((int) fileHandle != -1)
						{
							// The handle from GetFileStreamData is closed whether or not the
							// wrapper opened; the wrapper was opened by name and does not use it.
							Win32.CloseHandle(fileHandle);
							fileHandle = (IntPtr) (-1);
						}
					}
				}
				else if (res == 170)
				{
					ddsError = DDSErrorLib.DDSErrors.DDSERROR.DDSERROR_NO_MEMORY;
				}
				else if (res == 2 || res == 3)
				{
					ddsError = DDSErrorLib.DDSErrors.DDSERROR.DDSERROR_FILE_NOT_FOUND;
				}
				else if (res == 5)
				{
					ddsError = DDSErrorLib.DDSErrors.DDSERROR.DDSERROR_FILE_ACCESS_DENIED;
				}
			}

			// Check for file missing case...
			if (bRetval == true)
			{
				// The announced length is the opened wrapper's file length, not
				// lTotalStreamByteSize.
				bRetval = this.SendDDSFileBinaryData(ddsError, (long) lTotalStreamByteSize, this.m_CryptoStreamWrapper.m_fRestoredFile.Length);

				// Update the stats
				DateTime dtComplete = DateTime.Now;
				m_Stats.AddStat("TotalRestores", 1);
				m_Stats.SetStat("LastRestoreTime", dtComplete.ToShortDateString() + " " + dtComplete.ToShortTimeString());
			}
			else
			{
				// Fail...
				bRetval = this.SendDDSFileBinaryData(ddsError, 0, 0);
			}
			return bRetval;
		}

		/********************************************************************/
		private bool GetRestoreInfo(string szRawData, ref string szDDSPathname, ref string szBackupDate)
		{
			// Parses newline-separated key=value lines, splitting each at its first '=' so that
			// values may contain '='. It counts FN and BT lines and succeeds only at exactly two.
			// Two FN lines without BT therefore also pass, a repeated key keeps its last value,
			// and lines without '=' are ignored.
			int iValPieceCount = 0;

			// Split the data by newlines...
			char[] InfoSeperator = new char[]{'\n'};
			string[] valuePairs = szRawData.Split(InfoSeperator);

			// Process the pair of strings seperated by '='
			for (int i = 0; i != valuePairs.Length; i++)
			{
				int iPairPos = valuePairs[i].IndexOf('=');
				if (iPairPos !=  -1)
				{
					// Determine the key...
					string szKey = valuePairs[i].Substring(0, iPairPos);
					string szVal = valuePairs[i].Substring(iPairPos + 1);

					// Extract the string start indicator...
					if (szKey == "FN")
					{
						szDDSPathname = szVal;
						iValPieceCount++;
					}

					// Extract the date...
					if (szKey == "BT")
					{
						szBackupDate = szVal;
						iValPieceCount++;
					}
				}
			}
			return (iValPieceCount == 2);
		}

		/********************************************************************/
		private bool HandleDDSFileDeleteRequest()
		{
			// Test the licence and bail if not OK
			if (!this.m_bLicenseOK)
			{
				// Deletes one stored version named by FN, BT and R lines, where R=1 asks for
				// recycling. Code 0 replies DDSERROR_NO_ERROR and 170 DDSERROR_NO_MEMORY. Any
				// other code, or unparsable text, replies DDSERROR_BD_UNKNOWN_ERROR.
				return this.SendDDSFileDeleteResponse(DDSErrorLib.DDSErrors.DDSERROR.DDSERROR_NOT_LICENSED);
			}

			bool bRetval = false;

			// Do some basic checks
			if ((this.m_szTextData == null) || (this.m_szTextData.Length < 4))
			{
				return false;
			}
			this.m_szTextData = CleanRxedString(this.m_szTextData);

			// Test the various return cases-- successful deletion or error.
			string szDDSPathname = "";
			string szBackupDate = "";
			bool bRecycle = true;
			DDSErrorLib.DDSErrors.DDSERROR ddsError = DDSErrorLib.DDSErrors.DDSERROR.DDSERROR_BD_UNKNOWN_ERROR;
			if (GetDeleteInfo(this.m_szTextData, ref szDDSPathname, ref szBackupDate, ref bRecycle))
			{
				// Delete the files for this backup pass...
				uint lResult = this.m_BackupDataManager.DeleteFile(szDDSPathname, szBackupDate, bRecycle);
				if (lResult == 0)
				{
					ddsError = DDSErrorLib.DDSErrors.DDSERROR.DDSERROR_NO_ERROR;
					bRetval = true;
				}
				else if (lResult == 170)
				{
					ddsError = DDSErrorLib.DDSErrors.DDSERROR.DDSERROR_NO_MEMORY;
				}
			}

			// Check for file missing case...
			if (bRetval == true)
			{
				bRetval = this.SendDDSFileDeleteResponse(ddsError);
			}
			else
			{
				// Fail...
				bRetval = this.SendDDSFileDeleteResponse(ddsError);
			}
			return bRetval;
		}

		/********************************************************************/
		private bool GetDeleteInfo(string szRawData, ref string szDDSPathname, ref string szBackupDate, ref bool bRecycle)
		{
			// Same parsing as GetRestoreInfo with a third key, R, and exactly three matching lines
			// required. Any R value other than "1" means false.
			int iValPieceCount = 0;

			// Split the data by newlines...
			char[] InfoSeperator = new char[]{'\n'};
			string[] valuePairs = szRawData.Split(InfoSeperator);

			// Process the pair of strings seperated by '='
			for (int i = 0; i != valuePairs.Length; i++)
			{
				int iPairPos = valuePairs[i].IndexOf('=');
				if (iPairPos !=  -1)
				{
					// Determine the key...
					string szKey = valuePairs[i].Substring(0, iPairPos);
					string szVal = valuePairs[i].Substring(iPairPos + 1);

					// Extract the string start indicator...
					if (szKey == "FN")
					{
						szDDSPathname = szVal;
						iValPieceCount++;
					}

					// Extract the date...
					if (szKey == "BT")
					{
						szBackupDate = szVal;
						iValPieceCount++;
					}

					// Extract the bool flag..
					if (szKey == "R")
					{
						bRecycle = (szVal == "1");
						iValPieceCount++;
					}
				}
			}
			return (iValPieceCount == 3);
		}

		/********************************************************************/
		protected bool SendDDSFileDeleteResponse(DDSErrorLib.DDSErrors.DDSERROR error)
		{
			// Header-only reply with the code in lDataSize. Its completion calls Finish(false).
			bool bRetval = false;
			try
			{
				// Setup the initial header...
				this.currentMsgHeader.szSignature = CommsEngine.szDDSMsgSignature;
				this.currentMsgHeader.msgType = DBackupMsgType.DBackupMsgType_DDSServer_FileDeleteResponse;
				this.currentMsgHeader.dataType = DBackupMsgDataType.DBackupMsgDataType_Literal;

				this.currentMsgHeader.lDataSize = (int) error;

				// Get the byteCount
				long lSendSize = MsgHeaderToByteBuffer(this._rawBuffer, currentMsgHeader);

				// Initialize the count and size limits
				this.m_lTotalBytesInBufferTxed = 0;
				this.m_lTotalBytesInBufferToTx = (int) lSendSize;

				// Send it -- Function handles all call backs now....
				this.DoBeginWrite(this._rawBuffer, 0, (int) lSendSize, new AsyncCallback(SendCallback), this);
				
				// Done!
				bRetval = true;
			}
			catch(Exception ex)
			{
				Trace.WriteLine("WARNING: Exception in SendDDSFileDeleteResponse: " + ex.ToString());
			}
			return bRetval;
		}

		/********************************************************************/
		private bool HandleDDSFolderDeleteRequest()
		{
			// Test the licence and bail if not OK
			if (!this.m_bLicenseOK)
			{
				// Deletes a store folder named by a single FN line. The path goes through
				// TestResourceAccess, so only an admin may delete the root. Code 0 means success,
				// 170 DDSERROR_NO_MEMORY and any other code DDSERROR_FILE_ACCESS_DENIED, while
				// unparsable text keeps DDSERROR_BD_UNKNOWN_ERROR.
				return this.SendDDSFolderDeleteResponse(DDSErrorLib.DDSErrors.DDSERROR.DDSERROR_NOT_LICENSED);
			}

			bool bRetval = false;

			// Do some basic checks
			if ((this.m_szTextData == null) || (this.m_szTextData.Length < 4))
			{
				return false;
			}
			this.m_szTextData = CleanRxedString(this.m_szTextData);

			// Test the various return cases-- successful deletion or error.
			string szDDSPath = "";
			DDSErrorLib.DDSErrors.DDSERROR ddsError = DDSErrorLib.DDSErrors.DDSERROR.DDSERROR_BD_UNKNOWN_ERROR;
			if (GetFolderDeleteInfo(this.m_szTextData, ref szDDSPath))
			{
				// Check that we are allowed to get to this resource
				if (!TestResourceAccess(szDDSPath))
				{
					return this.SendDDSFolderDeleteResponse(DDSErrorLib.DDSErrors.DDSERROR.DDSERROR_ACCESS_DENIED);
				}

				// Delete files/folders at this resource!
				uint lResult = m_BackupDataManager.DeleteFolder(szDDSPath);

				// Check the result
				if (lResult == 0)
				{
					ddsError = DDSErrorLib.DDSErrors.DDSERROR.DDSERROR_NO_ERROR;
					bRetval = true;
				}
				else if (lResult == 170)
				{
					ddsError = DDSErrorLib.DDSErrors.DDSERROR.DDSERROR_NO_MEMORY;
				}
				else
				{
					ddsError = DDSErrorLib.DDSErrors.DDSERROR.DDSERROR_FILE_ACCESS_DENIED;
				}
			}

			// Check for file missing case...
			if (bRetval == true)
			{
				bRetval = this.SendDDSFolderDeleteResponse(ddsError);
			}
			else
			{
				// Fail...
				bRetval = this.SendDDSFolderDeleteResponse(ddsError);
			}
			return bRetval;
		}

		/********************************************************************/
		private bool GetFolderDeleteInfo(string szRawData, ref string szDDSPath)
		{
			// Succeeds only with exactly one FN line, so two FN lines fail.
			int iValPieceCount = 0;

			// Split the data by newlines...
			char[] InfoSeperator = new char[]{'\n'};
			string[] valuePairs = szRawData.Split(InfoSeperator);

			// Process the pair of strings seperated by '='
			for (int i = 0; i != valuePairs.Length; i++)
			{
				int iPairPos = valuePairs[i].IndexOf('=');
				if (iPairPos !=  -1)
				{
					// Determine the key...
					string szKey = valuePairs[i].Substring(0, iPairPos);
					string szVal = valuePairs[i].Substring(iPairPos + 1);

					// Extract the string start indicator...
					if (szKey == "FN")
					{
						szDDSPath = szVal;
						iValPieceCount++;
					}
				}
			}
			return (iValPieceCount == 1);
		}

		/********************************************************************/
		protected bool SendDDSFolderDeleteResponse(DDSErrorLib.DDSErrors.DDSERROR error)
		{
			// Header-only reply with the code in lDataSize. Its completion calls Finish(false).
			bool bRetval = false;
			try
			{
				// Setup the initial header...
				this.currentMsgHeader.szSignature = CommsEngine.szDDSMsgSignature;
				this.currentMsgHeader.msgType = DBackupMsgType.DBackupMsgType_DDSServer_FolderDeleteResponse;
				this.currentMsgHeader.dataType = DBackupMsgDataType.DBackupMsgDataType_Literal;

				this.currentMsgHeader.lDataSize = (int) error;

				// Get the byteCount
				long lSendSize = MsgHeaderToByteBuffer(this._rawBuffer, currentMsgHeader);

				// Initialize the count and size limits
				this.m_lTotalBytesInBufferTxed = 0;
				this.m_lTotalBytesInBufferToTx = (int) lSendSize;

				// Send it -- Function handles all call backs now....
				this.DoBeginWrite(this._rawBuffer, 0, (int) lSendSize, new AsyncCallback(SendCallback), this);
				
				// Done!
				bRetval = true;
			}
			catch(Exception ex)
			{
				Trace.WriteLine("WARNING: Exception in SendDDSFolderDeleteResponse: " + ex.ToString());
			}
			return bRetval;
		}

		/********************************************************************/
		protected bool SendDDSDefinitionBinaryData(DDSErrorLib.DDSErrors.DDSERROR error, long lDefStreamLength, long lDiffDefStreamLength, int iVersion)
		{
			// Tweak the header info for now
			long lTotalStreamSize = lDefStreamLength + lDiffDefStreamLength;

			// Header for the DEF transfer of an exists check. lDataSize and the stream total are
			// the DEF length plus the diff length. The extra data is DiffStreamLengthHeaderString,
			// the diff length, ';', VersionHeaderString and the version, so a diff length of 0 and
			// version 7 place 0 and 7 after the two markers. The error argument does not enter the
			// header.
			bool bRetval = false;
			try
			{
				// Setup the initial header...
				this.currentMsgHeader.szSignature = CommsEngine.szDDSMsgSignature;
				this.currentMsgHeader.msgType = DBackupMsgType.DBackupMsgType_DDSServer_FileExistsResponse;
				this.currentMsgHeader.dataType = DBackupMsgDataType.DBackupMsgDataType_Literal;
				this.currentMsgHeader.lDataSize = lTotalStreamSize;
				this.currentMsgHeader.szExtraData = string.Format("{0}{1};{2}{3}", DiffStreamLengthHeaderString, lDiffDefStreamLength.ToString(), VersionHeaderString, iVersion.ToString());

				// Get the size of the header, and mark it with the new string length!!!
				long lSendSize = MsgHeaderToByteBuffer(this._rawBuffer, currentMsgHeader);

				// Ripile the info
				this.currentMsgHeader.szExtraData = "";

				// Initialize the count and size limits
				this.m_lTotalBytesInBufferTxed = 0;
				this.m_lTotalBytesInBufferToTx = (int) lSendSize;

				// Initialize the Stream limits
				this.m_lTotalBytesInStreamTxed = 0;
				this.m_lTotalBytesInStreamToTx = lTotalStreamSize;

				// Send it -- Function handles all call backs now....
				this.DoBeginWrite(this._rawBuffer, 0, (int) lSendSize, new AsyncCallback(SendCallback), this);

				// Done!
				bRetval = true;
			}
			catch(Exception ex)
			{
				Trace.WriteLine("WARNING: Exception in SendStoreBackupOK: " + ex.ToString());
			}
			return bRetval;
		}

		/********************************************************************/
		private bool HandleDDSFileExistsRequest()
		{
			// Test the licence and bail if not OK
			if (!this.m_bLicenseOK)
			{
				// Checks whether a client file is already stored unchanged. Result 0 answers
				// DDSERROR_FILE_EXISTS_OK. Result 80 with a file ID opens the stored DEF stream
				// with a decryptor from m_Key and m_IV and sends it after a definition header. 170
				// and 2 map to DDSERROR_NO_MEMORY and DDSERROR_FILE_NOT_FOUND; other codes and
				// unparsable text give DDSERROR_BAD_DATA_TO_PARSE_ERROR.
				return this.SendDDSFileExistsResponse(DDSErrorLib.DDSErrors.DDSERROR.DDSERROR_NOT_LICENSED);
			}

			bool bRetval = false;

			// Do some basic checks
			if ((this.m_szTextData == null) ||(this.m_szTextData.Length < 4))
			{
				return false;
			}
			this.m_szTextData = CleanRxedString(this.m_szTextData);

			// Test the various return cases-- file restore
			string szDDSPathname = "";
			string szModifiedDate = "";
			string szBackupDate = "";
			string szLargeOriginalFilesize = "";
			uint uiSetID = 0;
			int iFileID = -1;
			DDSErrorLib.DDSErrors.DDSERROR ddsError = DDSErrorLib.DDSErrors.DDSERROR.DDSERROR_BAD_DATA_TO_PARSE_ERROR;
			ulong lDefOffset = 0;
			ulong lDefSize = 0;

			// Get the cloud searching terms...
			if (GetExistsInfo(this.m_szTextData, ref szDDSPathname, ref szModifiedDate, ref szLargeOriginalFilesize, ref uiSetID))
			{
				// Is a forced existance check?
				bool bForceGetFromLBX = (uiSetID == 0);

				// Clear param for check search...
				iFileID = -1;

				// Get the yam yams and compare...
				uint lRetValue = this.m_BackupDataManager.DoesFileExist(szDDSPathname, szModifiedDate, szLargeOriginalFilesize, uiSetID, bForceGetFromLBX, out iFileID, out szBackupDate);

				// Check the retVal code -- decode yum yum!
				if (lRetValue == 0)
				{
					// We got an iFileID value, Indicator of a "No Change" state...
					ddsError = DDSErrorLib.DDSErrors.DDSERROR.DDSERROR_FILE_EXISTS_OK;
					bRetval = true;
				}
				else if ((lRetValue == 80) && (iFileID != -1))
				{
					// We need the actions section of the DEF file
					string szStreamName;
					ulong lDefStreamSize;
					IntPtr fileHandle = IntPtr.Zero;

					// lDefSize becomes the announced DEF length, and lDefStreamSize is the length
					// given to the wrapper built on the returned handle.
					this.m_BackupDataManager.GetDEFFileStreamData(szDDSPathname, szBackupDate, "FileData", out szStreamName, out lDefStreamSize, out lDefOffset, out lDefSize, out fileHandle);

					// Prepare the DEF stream!
					this.m_CryptoStreamWrapper = new DDSStreamWrapper.CryptoStreamWrapper(fileHandle, (long) lDefStreamSize, this.m_rijn.CreateDecryptor(this.m_Key, this.m_IV), FileAccess.Read);

					// Indicate successful process, but an actions section is in need!
					ddsError = DDSErrorLib.DDSErrors.DDSERROR.DDSERROR_NEEDS_FILE_ACTIONS;
					bRetval = true;
				}
				// Changed file, nothing stored
				else
				{
					// Test for the resource not found !
					if (lRetValue == 170)
					{
						ddsError = DDSErrorLib.DDSErrors.DDSERROR.DDSERROR_NO_MEMORY;
					}
					else if (lRetValue == 2)
					{
						ddsError = DDSErrorLib.DDSErrors.DDSERROR.DDSERROR_FILE_NOT_FOUND;
					}

					bRetval = true;
				}
			}

			// Check for need actions first
			if (ddsError == DDSErrorLib.DDSErrors.DDSERROR.DDSERROR_NEEDS_FILE_ACTIONS)
			{
				// Get the length of the DEF in the DIFF...
				ulong lDiffDefSize = 0;

				// Send the binary response in both required cases !!
				bRetval = this.SendDDSDefinitionBinaryData(ddsError, (long) lDefSize, (long) lDiffDefSize, iFileID);
			}
			else
			{
				// Fail...
				bRetval = this.SendDDSFileExistsResponse(ddsError);
			}
			return bRetval;
		}

		private bool HandleDDSBatchFileExistsRequest()
		{
			// Test the licence and bail if not OK
			if (!this.m_bLicenseOK)
			{
				// Runs the exists check for many files in one request. Entries are separated by
				// tabs, each in the line format of the single check. Only files not stored
				// unchanged get a reply line, "<hex file index or path>|<error name>"; ID 1F not
				// found gives "1F|DDSERROR_FILE_NOT_FOUND". Unparsable entries are skipped. An
				// unlicensed server answers with a single FileExistsResponse.
				return this.SendDDSFileExistsResponse(DDSErrorLib.DDSErrors.DDSERROR.DDSERROR_NOT_LICENSED);
			}

			bool bRetval = false;

			// Do some basic checks
			if ((this.m_szTextData == null) ||(this.m_szTextData.Length < 4))
			{
				return false;
			}

			// Check for a compressed stream
			bool bCompressed = false;
			// Extra data "C" means the text is base-64 compressed; it is stripped and decompressed
			// before parsing.
			if (this.currentMsgHeader.szExtraData == "C")
			{
				this.m_szTextData = CleanRxedStringAndDecompress(this.m_szTextData);
				bCompressed = true;
			}
			else
			{
				this.m_szTextData = CleanRxedString(this.m_szTextData);
				bCompressed = false;
			}

			// Test the various return cases-- file restore
			string szDDSPathname = "";
			string szModifiedDate = "";
			string szBackupDate = "";
			string szLargeOriginalFilesize = "";
			uint uiSetID = 0;
			int iFileID = -1;
			StringBuilder stringBuilder = new StringBuilder(65536); //64k buffer
			// Path, dates, size and set ID live outside the loop, so an entry without one of them
			// keeps the previous entry's value. Only fileIndex is reset for each entry.
			string[] valuePairs = this.m_szTextData.Split('\t');

			// Holds the folder of the last absolute FN, so later entries may give bare names.
			string szCurrentPath = "";
			for (int i=0;i!=valuePairs.Length;i++)
			{
				int fileIndex = -1;
				// Get the cloud searching terms...
				if (GetExistsInfo(valuePairs[i], ref szDDSPathname, ref szModifiedDate, ref szLargeOriginalFilesize, ref uiSetID, ref fileIndex, ref szCurrentPath))
				{
					// Is a forced existance check?
					bool bForceGetFromLBX = (uiSetID == 0);

					DDSErrorLib.DDSErrors.DDSERROR ddsError = DDSErrorLib.DDSErrors.DDSERROR.DDSERROR_BAD_DATA_TO_PARSE_ERROR;

					// Clear param for check search...
					iFileID = -1;

					// Get the yam yams and compare...
					uint retValue = this.m_BackupDataManager.DoesFileExist(szDDSPathname, szModifiedDate, szLargeOriginalFilesize, uiSetID, bForceGetFromLBX, out iFileID, out szBackupDate);

					// Check the retVal code -- decode yum yum!
					if (retValue == 0)
					{
						// We got an iFileID value, Indicator of a "No Change" state...
						ddsError = DDSErrorLib.DDSErrors.DDSERROR.DDSERROR_FILE_EXISTS_OK;
					}
					else
					{
						// Test for the resource not found !
						if (retValue == 170)
						{
							ddsError = DDSErrorLib.DDSErrors.DDSERROR.DDSERROR_NO_MEMORY;
						}
						else if (retValue == 2)
						{
							ddsError = DDSErrorLib.DDSErrors.DDSERROR.DDSERROR_FILE_NOT_FOUND;
						}
						else if (retValue == 80)
						{
							ddsError = DDSErrorLib.DDSErrors.DDSERROR.DDSERROR_NEEDS_FILE_ACTIONS;
						}
						else
						{
							ddsError = DDSErrorLib.DDSErrors.DDSERROR.DDSERROR_UNKNOWN_ERROR;
						}

						// Result lines are joined with '\n', with none before the first.
						if (stringBuilder.Length != 0)
						{
							stringBuilder.Append('\n');
						}
						
						if (fileIndex != -1)
						{
							stringBuilder.Append(fileIndex.ToString("X"));
						}
						else
						{
							stringBuilder.Append(szDDSPathname);
						}
						
						stringBuilder.Append('|');
						stringBuilder.Append(ddsError.ToString());

						bRetval = true;
					}
				}
			}

			// The reply is compressed only if the request was compressed and the text is long
			// enough.
			bRetval = this.SendDDSBatchFileExistsResponse(DDSErrorLib.DDSErrors.DDSERROR.DDSERROR_NO_ERROR, EncryptString(stringBuilder.ToString(), m_PasswordKey, m_PasswordIV), bCompressed);
			return bRetval;
		}

		protected bool SendDDSBatchFileExistsResponse(DDSErrorLib.DDSErrors.DDSERROR error, string szData, bool compressDataIfNecessary)
		{
			// Two-phase reply like SendDDSFolderData, except that the payload may be compressed;
			// then the extra data is "C" and lDataSize is the compressed byte count.
			// szExtraDataLength is the UTF-16 size of the marker, 2 for "C" and 0 for none, and
			// must be set before the header is serialized.
			bool bRetval = false;
			try
			{
				// Check if compresing the data is necessary
				if (compressDataIfNecessary &&
					szData != null &&
					szData.Length > _MinExtraDataSizeBeforeCompressionRequired)
				{
					this.m_byteInMemoryTxData = this.CompressStringToByteArray(szData);
					this.currentMsgHeader.szExtraData = "C";
				}
				else
				{
					// encode the incoming strings to a byte buffer
					this.m_byteInMemoryTxData = Encoding.Unicode.GetBytes(szData);
					currentMsgHeader.szExtraData = "";
				}

				// Get the length of the returned extra data
				this.currentMsgHeader.szExtraDataLength = Encoding.Unicode.GetBytes(this.currentMsgHeader.szExtraData).Length;

				// Seek the RX buffer back to zero
				this._rxBufferStream.Seek(0, SeekOrigin.Begin);

				// Setup the initial header...
				this.currentMsgHeader.szSignature = CommsEngine.szDDSMsgSignature;
				this.currentMsgHeader.msgType = DBackupMsgType.DBackupMsgType_DDSServer_BatchFileExistsResponse;
				this.currentMsgHeader.dataType = DBackupMsgDataType.DBackupMsgDataType_Literal;

				// Check for error or success
				if (error == DDSErrorLib.DDSErrors.DDSERROR.DDSERROR_NO_ERROR)
				{
					this.currentMsgHeader.lDataSize = this.m_byteInMemoryTxData.Length;
				}
				else
				{
					this.currentMsgHeader.lDataSize = (int) error;
				}

				// Get the byteCount
				long lSendSize = MsgHeaderToByteBuffer(this._rawBuffer, currentMsgHeader);

				// Initialize the count and size limits
				this.m_lTotalBytesInBufferTxed = 0;
				this.m_lTotalBytesInBufferToTx = (int) lSendSize;

				// Send it -- Function handles all call backs now....
				this.DoBeginWrite(this._rawBuffer, 0, (int) lSendSize, new AsyncCallback(SendCallback), this);
				
				// Done!
				bRetval = true;
			}
			catch(Exception ex)
			{
				Trace.WriteLine("WARNING: Exception in SendGetServerPolicyResponse: " + ex.ToString());
			}
			return bRetval;
		}

		/********************************************************************/
		// Determine the file system cloud search path, the date the local file was modified (since
		// this signifies that a new file has been written locally, lending the file invalid for any past
		// Backup LBX set files.
		private bool GetExistsInfo(string rawData, ref string ddsPathname, ref string fileModifiedTime, ref	string largeOriginalFileSize, ref uint setID)
		{
			// Single-entry form: paths are taken as given and the file ID is discarded.
			int fileIndex = -1;
			string temp = "";
			return GetExistsInfo(rawData,
				ref ddsPathname, 
				ref  fileModifiedTime, 
				ref  largeOriginalFileSize, 
				ref  setID,
				ref fileIndex,
				ref temp,
				false);
		}
		private bool GetExistsInfo(string rawData, ref string ddsPathname, ref string fileModifiedTime, ref	string largeOriginalFileSize, ref uint setID, ref int fileID, ref string currentPath)
		{
			// Batch form: FN values may be relative to currentPath, which the caller keeps across
			// entries.
			return GetExistsInfo(rawData,
				ref ddsPathname, 
				ref  fileModifiedTime, 
				ref  largeOriginalFileSize, 
				ref  setID,
				ref fileID,
				ref currentPath,
				true);
		}
		private bool GetExistsInfo(string szRawData, ref string szDDSPathname, ref string szModifiedDate, ref	string szLargeOriginalFileSize, ref uint uiSetID, ref int fileID, ref string currentPath, bool resolveRelativePaths)
		{
			// Parses key=value lines: FN path, MT modified time, OS size, SI set ID and ID file
			// index, the last two in hex. Succeeds with at least four parsed lines, so ID is
			// optional when the other four are present. A parse failure is caught and stops
			// parsing, leaving only the lines counted before it. fileID stays -1 without an ID
			// line.
			fileID = -1;
			int iValPieceCount = 0;
			try
			{
				// Split the data by newlines...
				char[] InfoSeperator = new char[]{'\n'};
				string[] valuePairs = szRawData.Split(InfoSeperator);

				// Process the pair of strings seperated by '='
				for (int i = 0; i != valuePairs.Length; i++)
				{
					int iPairPos = valuePairs[i].IndexOf('=');
					if (iPairPos !=  -1)
					{
						// Determine the key...
						string szKey = valuePairs[i].Substring(0, iPairPos);
						string szVal = valuePairs[i].Substring(iPairPos + 1);

						// Extract the string start indicator...
						if (szKey == "FN")
						{
							if (resolveRelativePaths)
							{// relative path -- add current path
								// A value starting with "$ROOT\" is absolute and also sets the
								// current folder up to its last backslash. "$ROOT\A\x.txt" sets
								// "$ROOT\A\", and a following "y.txt" resolves to "$ROOT\A\y.txt".
								if(szVal.IndexOf("$ROOT\\") != 0)
								{
									szDDSPathname = System.IO.Path.Combine(currentPath, szVal);
								}
								else // absolute path
								{
									szDDSPathname = szVal;
									int lastSlash = szVal.LastIndexOf('\\');
									if (lastSlash != -1)
									{
										currentPath = szVal.Substring(0, lastSlash+1);
									}
									else
									{
										currentPath = "";
									}
								}
							}
							else
							{
								szDDSPathname = szVal;
							}
							iValPieceCount++;
						}

						// Extract the modified date, used to determine
						else if (szKey == "MT")
						{
							szModifiedDate = szVal;
							iValPieceCount++;
						}
						// Extract the large original file size, used in combination with the
						// modified date to determine if the client has changed the file
						// after the original backup set(created in their LBX file) was backed up.
						else if (szKey == "OS")
						{
							szLargeOriginalFileSize = szVal;
							iValPieceCount++;
						}
						// Extract the restore set ID...
						else if (szKey == "SI")
						{
							// Hex parsing accepts no "0x" prefix: "SI=1A" gives 26, while
							// "SI=0x1A" throws.
							uiSetID = uint.Parse(szVal, System.Globalization.NumberStyles.HexNumber);
							iValPieceCount++;
						}
						// Extract the file id
						else if (szKey == "ID")
						{
							fileID = Int32.Parse(szVal, System.Globalization.NumberStyles.HexNumber);
							iValPieceCount++;
						}
					}
				}
			}
			catch (Exception e)
			{
				Console.Write(e.ToString());
			}
			// There are four required fields.
			return (iValPieceCount >= 4);
		}

		/********************************************************************/
		protected bool SendDDSFileExistsResponse(DDSErrorLib.DDSErrors.DDSERROR error)
		{
			// Header-only reply carrying the status. HandleSendCallback ends the exchange whenever
			// IsDDSStatusCode recognises the value.
			bool bRetval = false;
			try
			{
				// Setup the initial header...
				this.currentMsgHeader.szSignature = CommsEngine.szDDSMsgSignature;
				this.currentMsgHeader.msgType = DBackupMsgType.DBackupMsgType_DDSServer_FileExistsResponse;
				this.currentMsgHeader.dataType = DBackupMsgDataType.DBackupMsgDataType_Literal;
				this.currentMsgHeader.lDataSize = (int) error;

				// Get the byteCount
				long lSendSize = MsgHeaderToByteBuffer(this._rawBuffer, currentMsgHeader);

				// Initialize the count and size limits
				this.m_lTotalBytesInBufferTxed = 0;
				this.m_lTotalBytesInBufferToTx = (int) lSendSize;

				// Send it -- Function handles all call backs now....
				this.DoBeginWrite(this._rawBuffer, 0, (int) lSendSize, new AsyncCallback(SendCallback), this);
				
				// Done!
				bRetval = true;
			}
			catch(Exception ex)
			{
				Trace.WriteLine("WARNING: Exception in SendDDSFileExistsResponse: " + ex.ToString());
			}
			return bRetval;
		}

		/**********************************************************/
		/*************** Server Login Handler *********************/
		/**********************************************************/
		private bool HandleServerLoginRequest()
		{
			// Logs the connection in. The first line must equal the product key ignoring case,
			// which sets the client login. If the text has exactly two lines, the second is a
			// password hash checked against ServerProperties.GetCurrentPasswordHash, and a match
			// sets the admin login. A wrong password keeps the client login and replies
			// DDSERROR_INVALID_PASSWORD_ENCRYPTION_KEY; a wrong key replies
			// DDSERROR_INVALID_SERVER_PRODUCT_KEY.
			bool bRetval = false;
			if ((m_szTextData == null) ||(m_szTextData.Length < 2))
			{
				return false;
			}
			// Chop the $EOF$
			m_szTextData = CleanRxedString(m_szTextData);

			// Handle the Rx decryption
			m_szTextData = DecryptString(m_szTextData, m_PasswordKey, m_PasswordIV);

			// Split the tokens and check them
			char[] tokenSeperator = new char[]{'\n'};
			string[] tokens = m_szTextData.Split(tokenSeperator);
			if (tokens.Length > 0)
			{
				// Grab the product key
				string szProductKeyToken = tokens[0];

				// Check the Prodct Key string
				if (string.Compare(szProductKeyToken, this._productKey, true) == 0)
				{
					// Log in to the device !
					this._loggedInClient = true;

					// Do we have another field?
					if (tokens.Length == 2)
					{
						// Hash the login data string
						StringBuilder sb = new StringBuilder();
						CHServices.CHGenerator chGenerator = new CHServices.CHGenerator();
						// Convert ACSII string to a byte[] ...
						byte[] input = Encoding.ASCII.GetBytes(tokens[1]);
						uint[] hash = new uint[6];
						chGenerator.GenerateCryptohash(input, hash);
						chGenerator.ConvertHashToString(hash, sb, false);
						string loginPassword = sb.ToString();

						// Check against the stored password
						if (loginPassword == ServerProperties.GetCurrentPasswordHash())
						{
							// Log in as admin client
							this._loggedInAdmin = true;
							bRetval = this.SendServerLoginResponse(DDSErrorLib.DDSErrors.DDSERROR.DDSERROR_NO_ERROR);
						}
						else
						{
							// Log in with password failure
							bRetval = this.SendServerLoginResponse(DDSErrorLib.DDSErrors.DDSERROR.DDSERROR_INVALID_PASSWORD_ENCRYPTION_KEY);
						}
					}
					else
					{
						// Log in as a normal client
						bRetval = this.SendServerLoginResponse(DDSErrorLib.DDSErrors.DDSERROR.DDSERROR_NO_ERROR);
					}
				}
				else
				{
					// Invalid Product Key string
					bRetval = this.SendServerLoginResponse(DDSErrorLib.DDSErrors.DDSERROR.DDSERROR_INVALID_SERVER_PRODUCT_KEY);
				}
			}
			else
			{
				// Invalid Login
				bRetval = this.SendServerLoginResponse(DDSErrorLib.DDSErrors.DDSERROR.DDSERROR_BAD_DATA_TO_PARSE_ERROR);
			}
			return bRetval;
		}

		/**********************************************************/
		/********* Password Encryption Key Generator **************/
		/**********************************************************/
		protected void GenerateNewPasswordCryptoHash(long lSeed)
		{
			// Generate the hash
			StringBuilder sb = new StringBuilder();
			// Derives a new password key and IV from a challenge number. The decimal text of
			// lSeed, such as "-11", is hashed like a password. Characters 0 to 15 of the hash
			// string become the key bytes and characters 16 to 31 the IV bytes, each cast to a
			// byte. The hash string must be at least 32 characters long.
			CHServices.CHGenerator chGenerator = new CHServices.CHGenerator();
			// Convert ACSII string to a byte[] ...
			byte[] input = Encoding.ASCII.GetBytes(lSeed.ToString());
			uint[] hash = new uint[6];
			chGenerator.GenerateCryptohash(input, hash);
			chGenerator.ConvertHashToString(hash, sb, false);
			string challengeHash = sb.ToString();

			// Pack the type of Rijn key and IV
			for (int i = 0;i != 16;i++)
			{
				this.m_PasswordKey[i] = (byte) challengeHash[i];
			}
			for (int i = 0;i != 16;i++)
			{
				this.m_PasswordIV[i] = (byte) challengeHash[i + 16];
			}
		}

		/**********************************************************/
		/********** Server Login Response Sender ******************/
		/**********************************************************/
		protected bool SendServerLoginResponse(DDSErrorLib.DDSErrors.DDSERROR error)
		{
			// Header-only login reply carrying the status. After a password failure, lDataSize is
			// replaced by a negative challenge value, and the password key and IV are regenerated
			// from that same value before the header is serialized.
			bool bRetval = false;
			try
			{
				// Setup the initial header...
				this.currentMsgHeader.szSignature = CommsEngine.szDDSMsgSignature;
				this.currentMsgHeader.msgType = DBackupMsgType.DBackupMsgType_DDSServer_ServerLoginResponse;
				this.currentMsgHeader.dataType = DBackupMsgDataType.DBackupMsgDataType_Literal;
				this.currentMsgHeader.lDataSize = (int) error;

				// Check for a failed password login... offer a chance
				if (error == DDSErrorLib.DDSErrors.DDSERROR.DDSERROR_INVALID_PASSWORD_ENCRYPTION_KEY)
				{
					// Offer a new challenge string for another chance (we could be paranoid and limit the number of times
					// a client gets this sort of status returned.
					if (this.m_randomNumbers == null)
					{
						this.m_randomNumbers = RandomNumberGenerator.Create();
					}
					byte[] randomBytes = new byte[4];
					this.m_randomNumbers.GetBytes(randomBytes);
					// Clears the sign bit, takes the rest modulo 2147483646, adds 1 and negates,
					// giving a value from -2147483646 to -1. Random bytes reading as 10 give -11.
					this.currentMsgHeader.lDataSize = (BitConverter.ToInt32(randomBytes, 0) & 0x7FFFFFFF) % 2147483646;
					this.currentMsgHeader.lDataSize += 1;
					this.currentMsgHeader.lDataSize *= -1;

					// Generate a new Rijn key and IV from the hash...
					this.GenerateNewPasswordCryptoHash(this.currentMsgHeader.lDataSize);
				}

				// Serialize out....
				long lSendSize = MsgHeaderToByteBuffer(this._rawBuffer, currentMsgHeader);

				// Initialize the count and size limits
				this.m_lTotalBytesInBufferTxed = 0;
				this.m_lTotalBytesInBufferToTx = (int) lSendSize;

				// Send it -- Function handles all call backs now....
				this.DoBeginWrite(this._rawBuffer, 0, (int) lSendSize, new AsyncCallback(SendCallback), this);
				
				// Done!
				bRetval = true;
			}
			catch(Exception ex)
			{
				Trace.WriteLine("WARNING: Exception in SendDDSServerLoginResponse: " + ex.ToString());
			}
			return bRetval;
		}

		/********************************************************************/
		private bool HandleGetObjectInfoRequest()
		{
			// Test the licence and bail if not OK
			if (!this.m_bLicenseOK)
			{
				// Queries object data through a DDSObjectData built for this computer name and
				// replies with a two-phase GetObjectInfoResponse. Any logged-in client may ask,
				// and the listing goes through EncryptString for admin logins. A query error is
				// sent as the header status with no data.
				return this.SendDDSFolderData(DDSErrorLib.DDSErrors.DDSERROR.DDSERROR_NOT_LICENSED, "");
			}

			bool bRetval = false;

			// Do some basic checks
			if ((this.m_szTextData == null) ||(this.m_szTextData.Length < 4))
			{
				return false;
			}
			this.m_szTextData = CleanRxedString(this.m_szTextData);

			// Server the query thru the data interface
			StringBuilder szResponse = new StringBuilder(64000);

			// Query...
			DDSServerDataInterface.DDSObjectData DDSObjData = new DDSServerDataInterface.DDSObjectData(this.m_szComputerName);
			DDSErrorLib.DDSErrors.DDSERROR lRetValue = DDSObjData.GetObjectData(this.m_szTextData, ref szResponse);
			if (lRetValue == DDSErrorLib.DDSErrors.DDSERROR.DDSERROR_NO_ERROR)
			{
				// Ecrypt password data only ...
				if (this._loggedInAdmin)
				{
					bRetval = this.SendGetObjectInfoResponse(DDSErrorLib.DDSErrors.DDSERROR.DDSERROR_NO_ERROR, EncryptString(szResponse.ToString(), (byte[]) this.m_PasswordKey.Clone(), (byte[]) this.m_PasswordIV.Clone()));
				}
				else
				{
					// Send the listing back
					bRetval = this.SendGetObjectInfoResponse(DDSErrorLib.DDSErrors.DDSERROR.DDSERROR_NO_ERROR, szResponse.ToString());
				}
			}
			else
			{
				// Send the listing back
				bRetval = this.SendGetObjectInfoResponse(lRetValue, "");
			}
			return bRetval;
		}

		/********************************************************************/
		protected bool SendGetObjectInfoResponse(DDSErrorLib.DDSErrors.DDSERROR error, string szFolderData)
		{
			// Same two-phase shape as SendDDSFolderData under the GetObjectInfoResponse type,
			// whose data phase HandleSendCallback drives.
			bool bRetval = false;
			try
			{
				// encode the incoming strings to a byte buffer
				this.m_byteInMemoryTxData = Encoding.Unicode.GetBytes(szFolderData);

				// Seek the RX buffer back to zero
				this._rxBufferStream.Seek(0, SeekOrigin.Begin);

				// Setup the initial header...
				this.currentMsgHeader.szSignature = CommsEngine.szDDSMsgSignature;
				this.currentMsgHeader.msgType = DBackupMsgType.DBackupMsgType_DDSClient_GetObjectInfoResponse;
				this.currentMsgHeader.dataType = DBackupMsgDataType.DBackupMsgDataType_Literal;

				// Check for error or success
				if (error == DDSErrorLib.DDSErrors.DDSERROR.DDSERROR_NO_ERROR)
				{
					this.currentMsgHeader.lDataSize = this.m_byteInMemoryTxData.Length;
				}
				else
				{
					this.currentMsgHeader.lDataSize = (int) error;
				}

				// Get the byteCount
				long lSendSize = MsgHeaderToByteBuffer(this._rawBuffer, currentMsgHeader);

				// Initialize the count and size limits
				this.m_lTotalBytesInBufferTxed = 0;
				this.m_lTotalBytesInBufferToTx = (int) lSendSize;

				// Send it -- Function handles all call backs now....
				this.DoBeginWrite(this._rawBuffer, 0, (int) lSendSize, new AsyncCallback(SendCallback), this);
				
				// Done!
				bRetval = true;
			}
			catch(Exception ex)
			{
				Trace.WriteLine("WARNING: Exception in SendStoreBackupOK: " + ex.ToString());
			}
			return bRetval;
		}

		/********************************************************************/
		private bool HandleGetChildObjectInfoRequest()
		{
			// Test the licence and bail if not OK
			if (!this.m_bLicenseOK)
			{
				// Admin-only child object query. A non-admin gets DDSERROR_ACCESS_DENIED in a
				// GetChildObjectInfoResponse with no data, while the licence error uses a
				// FolderInfoResponse.
				return this.SendDDSFolderData(DDSErrorLib.DDSErrors.DDSERROR.DDSERROR_NOT_LICENSED, "");
			}

			bool bRetval = false;

			// Do some basic checks
			if ((this.m_szTextData == null) ||(this.m_szTextData.Length < 4))
			{
				return false;
			}
			this.m_szTextData = CleanRxedString(this.m_szTextData);

			// Check for permissions errors
			if (!this._loggedInAdmin)
			{
				return this.SendGetChildObjectInfoResponse(DDSErrorLib.DDSErrors.DDSERROR.DDSERROR_ACCESS_DENIED, "");
			}

			// Server the query thru the data interface
			StringBuilder szResponse = new StringBuilder(64000);

			// Query...
			DDSServerDataInterface.DDSObjectData DDSObjData = new DDSServerDataInterface.DDSObjectData(this.m_szComputerName);
			DDSErrorLib.DDSErrors.DDSERROR lRetValue = DDSObjData.GetChildObjectData(this.m_szTextData, ref szResponse);
			if (lRetValue == DDSErrorLib.DDSErrors.DDSERROR.DDSERROR_NO_ERROR)
			{
				// Ecrypt password data only ...
				if (this._loggedInAdmin)
				{
					bRetval = this.SendGetChildObjectInfoResponse(DDSErrorLib.DDSErrors.DDSERROR.DDSERROR_NO_ERROR, EncryptString(szResponse.ToString(), (byte[]) this.m_PasswordKey.Clone(), (byte[]) this.m_PasswordIV.Clone()));
				}
				else
				{
					// Send the listing back
					bRetval = this.SendGetChildObjectInfoResponse(DDSErrorLib.DDSErrors.DDSERROR.DDSERROR_NO_ERROR, szResponse.ToString());
				}
			}
			else
			{
				// Send the listing back
				bRetval = this.SendGetChildObjectInfoResponse(lRetValue, "");
			}
			return bRetval;
		}

		/********************************************************************/
		protected bool SendGetChildObjectInfoResponse(DDSErrorLib.DDSErrors.DDSERROR error, string szFolderData)
		{
			// Same two-phase shape as SendDDSFolderData under the GetChildObjectInfoResponse type.
			bool bRetval = false;
			try
			{
				// encode the incoming strings to a byte buffer
				this.m_byteInMemoryTxData = Encoding.Unicode.GetBytes(szFolderData);

				// Seek the RX buffer back to zero
				this._rxBufferStream.Seek(0, SeekOrigin.Begin);

				// Setup the initial header...
				this.currentMsgHeader.szSignature = CommsEngine.szDDSMsgSignature;
				this.currentMsgHeader.msgType = DBackupMsgType.DBackupMsgType_DDSClient_GetChildObjectInfoResponse;
				this.currentMsgHeader.dataType = DBackupMsgDataType.DBackupMsgDataType_Literal;

				// Check for error or success
				if (error == DDSErrorLib.DDSErrors.DDSERROR.DDSERROR_NO_ERROR)
				{
					this.currentMsgHeader.lDataSize = this.m_byteInMemoryTxData.Length;
				}
				else
				{
					this.currentMsgHeader.lDataSize = (int) error;
				}

				// Get the byteCount
				long lSendSize = MsgHeaderToByteBuffer(this._rawBuffer, currentMsgHeader);

				// Initialize the count and size limits
				this.m_lTotalBytesInBufferTxed = 0;
				this.m_lTotalBytesInBufferToTx = (int) lSendSize;

				// Send it -- Function handles all call backs now....
				this.DoBeginWrite(this._rawBuffer, 0, (int) lSendSize, new AsyncCallback(SendCallback), this);
				
				// Done!
				bRetval = true;
			}
			catch(Exception ex)
			{
				Trace.WriteLine("WARNING: Exception in SendStoreBackupOK: " + ex.ToString());
			}
			return bRetval;
		}
		/********************************************************************/
		private bool HandleGetEventInfoRequest()
		{
			// Test the licence and bail if not OK
			if (!this.m_bLicenseOK)
			{
				// Admin-only event record query. The records always go through EncryptString
				// before sending.
				return this.SendDDSFolderData(DDSErrorLib.DDSErrors.DDSERROR.DDSERROR_NOT_LICENSED, "");
			}

			bool bRetval = false;

			// Do some basic checks
			if ((this.m_szTextData == null) ||(this.m_szTextData.Length < 4))
			{
				return false;
			}
			this.m_szTextData = CleanRxedString(this.m_szTextData);

			// Check for permissions errors
			if (!this._loggedInAdmin)
			{
				return this.SendGetEventInfoResponse(DDSErrorLib.DDSErrors.DDSERROR.DDSERROR_ACCESS_DENIED, "");
			}

			// Server the query thru the data interface
			StringBuilder szResponse = new StringBuilder(64000);

			// Query...
			DDSServerDataInterface.DDSObjectData DDSObjData = new DDSServerDataInterface.DDSObjectData(this.m_szComputerName);
			DDSErrorLib.DDSErrors.DDSERROR lRetValue = DDSObjData.GetEventRecords(this.m_szTextData, ref szResponse);
			if (lRetValue == DDSErrorLib.DDSErrors.DDSERROR.DDSERROR_NO_ERROR)
			{
				bRetval = this.SendGetEventInfoResponse(DDSErrorLib.DDSErrors.DDSERROR.DDSERROR_NO_ERROR, EncryptString(szResponse.ToString(),(byte[]) m_PasswordKey.Clone(), (byte[]) m_PasswordIV.Clone()));
			}
			else
			{
				// Send the listing back
				bRetval = this.SendGetEventInfoResponse(lRetValue, "");
			}
			return bRetval;
		}

		/********************************************************************/
		protected bool SendGetEventInfoResponse(DDSErrorLib.DDSErrors.DDSERROR error, string szFolderData)
		{
			// Same two-phase shape as SendDDSFolderData under the GetEventInfoResponse type.
			bool bRetval = false;
			try
			{
				// encode the incoming strings to a byte buffer
				this.m_byteInMemoryTxData = Encoding.Unicode.GetBytes(szFolderData);

				// Seek the RX buffer back to zero
				this._rxBufferStream.Seek(0, SeekOrigin.Begin);

				// Setup the initial header...
				this.currentMsgHeader.szSignature = CommsEngine.szDDSMsgSignature;
				this.currentMsgHeader.msgType = DBackupMsgType.DBackupMsgType_DDSServer_GetEventInfoResponse;
				this.currentMsgHeader.dataType = DBackupMsgDataType.DBackupMsgDataType_Literal;

				// Check for error or success
				if (error == DDSErrorLib.DDSErrors.DDSERROR.DDSERROR_NO_ERROR)
				{
					this.currentMsgHeader.lDataSize = this.m_byteInMemoryTxData.Length;
				}
				else
				{
					this.currentMsgHeader.lDataSize = (int) error;
				}

				// Get the byteCount
				long lSendSize = MsgHeaderToByteBuffer(this._rawBuffer, currentMsgHeader);

				// Initialize the count and size limits
				this.m_lTotalBytesInBufferTxed = 0;
				this.m_lTotalBytesInBufferToTx = (int) lSendSize;

				// Send it -- Function handles all call backs now....
				this.DoBeginWrite(this._rawBuffer, 0, (int) lSendSize, new AsyncCallback(SendCallback), this);
				
				// Done!
				bRetval = true;
			}
			catch(Exception ex)
			{
				Trace.WriteLine("WARNING: Exception in SendStoreBackupOK: " + ex.ToString());
			}
			return bRetval;
		}

		private bool HandleCreateObjectNodeRequest()
		{
			// Test the licence and bail if not OK
			if (!this.m_bLicenseOK)
			{
				// Adds an object record built from the text for any logged-in client.
				// AddObjectRecord's integer result is sent back unchanged.
				return this.SendDDSFolderData(DDSErrorLib.DDSErrors.DDSERROR.DDSERROR_NOT_LICENSED, "");
			}

			bool bRetval = false;

			// Do some basic checks
			if ((this.m_szTextData == null) ||(this.m_szTextData.Length < 4))
			{
				return false;
			}
			this.m_szTextData = CleanRxedString(this.m_szTextData);

			// Server the query thru the data interface
			StringBuilder szResponse = new StringBuilder(64000);

			// Query...
			DDSServerDataInterface.DDSObjectData DDSObjData = new DDSServerDataInterface.DDSObjectData(this.m_szComputerName);
			int lRetVal = DDSObjData.AddObjectRecord(this.m_szTextData);

			// Send the listing back
			bRetval = this.SendCreateObjectNodeResponse(lRetVal);

			return bRetval;
		}

		protected bool SendCreateObjectNodeResponse(int iReturn)
		{
			// Header-only reply. The raw integer goes into lDataSize without being mapped to an
			// error value.
			bool bRetval = false;
			try
			{
				// Setup the initial header...
				this.currentMsgHeader.szSignature = CommsEngine.szDDSMsgSignature;
				this.currentMsgHeader.msgType = DBackupMsgType.DBackupMsgType_DDSServer_CreateObjectNodeResponse;
				this.currentMsgHeader.dataType = DBackupMsgDataType.DBackupMsgDataType_Literal;
				this.currentMsgHeader.lDataSize = iReturn;

				// Get the byteCount
				long lSendSize = MsgHeaderToByteBuffer(this._rawBuffer, currentMsgHeader);

				// Initialize the count and size limits
				this.m_lTotalBytesInBufferTxed = 0;
				this.m_lTotalBytesInBufferToTx = (int) lSendSize;

				// Send it -- Function handles all call backs now....
				this.DoBeginWrite(this._rawBuffer, 0, (int) lSendSize, new AsyncCallback(SendCallback), this);
				
				// Done!
				bRetval = true;
			}
			catch(Exception ex)
			{
				Trace.WriteLine("WARNING: Exception in SendCreateObjectNodeResponse: " + ex.ToString());
			}
			return bRetval;
		}

		private bool HandleSetObjectInfoRequest()
		{
			// Test the licence and bail if not OK
			if (!this.m_bLicenseOK)
			{
				// Updates record fields from the text for any logged-in client and replies with
				// the resulting status.
				return this.SendDDSFolderData(DDSErrorLib.DDSErrors.DDSERROR.DDSERROR_NOT_LICENSED, "");
			}

			bool bRetval = false;

			// Do some basic checks
			if ((this.m_szTextData == null) ||(this.m_szTextData.Length < 4))
			{
				return false;
			}
			this.m_szTextData = CleanRxedString(this.m_szTextData);

			// Server the query thru the data interface
			DDSServerDataInterface.DDSObjectData DDSObjData = new DDSServerDataInterface.DDSObjectData(this.m_szComputerName);
			DDSErrorLib.DDSErrors.DDSERROR lRetValue = DDSObjData.UpdateRecordFields(this.m_szTextData);

			// Send the listing back
			bRetval = this.SendSetObjectInfoResponse(lRetValue);

			return bRetval;
		}

		protected bool SendSetObjectInfoResponse(DDSErrorLib.DDSErrors.DDSERROR errReturn)
		{
			// Header-only reply with the status in lDataSize.
			bool bRetval = false;
			try
			{
				// Setup the initial header...
				this.currentMsgHeader.szSignature = CommsEngine.szDDSMsgSignature;
				this.currentMsgHeader.msgType = DBackupMsgType.DBackupMsgType_DDSServer_SetObjectInfoResponse;
				this.currentMsgHeader.dataType = DBackupMsgDataType.DBackupMsgDataType_Literal;
				this.currentMsgHeader.lDataSize = (int) errReturn;

				// Get the byteCount
				long lSendSize = MsgHeaderToByteBuffer(this._rawBuffer, currentMsgHeader);

				// Initialize the count and size limits
				this.m_lTotalBytesInBufferTxed = 0;
				this.m_lTotalBytesInBufferToTx = (int) lSendSize;

				// Send it -- Function handles all call backs now....
				this.DoBeginWrite(this._rawBuffer, 0, (int) lSendSize, new AsyncCallback(SendCallback), this);
				
				// Done!
				bRetval = true;
			}
			catch(Exception ex)
			{
				Trace.WriteLine("WARNING: Exception in SendSetObjectInfoResponse: " + ex.ToString());
			}
			return bRetval;
		}

		private bool HandleSetObjectInfoAdminRequest()
		{
			// Test the licence and bail if not OK
			if (!this.m_bLicenseOK)
			{
				// Admin form of the field update. The licence and admin checks come before the
				// length check, so both refusals are sent even for empty text.
				return this.SendDDSFolderData(DDSErrorLib.DDSErrors.DDSERROR.DDSERROR_NOT_LICENSED, "");
			}
			// Must be admin in order to do this
			if (!this._loggedInAdmin)
			{
				return this.SendDDSFolderData(DDSErrorLib.DDSErrors.DDSERROR.DDSERROR_ACCESS_DENIED, "");
			}

			bool bRetval = false;

			// Do some basic checks
			if ((this.m_szTextData == null) ||(this.m_szTextData.Length < 4))
			{
				return false;
			}
			this.m_szTextData = CleanRxedString(this.m_szTextData);

			// Server the query thru the data interface
			DDSServerDataInterface.DDSObjectData DDSObjData = new DDSServerDataInterface.DDSObjectData(this.m_szComputerName);
			DDSErrorLib.DDSErrors.DDSERROR lRetValue = DDSObjData.UpdateRecordFields_Admin(this.m_szTextData);

			// Send the listing back
			bRetval = this.SendSetObjectInfoAdminResponse(lRetValue);

			return bRetval;
		}

		protected bool SendSetObjectInfoAdminResponse(DDSErrorLib.DDSErrors.DDSERROR errReturn)
		{
			// Header-only reply with the status in lDataSize.
			bool bRetval = false;
			try
			{
				// Setup the initial header...
				this.currentMsgHeader.szSignature = CommsEngine.szDDSMsgSignature;
				this.currentMsgHeader.msgType = DBackupMsgType.DBackupMsgType_DDSServer_SetObjectInfoAdminResponse;
				this.currentMsgHeader.dataType = DBackupMsgDataType.DBackupMsgDataType_Literal;
				this.currentMsgHeader.lDataSize = (int) errReturn;

				// Get the byteCount
				long lSendSize = MsgHeaderToByteBuffer(this._rawBuffer, currentMsgHeader);

				// Initialize the count and size limits
				this.m_lTotalBytesInBufferTxed = 0;
				this.m_lTotalBytesInBufferToTx = (int) lSendSize;

				// Send it -- Function handles all call backs now....
				this.DoBeginWrite(this._rawBuffer, 0, (int) lSendSize, new AsyncCallback(SendCallback), this);
				
				// Done!
				bRetval = true;
			}
			catch(Exception ex)
			{
				Trace.WriteLine("WARNING: Exception in SendSetObjectInfoAdminResponse: " + ex.ToString());
			}
			return bRetval;
		}

		/********************************************************************/
		private DDSErrorLib.DDSErrors.DDSERROR GetServerPolicy(ref string szPolicy)
		{
			// Reads the whole policy file from the folder named by the windir environment
			// variable. Any failure returns DDSERROR_INI_ERROR and leaves szPolicy unchanged, and
			// the reader is closed in finally.
			DDSErrorLib.DDSErrors.DDSERROR ddsError = DDSErrorLib.DDSErrors.DDSERROR.DDSERROR_NO_ERROR;

			string cs_SysFSPath = System.Environment.GetEnvironmentVariable("windir");
			StreamReader streamReader = null;
			try
			{
				streamReader = new StreamReader(cs_SysFSPath + @"\" + DDSProfileManagement.ServerPolicyManager.ServerPolicyFileName);
				szPolicy = streamReader.ReadToEnd();
			}
			catch (Exception ex)
			{
				Trace.WriteLine(ex.ToString());
				ddsError = DDSErrorLib.DDSErrors.DDSERROR.DDSERROR_INI_ERROR;
			}
			finally
			{
				if (streamReader != null)
				{
					streamReader.Close();
				}
			}
			return ddsError;
		}

		/********************************************************************/
		private DDSErrorLib.DDSErrors.DDSERROR SetServerPolicy(string szPolicy)
		{
			// Overwrites the policy file in the windir folder with szPolicy as UTF-8. Write
			// failures return DDSERROR_BD_UNKNOWN_ERROR and raise no event.
			DDSErrorLib.DDSErrors.DDSERROR ddsError = DDSErrorLib.DDSErrors.DDSERROR.DDSERROR_NO_ERROR;

			string cs_SysFSPath = System.Environment.GetEnvironmentVariable("windir");
			StreamWriter streamWriter = null;
			try
			{
				streamWriter = new StreamWriter(cs_SysFSPath + @"\" + DDSProfileManagement.ServerPolicyManager.ServerPolicyFileName, false, System.Text.Encoding.UTF8);
				streamWriter.Write(szPolicy);
			}
			catch (Exception ex)
			{
				Trace.WriteLine(ex.ToString());
				ddsError = DDSErrorLib.DDSErrors.DDSERROR.DDSERROR_BD_UNKNOWN_ERROR;
			}
			finally
			{
				if (streamWriter != null)
				{
					// Closing flushes the text to disk before the change event fires.
					streamWriter.Close();
				}
			}
			// If we succesfully set the file,
			// dispatch a server policy config changed event.
			if (ddsError == DDSErrorLib.DDSErrors.DDSERROR.DDSERROR_NO_ERROR)
			{
				this.m_eventServerPolicyChangedEvent(this, new EventArgs());
			}

			return ddsError;
		}
		/********************************************************************/
		private bool HandleGetServerPolicyRequest()
		{
			// Test the licence and bail if not OK
			if (!this.m_bLicenseOK)
			{
				// Admin-only. The policy text goes through EncryptString and a two-phase
				// GetServerPolicyResponse. The length check here accepts two characters, fewer
				// than most handlers.
				return this.SendDDSFolderData(DDSErrorLib.DDSErrors.DDSERROR.DDSERROR_NOT_LICENSED, "");
			}

			bool bRetval = false;

			// Do some basic checks
			if ((this.m_szTextData == null) ||(this.m_szTextData.Length < 2))
			{
				return false;
			}
			this.m_szTextData = CleanRxedString(this.m_szTextData);

			// Must be admin in order to do this
			if (!this._loggedInAdmin)
			{
				return this.SendGetServerPolicyResponse(DDSErrorLib.DDSErrors.DDSERROR.DDSERROR_ACCESS_DENIED, "");
			}

			// Get the policy
			string szPolicy = "";
			DDSErrorLib.DDSErrors.DDSERROR ddsError = GetServerPolicy(ref szPolicy);

			// Check for error or success
			if (ddsError == DDSErrorLib.DDSErrors.DDSERROR.DDSERROR_NO_ERROR)
			{
				bRetval = this.SendGetServerPolicyResponse(DDSErrorLib.DDSErrors.DDSERROR.DDSERROR_NO_ERROR, EncryptString(szPolicy, (byte[]) this.m_PasswordKey.Clone(), (byte[]) this.m_PasswordIV.Clone()));
			}
			else
			{
				bRetval = this.SendGetServerPolicyResponse(ddsError, "");
			}
			return bRetval;
		}

		/********************************************************************/
		protected bool SendGetServerPolicyResponse(DDSErrorLib.DDSErrors.DDSERROR error, string szFolderData)
		{
			// Same two-phase shape as SendDDSFolderData under the GetServerPolicyResponse type.
			bool bRetval = false;
			try
			{
				// encode the incoming strings to a byte buffer
				this.m_byteInMemoryTxData = Encoding.Unicode.GetBytes(szFolderData);

				// Seek the RX buffer back to zero
				this._rxBufferStream.Seek(0, SeekOrigin.Begin);

				// Setup the initial header...
				this.currentMsgHeader.szSignature = CommsEngine.szDDSMsgSignature;
				this.currentMsgHeader.msgType = DBackupMsgType.DBackupMsgType_DDSServer_GetServerPolicyResponse;
				this.currentMsgHeader.dataType = DBackupMsgDataType.DBackupMsgDataType_Literal;

				// Check for error or success
				if (error == DDSErrorLib.DDSErrors.DDSERROR.DDSERROR_NO_ERROR)
				{
					this.currentMsgHeader.lDataSize = this.m_byteInMemoryTxData.Length;
				}
				else
				{
					this.currentMsgHeader.lDataSize = (int) error;
				}

				// Get the byteCount
				long lSendSize = MsgHeaderToByteBuffer(this._rawBuffer, currentMsgHeader);

				// Initialize the count and size limits
				this.m_lTotalBytesInBufferTxed = 0;
				this.m_lTotalBytesInBufferToTx = (int) lSendSize;

				// Send it -- Function handles all call backs now....
				this.DoBeginWrite(this._rawBuffer, 0, (int) lSendSize, new AsyncCallback(SendCallback), this);
				
				// Done!
				bRetval = true;
			}
			catch(Exception ex)
			{
				Trace.WriteLine("WARNING: Exception in SendGetServerPolicyResponse: " + ex.ToString());
			}
			return bRetval;
		}
		/********************************************************************/
		private bool HandleSetServerPolicyRequest()
		{
			// Test the licence and bail if not OK
			if (!this.m_bLicenseOK)
			{
				// Admin-only. The whole request text, minus the terminator, becomes the new policy
				// file.
				return this.SendDDSFolderData(DDSErrorLib.DDSErrors.DDSERROR.DDSERROR_NOT_LICENSED, "");
			}

			bool bRetval = false;

			// Do some basic checks
			if ((this.m_szTextData == null) ||(this.m_szTextData.Length < 4))
			{
				return false;
			}
			this.m_szTextData = CleanRxedString(this.m_szTextData);

			// Must be admin in order to do this
			if (!this._loggedInAdmin)
			{
				return this.SendSetServerPolicyResponse(DDSErrorLib.DDSErrors.DDSERROR.DDSERROR_ACCESS_DENIED);
			}

			// Server the query thru the data interface
			DDSErrorLib.DDSErrors.DDSERROR ddsError = SetServerPolicy(this.m_szTextData);

			// Send the listing back
			bRetval = this.SendSetServerPolicyResponse(ddsError);
			return bRetval;
		}

		protected bool SendSetServerPolicyResponse(DDSErrorLib.DDSErrors.DDSERROR errReturn)
		{
			// Header-only reply with the status in lDataSize.
			bool bRetval = false;
			try
			{
				// Setup the initial header...
				this.currentMsgHeader.szSignature = CommsEngine.szDDSMsgSignature;
				this.currentMsgHeader.msgType = DBackupMsgType.DBackupMsgType_DDSServer_SetServerPolicyResponse;
				this.currentMsgHeader.dataType = DBackupMsgDataType.DBackupMsgDataType_Literal;
				this.currentMsgHeader.lDataSize = (int) errReturn;

				// Get the byteCount
				long lSendSize = MsgHeaderToByteBuffer(this._rawBuffer, currentMsgHeader);

				// Initialize the count and size limits
				this.m_lTotalBytesInBufferTxed = 0;
				this.m_lTotalBytesInBufferToTx = (int) lSendSize;

				// Send it -- Function handles all call backs now....
				this.DoBeginWrite(this._rawBuffer, 0, (int) lSendSize, new AsyncCallback(SendCallback), this);
				
				// Done!
				bRetval = true;
			}
			catch(Exception ex)
			{
				Trace.WriteLine("WARNING: Exception in SendSetServerPolicyResponse: " + ex.ToString());
			}
			return bRetval;
		}
		/********************************************************************/
		private bool HandleClientResyncAdminRequest()
		{
			// Test the licence and bail if not OK
			if (!this.m_bLicenseOK)
			{
				// Admin-only. Raises m_eventClientResyncEvent synchronously and, once the handlers
				// return, replies DDSERROR_NO_ERROR.
				return this.SendDDSFolderData(DDSErrorLib.DDSErrors.DDSERROR.DDSERROR_NOT_LICENSED, "");
			}

			// Must be admin in order to do this
			if (!this._loggedInAdmin)
			{
				return this.SendDDSFolderData(DDSErrorLib.DDSErrors.DDSERROR.DDSERROR_ACCESS_DENIED, "");
			}

			bool bRetval = false;

			// Do some basic checks
			if ((this.m_szTextData == null) ||(this.m_szTextData.Length < 2))
			{
				return false;
			}
			this.m_szTextData = CleanRxedString(this.m_szTextData);

			// Server the query thru the data interface
			this.m_eventClientResyncEvent(this, new EventArgs());

			// Send the listing back
			bRetval = this.SendClientResyncAdminResponse(DDSErrorLib.DDSErrors.DDSERROR.DDSERROR_NO_ERROR);
			return bRetval;
		}

		protected bool SendClientResyncAdminResponse(DDSErrorLib.DDSErrors.DDSERROR errReturn)
		{
			// Header-only reply with the status in lDataSize.
			bool bRetval = false;
			try
			{
				// Setup the initial header...
				this.currentMsgHeader.szSignature = CommsEngine.szDDSMsgSignature;
				this.currentMsgHeader.msgType = DBackupMsgType.DBackupMsgType_DDSServer_ClientResyncAdminResponse;
				this.currentMsgHeader.dataType = DBackupMsgDataType.DBackupMsgDataType_Literal;
				this.currentMsgHeader.lDataSize = (int) errReturn;

				// Get the byteCount
				long lSendSize = MsgHeaderToByteBuffer(this._rawBuffer, currentMsgHeader);

				// Initialize the count and size limits
				this.m_lTotalBytesInBufferTxed = 0;
				this.m_lTotalBytesInBufferToTx = (int) lSendSize;

				// Send it -- Function handles all call backs now....
				this.DoBeginWrite(this._rawBuffer, 0, (int) lSendSize, new AsyncCallback(SendCallback), this);
				
				// Done!
				bRetval = true;
			}
			catch(Exception ex)
			{
				Trace.WriteLine("WARNING: Exception in SendClientResyncAdminResponse: " + ex.ToString());
			}
			return bRetval;
		}

		/********************************************************************/
		private bool HandleLogToNetRequest()
		{
			// Test the licence and bail if not OK
			if (!this.m_bLicenseOK)
			{
				// Adds an event record from the text for any logged-in client. The integer result
				// of AddEventRecord is cast to DDSERROR and sent back.
				return this.SendDDSFolderData(DDSErrorLib.DDSErrors.DDSERROR.DDSERROR_NOT_LICENSED, "");
			}

			bool bRetval = false;

			// Do some basic checks
			if ((this.m_szTextData == null) ||(this.m_szTextData.Length < 4))
			{
				return false;
			}
			this.m_szTextData = CleanRxedString(this.m_szTextData);

			// Server the query thru the data interface
			DDSServerDataInterface.DDSObjectData DDSObjData = new DDSServerDataInterface.DDSObjectData(this.m_szComputerName);
			DDSErrorLib.DDSErrors.DDSERROR errRetVal = (DDSErrorLib.DDSErrors.DDSERROR) DDSObjData.AddEventRecord(this.m_szTextData);

			// Send the listing back
			bRetval = this.SendLogToNetResponse(errRetVal);
			return bRetval;
		}

		protected bool SendLogToNetResponse(DDSErrorLib.DDSErrors.DDSERROR errReturn)
		{
			// Header-only reply with the status in lDataSize.
			bool bRetval = false;
			try
			{
				// Setup the initial header...
				this.currentMsgHeader.szSignature = CommsEngine.szDDSMsgSignature;
				this.currentMsgHeader.msgType = DBackupMsgType.DBackupMsgType_DDSServer_LogToNetResponse;
				this.currentMsgHeader.dataType = DBackupMsgDataType.DBackupMsgDataType_Literal;
				this.currentMsgHeader.lDataSize = (int) errReturn;

				// Get the byteCount
				long lSendSize = MsgHeaderToByteBuffer(this._rawBuffer, currentMsgHeader);

				// Initialize the count and size limits
				this.m_lTotalBytesInBufferTxed = 0;
				this.m_lTotalBytesInBufferToTx = (int) lSendSize;

				// Send it -- Function handles all call backs now....
				this.DoBeginWrite(this._rawBuffer, 0, (int) lSendSize, new AsyncCallback(SendCallback), this);
				
				// Done!
				bRetval = true;
			}
			catch(Exception ex)
			{
				Trace.WriteLine("WARNING: Exception in SendSetObjectInfoResponse: " + ex.ToString());
			}
			return bRetval;
		}

		/********************************************************************/
		private bool HandleCreateBackupSetRequest()
		{
			// Opens a backup set. It needs a licence and a volume status of no error or high
			// capacity. Success replies with the new set ID in lDataSize. Failures reply with a
			// code: 170 DDSERROR_NO_MEMORY, 3 DDSERROR_INVALID_DATABASE, 183
			// DDSERROR_INVALID_BACKUP_SET_NAME. A volume refusal replies through SendDDSFolderData
			// with the volume status. Text under four characters returns false with no reply.
			bool bRetval = false;

			// Check the license first...
			DDSErrorLib.DDSErrors.DDSERROR ddsError = DDSErrorLib.DDSErrors.DDSERROR.DDSERROR_EXCEPTION;
			bool RaiseBackupAlert = false;
			string ClientName = "n/a";
			if (this.m_bLicenseOK)
			{
				// Check the volume status
				DDSErrorLib.DDSErrors.DDSERROR lretErr = CheckVolumeStatus();
				if ((lretErr == DDSErrorLib.DDSErrors.DDSERROR.DDSERROR_NO_ERROR) || (lretErr == DDSErrorLib.DDSErrors.DDSERROR.DDSERROR_STORE_VOLUME_CAPACITY_HIGH))
				{
					// Do some basic checks
					if ((m_szTextData != null) && (m_szTextData.Length >= 4))
					{
						// Chop the $EOF$
						m_szTextData = CleanRxedString(m_szTextData);

						// COOKIE + ":" + MACHINE_NAME + ":" + BACKUP_SET_TIME + ":" + BACKUP_SET_FLAGS;
						char[] tokenSeperator = new char[]{'\n'};
						// The fields are separated by newlines: client name, a second string, an
						// unsigned decimal number and an optional alert flag.
						string[] tokens = m_szTextData.Split(tokenSeperator);

						// Check for legacy (call home) clients.
						if ((tokens.Length == 3) || (tokens.Length == 4))
						{
							// extract the machine name for notification
							ClientName = tokens[0];

							uint setID;
							// uint.Parse throws on a non-numeric third field, and the exception
							// closes the connection without a reply.
							uint retVal = m_BackupDataManager.CreateBackupSet(ClientName, tokens[1], uint.Parse(tokens[2]), out setID);
							if (retVal == 0)
							{
								System.Diagnostics.Trace.WriteLine("Server CreateBackupSet OK: " + tokens[1]);
								bRetval = this.SendCreateBackupSetResponse((int) setID);
								ddsError = DDSErrorLib.DDSErrors.DDSERROR.DDSERROR_NO_ERROR;
							}
							else
							{
								ddsError = DDSErrorLib.DDSErrors.DDSERROR.DDSERROR_BD_UNKNOWN_ERROR;
								if (retVal == 170)
								{
									ddsError = DDSErrorLib.DDSErrors.DDSERROR.DDSERROR_NO_MEMORY;
								}
								else if (retVal == 3)
								{
									ddsError = DDSErrorLib.DDSErrors.DDSERROR.DDSERROR_INVALID_DATABASE;
								}
								else if (retVal == 183)
								{
									ddsError = DDSErrorLib.DDSErrors.DDSERROR.DDSERROR_INVALID_BACKUP_SET_NAME;
								}
								bRetval = this.SendCreateBackupSetResponse((int) ddsError);
							}

							// Check for legacy client..
							if (tokens.Length >= 4)
							{
								// System.Convert.ToBoolean accepts "True" or "False" in any case
								// and throws otherwise, which closes the connection after the
								// reply was posted.
								RaiseBackupAlert = System.Convert.ToBoolean(tokens[3]);
							}
							else
							{
								RaiseBackupAlert = false;
							}

						}
						else
						{
							ddsError = DDSErrorLib.DDSErrors.DDSERROR.DDSERROR_BAD_DATA_TO_PARSE_ERROR;
							bRetval = this.SendCreateBackupSetResponse((int) ddsError);

						}
					}
					else
					{
						bRetval = false;
						ddsError = DDSErrorLib.DDSErrors.DDSERROR.DDSERROR_BAD_DATA_TO_PARSE_ERROR;
					}
				}
					// Sent the storage full or critical...
				else
				{
					bRetval = this.SendDDSFolderData(lretErr, "");
					ddsError = DDSErrorLib.DDSErrors.DDSERROR.DDSERROR_VOLUME_STORAGE_CRITICAL;
				}
			}
			else
			{
				ddsError = DDSErrorLib.DDSErrors.DDSERROR.DDSERROR_NOT_LICENSED;
				bRetval = this.SendDDSFolderData(ddsError, "");
			}


			// Alert if the client expects it -- backup start...
			if (RaiseBackupAlert == true)
			{
				// Generate the alert...
				string alertMessage;
				// Raised only when the client asked for it. The message reports a start only for
				// DDSERROR_NO_ERROR.
				if (ddsError == DDSErrorLib.DDSErrors.DDSERROR.DDSERROR_NO_ERROR)	
				{
					alertMessage = String.Format("Backup started at {0} {1} for client {2}.", DateTime.Now.ToShortDateString(), DateTime.Now.ToShortTimeString(), BackupDataManager.MachineNameFromClientName(ClientName));
				}
				else
				{
					alertMessage = String.Format("Warning: Backup failed to start at {0} {1} for client {2}.", DateTime.Now.ToShortDateString(), DateTime.Now.ToShortTimeString(), BackupDataManager.MachineNameFromClientName(ClientName));
				}
				this._eventAsyncAlert(this, new DDSServerCommsEngineAsyncEvents_AsyncAlertArgs("Scheduled Backup Start Alert", alertMessage, ddsError, false));
			}
			return bRetval;
		}

		/********************************************************************/
		private static DDSErrorLib.DDSErrors.DDSERROR CheckVolumeStatus()
		{
			// Maps the shared "VolumeStatus" statistic, compared ignoring case. "Normal" and
			// "Unknown" give DDSERROR_NO_ERROR and "Full" gives DDSERROR_VOLUME_STORAGE_CRITICAL.
			// A missing or different value gives DDSERROR_BAD_DATA_TO_PARSE_ERROR, which callers
			// also treat as a refusal.
			DDSErrorLib.DDSErrors.DDSERROR ddsError = DDSErrorLib.DDSErrors.DDSERROR.DDSERROR_BAD_DATA_TO_PARSE_ERROR;
			object volumeStatus = m_Stats.GetStat("VolumeStatus");
			if (volumeStatus != null)
			{
				if (string.Compare(volumeStatus.ToString(), "Normal", true) == 0)
				{
					ddsError = DDSErrorLib.DDSErrors.DDSERROR.DDSERROR_NO_ERROR;
				}
				else if (string.Compare(volumeStatus.ToString(), "Full", true) == 0)
				{
					ddsError = DDSErrorLib.DDSErrors.DDSERROR.DDSERROR_VOLUME_STORAGE_CRITICAL;
				}
				else if (string.Compare(volumeStatus.ToString(), "Unknown", true) == 0)
				{
					ddsError = DDSErrorLib.DDSErrors.DDSERROR.DDSERROR_NO_ERROR;
				}
			}
			return ddsError;
		}

		/********************************************************************/
		protected bool SendCreateBackupSetResponse(int iReturn)
		{
			// Header-only reply. The same lDataSize field carries either the new set ID or an
			// error code.
			bool bRetval = false;
			try
			{
				// Setup the initial header...
				this.currentMsgHeader.szSignature = CommsEngine.szDDSMsgSignature;
				this.currentMsgHeader.msgType = DBackupMsgType.DBackupMsgType_DDSServer_CreateBackupSetResponse;
				this.currentMsgHeader.dataType = DBackupMsgDataType.DBackupMsgDataType_Literal;
				this.currentMsgHeader.lDataSize = iReturn;

				// Get the byteCount
				long lSendSize = MsgHeaderToByteBuffer(this._rawBuffer, currentMsgHeader);

				// Initialize the count and size limits
				this.m_lTotalBytesInBufferTxed = 0;
				this.m_lTotalBytesInBufferToTx = (int) lSendSize;

				// Send it -- Function handles all call backs now....
				this.DoBeginWrite(this._rawBuffer, 0, (int) lSendSize, new AsyncCallback(SendCallback), this);
				
				// Done!
				bRetval = true;
			}
			catch(Exception ex)
			{
				Trace.WriteLine("WARNING: Exception in SendCreateBackupSetResponse: " + ex.ToString());
			}
			return bRetval;
		}

		/********************************************************************/
		private bool HandleCloseBackupSetRequest()
		{
			// Test the licence and bail if not OK
			if (!this.m_bLicenseOK)
			{
				// Closes a backup set from three to five newline fields: machine name, decimal set
				// ID, a boolean, an optional hint and an optional alert flag. On success, the
				// stats and a summary text are updated and the reply is DDSERROR_NO_ERROR, or the
				// volume status if the set was cancelled. Codes 170 and 3 map to
				// DDSERROR_NO_MEMORY and DDSERROR_INVALID_DATABASE.
				return this.SendDDSFolderData(DDSErrorLib.DDSErrors.DDSERROR.DDSERROR_NOT_LICENSED, "");
			}

			bool bRetval = false;

			string summaryText = "Unknown";

			// Do some basic checks
			if ((this.m_szTextData == null) ||(this.m_szTextData.Length < 4))
			{
				return false;
			}
			m_szTextData = CleanRxedString(this.m_szTextData);

			// COOKIE + ":" + MACHINE_NAME + ":" + BACKUP_SET_ID + ":" + BACKUP_ERRORS + ":" + BACKUP_SET_FLAGS;
			char[] tokenSeperator = new char[]{'\n'};
			string[] tokens = m_szTextData.Split(tokenSeperator);

			// Check for (Zero) legacy (call home) clients from 8.0 prior, this is not the case).
			if ((tokens.Length == 3) || (tokens.Length == 4) || (tokens.Length == 5))
			{
				// Commit, abort or cancel the backup according to the info...
				DDSErrorLib.DDSErrors.DDSERROR ddsError = DDSErrorLib.DDSErrors.DDSERROR.DDSERROR_EXCEPTION;
				string szMachineName = tokens[0];
				// The third field must read "True" or "False" in any case, or bool.Parse throws.
				// Its value is then replaced by the volume check: the set is cancelled whenever
				// the volume status is neither no error nor high capacity.
				bool bCancel = bool.Parse(tokens[2]);

				// The volume status decides whether the set is cancelled
				DDSErrorLib.DDSErrors.DDSERROR CheckCancel = CheckVolumeStatus();
				bCancel = (CheckCancel != DDSErrorLib.DDSErrors.DDSERROR.DDSERROR_NO_ERROR) &&
					(CheckCancel != DDSErrorLib.DDSErrors.DDSERROR.DDSERROR_STORE_VOLUME_CAPACITY_HIGH);

				string dateFileHint = "";
				if (tokens.Length >= 4)
				{
					// Upper-casing makes the INCOMPLETE and WARNINGS checks ignore case, so
					// "incomplete;warnings" leads to the summary "Incomplete with warnings".
					dateFileHint = tokens[3].ToUpper();
				}

				// Attempt the commit..
				uint retVal = this.m_BackupDataManager.CloseBackupSet(szMachineName, uint.Parse(tokens[1]), bCancel, dateFileHint);
				if (retVal == 0)
				{
					// Update the stats (completed / cancelled)
					if (!bCancel)
					{
						// Update the stats
						DateTime dtComplete = DateTime.Now;
						if (dateFileHint.IndexOf("INCOMPLETE") != -1)
						{
							m_Stats.AddStat("TotalIncompleteSetsCommitedSinceStart", 1);
							m_Stats.SetStat("DateLastIncompleteSetCommited", dtComplete.ToShortDateString() + " " + dtComplete.ToShortTimeString());
							summaryText = "Incomplete";
						}
						else
						{
							m_Stats.AddStat("TotalCompleteSetsCommitedSinceStart", 1);
							m_Stats.SetStat("DateLastCompleteSetCommited", dtComplete.ToShortDateString() + " " + dtComplete.ToShortTimeString());
							summaryText = "Complete";
						}

						if (dateFileHint.IndexOf("WARNINGS") != -1)
						{
							summaryText += " with warnings";
						}
						else
						{
							summaryText += " without warnings";
						}
					}
					else 
					{
						summaryText = "Cancelled";
					}

					System.Diagnostics.Trace.WriteLine("Server CloseBackupSet OK: " + tokens[1]);
					// A cancelled set replies with the volume status that caused the cancel.
					ddsError = bCancel ? CheckCancel : DDSErrorLib.DDSErrors.DDSERROR.DDSERROR_NO_ERROR ;
					bRetval = this.SendCloseBackupSetResponse(ddsError);
				}
				else
				{
					ddsError = DDSErrorLib.DDSErrors.DDSERROR.DDSERROR_BD_UNKNOWN_ERROR;
					if (retVal == 170)
					{
						ddsError = DDSErrorLib.DDSErrors.DDSERROR.DDSERROR_NO_MEMORY;
					}
					else if (retVal == 3)
					{
						ddsError = DDSErrorLib.DDSErrors.DDSERROR.DDSERROR_INVALID_DATABASE;
					}
					bRetval = this.SendCloseBackupSetResponse(ddsError);
				}

				// Check if this was a manually scheduled backup...
				bool RaiseBackupAlert = false;
				if (tokens.Length >= 5)
				{
					// Only a fifth field reading true raises the end alert.
					RaiseBackupAlert = System.Convert.ToBoolean(tokens[4]);
				}

				// Alert if the client expects it -- backup end...
				if (RaiseBackupAlert == true)
				{
					// Generate the alert...
					string alertMessage;
					if (ddsError == DDSErrorLib.DDSErrors.DDSERROR.DDSERROR_NO_ERROR)	
					{
						alertMessage = String.Format("Scheduled backup finished at {0} {1} for client {2}.\r\n\r\nStatus: {3}.", DateTime.Now.ToShortDateString(), DateTime.Now.ToShortTimeString(), BackupDataManager.MachineNameFromClientName(szMachineName), summaryText);
					}
					else
					{
						alertMessage = String.Format("Warning: Scheduled backup failed to compelete at {0} {1} for client {2}.", DateTime.Now.ToShortDateString(), DateTime.Now.ToShortTimeString(), BackupDataManager.MachineNameFromClientName(szMachineName));
					}
					this._eventAsyncAlert(this, new DDSServerCommsEngineAsyncEvents_AsyncAlertArgs("Scheduled Backup End Alert", alertMessage, ddsError, false));
				}
			}
			else
			{
				bRetval = this.SendCloseBackupSetResponse(DDSErrorLib.DDSErrors.DDSERROR.DDSERROR_BAD_DATA_TO_PARSE_ERROR);
			}
			return bRetval;
		}

		/********************************************************************/
		protected bool SendCloseBackupSetResponse(DDSErrorLib.DDSErrors.DDSERROR ddsReturn)
		{
			// Header-only reply with the status in lDataSize.
			bool bRetval = false;
			try
			{
				// Setup the initial header...
				this.currentMsgHeader.szSignature = CommsEngine.szDDSMsgSignature;
				this.currentMsgHeader.msgType = DBackupMsgType.DBackupMsgType_DDSServer_CloseBackupSetResponse;
				this.currentMsgHeader.dataType = DBackupMsgDataType.DBackupMsgDataType_Literal;
				this.currentMsgHeader.lDataSize = (int) ddsReturn;

				// Get the byteCount
				long lSendSize = MsgHeaderToByteBuffer(this._rawBuffer, currentMsgHeader);

				// Initialize the count and size limits
				this.m_lTotalBytesInBufferTxed = 0;
				this.m_lTotalBytesInBufferToTx = (int) lSendSize;

				// Send it -- Function handles all call backs now....
				this.DoBeginWrite(this._rawBuffer, 0, (int) lSendSize, new AsyncCallback(SendCallback), this);
				
				// Done!
				bRetval = true;
			}
			catch(Exception ex)
			{
				Trace.WriteLine("WARNING: Exception in SendCloseBackupSetResponse: " + ex.ToString());
			}
			return bRetval;
		}

		/********************************************************************/
		private bool HandleDeleteBackupSetRequest()
		{
			// Test the licence and bail if not OK
			if (!this.m_bLicenseOK)
			{
				// Admin-only. Needs exactly three newline fields, the third parsed as a boolean,
				// all passed to FlagDeleteBackupSet. Codes 170, 3, 2 and 183 map to
				// DDSERROR_NO_MEMORY, DDSERROR_INVALID_DATABASE, DDSERROR_FILE_NOT_FOUND and
				// DDSERROR_INVALID_BACKUP_SET_NAME.
				return this.SendDDSFolderData(DDSErrorLib.DDSErrors.DDSERROR.DDSERROR_NOT_LICENSED, "");
			}

			// Must be admin in order to do this
			if (!this._loggedInAdmin)
			{
				return this.SendDDSFolderData(DDSErrorLib.DDSErrors.DDSERROR.DDSERROR_ACCESS_DENIED, "");
			}

			bool bRetval = false;

			// Do some basic checks
			if ((this.m_szTextData == null) ||(this.m_szTextData.Length < 2))
			{
				return false;
			}
			m_szTextData = CleanRxedString(this.m_szTextData);

			// MACHINE_NAME + ":" + BACKUP_SET_ID + ":" + DELETE_FILES;
			char[] tokenSeperator = new char[]{'\n'};
			string[] tokens = m_szTextData.Split(tokenSeperator);
			if (tokens.Length == 3)
			{
				// Delete the client header file, the complete client set -
				// also set for exepedited cleanup of the .lbx, and any link in the
				// .lba version dubber table to indicate no 
				//  The .lbx files are deleted at cycle time, this must be checked if the 
				uint retVal = this.m_BackupDataManager.FlagDeleteBackupSet(tokens[0], tokens[1], bool.Parse(tokens[2]));
				if (retVal == 0)
				{
					System.Diagnostics.Trace.WriteLine("Server DeleteBackupSet OK: " + tokens[0]);
					bRetval = this.SendDeleteBackupSetResponse(DDSErrorLib.DDSErrors.DDSERROR.DDSERROR_NO_ERROR);
				}
				else
				{
					DDSErrorLib.DDSErrors.DDSERROR ddsError = DDSErrorLib.DDSErrors.DDSERROR.DDSERROR_BD_UNKNOWN_ERROR;
					if (retVal == 170)
					{
						ddsError = DDSErrorLib.DDSErrors.DDSERROR.DDSERROR_NO_MEMORY;
					}
					else if (retVal == 3)
					{
						ddsError = DDSErrorLib.DDSErrors.DDSERROR.DDSERROR_INVALID_DATABASE;
					}
					else if (retVal == 2)
					{
						ddsError = DDSErrorLib.DDSErrors.DDSERROR.DDSERROR_FILE_NOT_FOUND;
					}
					else if (retVal == 183)
					{
						ddsError = DDSErrorLib.DDSErrors.DDSERROR.DDSERROR_INVALID_BACKUP_SET_NAME;
					}
					bRetval = this.SendDeleteBackupSetResponse(ddsError);
				}
			}
			else
			{
				bRetval = this.SendDeleteBackupSetResponse(DDSErrorLib.DDSErrors.DDSERROR.DDSERROR_BAD_DATA_TO_PARSE_ERROR);
			}
			return bRetval;
		}

		/********************************************************************/
		protected bool SendDeleteBackupSetResponse(DDSErrorLib.DDSErrors.DDSERROR ddsReturn)
		{
			// Header-only reply with the status in lDataSize.
			bool bRetval = false;
			try
			{
				// Setup the initial header...
				this.currentMsgHeader.szSignature = CommsEngine.szDDSMsgSignature;
				this.currentMsgHeader.msgType = DBackupMsgType.DBackupMsgType_DDSServer_DeleteBackupSetResponse;
				this.currentMsgHeader.dataType = DBackupMsgDataType.DBackupMsgDataType_Literal;
				this.currentMsgHeader.lDataSize = (int) ddsReturn;

				// Get the byteCount
				long lSendSize = MsgHeaderToByteBuffer(this._rawBuffer, currentMsgHeader);

				// Initialize the count and size limits
				this.m_lTotalBytesInBufferTxed = 0;
				this.m_lTotalBytesInBufferToTx = (int) lSendSize;

				// Send it -- Function handles all call backs now....
				this.DoBeginWrite(this._rawBuffer, 0, (int) lSendSize, new AsyncCallback(SendCallback), this);
				
				// Done!
				bRetval = true;
			}
			catch(Exception ex)
			{
				Trace.WriteLine("WARNING: Exception in SendDeleteBackupSetResponse: " + ex.ToString());
			}
			return bRetval;
		}

		/********************************************************************/
		private bool HandleGetGeneralInfoRequest()
		{
			// Test the licence and bail if not OK
			if (!this.m_bLicenseOK)
			{
				// Admin-only. Refreshes the ServerRunningTime statistic from the static start time
				// and returns every statistic as XML through a two-phase GetGeneralInfoResponse.
				// An empty XML string replies DDSERROR_INVALID_GET_PROPERTY with no data.
				return this.SendDDSFolderData(DDSErrorLib.DDSErrors.DDSERROR.DDSERROR_NOT_LICENSED, "");
			}

			// Must be admin in order to do this
			if (!this._loggedInAdmin)
			{
				return this.SendDDSFolderData(DDSErrorLib.DDSErrors.DDSERROR.DDSERROR_ACCESS_DENIED, "");
			}

			bool bRetval = false;

			// Do some basic checks
			if ((this.m_szTextData == null) ||(this.m_szTextData.Length < 4))
			{
				return false;
			}
			this.m_szTextData = CleanRxedString(this.m_szTextData);

			// Server the query thru the data interface
			StringBuilder szResponse = new StringBuilder(64000);

			// Udpate the stat
			TimeSpan tsRunTime = DateTime.Now - m_dtServerStartTime;
			// Formats the uptime by its parts: 1 day, 2 hours, 3 minutes and 4 seconds read "1
			// days, 2 hours, 3 minutes and 4 seconds.".
			m_Stats.SetStat("ServerRunningTime", string.Format("{0:d} days, {1:d} hours, {2:d} minutes and {3:d} seconds.", tsRunTime.Days, tsRunTime.Hours, tsRunTime.Minutes, tsRunTime.Seconds));

			string szData = m_Stats.GetStatsXml();

			// Send the listing back
			if (szData.Length > 0)
			{
				bRetval = this.SendStringResponse(DBackupMsgType.DBackupMsgType_DDSClient_GetGeneralInfoResponse, DDSErrorLib.DDSErrors.DDSERROR.DDSERROR_NO_ERROR, EncryptString(szData, (byte[]) this.m_PasswordKey.Clone(), (byte[]) m_PasswordIV.Clone()));
			}
			else
			{
				bRetval = this.SendStringResponse(DBackupMsgType.DBackupMsgType_DDSClient_GetGeneralInfoResponse, DDSErrorLib.DDSErrors.DDSERROR.DDSERROR_INVALID_GET_PROPERTY, "");
			}
			return bRetval;
		}

		private bool HandleSetServerPropertyRequest()
		{
			// Test the licence and bail if not OK
			if (!this.m_bLicenseOK)
			{
				// Admin-only. Sets the server property named by the first line to the rest of the
				// text.
				return this.SendDDSFolderData(DDSErrorLib.DDSErrors.DDSERROR.DDSERROR_NOT_LICENSED, "");
			}

			// Must be admin in order to do this
			if (!this._loggedInAdmin)
			{
				return this.SendDDSFolderData(DDSErrorLib.DDSErrors.DDSERROR.DDSERROR_ACCESS_DENIED, "");
			}

			bool bRetval = false;

			// Do some basic checks
			if ((this.m_szTextData == null) ||(this.m_szTextData.Length < 2))
			{
				return false;
			}
			this.m_szTextData = CleanRxedString(this.m_szTextData);

			// Server the query thru the data interface
			char[] tokenSeperator = new char[]{'\n'};
			// Splitting with a count of 2 keeps later newlines in the value, so "Name\nA\nB"
			// yields the name "Name" and the value "A\nB". Text without a newline is rejected as
			// unparsable.
			string[] tokens = m_szTextData.Split(tokenSeperator, 2);

			// Call down to do the data interface set...
			if (tokens.Length == 2)
			{
				DDSErrorLib.DDSErrors.DDSERROR retVal = ServerProperties.SetServerProperty(tokens[0], tokens[1]);
				bRetval = this.SendDDSErrorResponse(DBackupMsgType.DBackupMsgType_DDSServer_SetServerPropertyResponse, retVal);
			}
			else
			{
				bRetval = this.SendDDSErrorResponse(DBackupMsgType.DBackupMsgType_DDSServer_SetServerPropertyResponse, DDSErrorLib.DDSErrors.DDSERROR.DDSERROR_BAD_DATA_TO_PARSE_ERROR);
			}
			return bRetval;
		}

		protected bool SendDDSErrorResponse(DBackupMsgType responseType, DDSErrorLib.DDSErrors.DDSERROR ddsReturn)
		{
			// Generic header-only reply of any type, with the status in lDataSize. The exchange
			// finishes only if HandleSendCallback has a branch for responseType, as it does for
			// SetServerPropertyResponse.
			bool bRetval = false;
			try
			{
				// Setup the initial header...
				this.currentMsgHeader.szSignature = CommsEngine.szDDSMsgSignature;
				this.currentMsgHeader.msgType = responseType;
				this.currentMsgHeader.dataType = DBackupMsgDataType.DBackupMsgDataType_Literal;
				this.currentMsgHeader.lDataSize = (int) ddsReturn;

				// Get the byteCount
				long lSendSize = MsgHeaderToByteBuffer(this._rawBuffer, currentMsgHeader);

				// Initialize the count and size limits
				this.m_lTotalBytesInBufferTxed = 0;
				this.m_lTotalBytesInBufferToTx = (int) lSendSize;

				// Send it -- Function handles all call backs now....
				this.DoBeginWrite(this._rawBuffer, 0, (int) lSendSize, new AsyncCallback(SendCallback), this);
				
				// Done!
				bRetval = true;
			}
			catch(Exception ex)
			{
				Trace.WriteLine("WARNING: Exception in SendDeleteBackupSetResponse: " + ex.ToString());
			}
			return bRetval;
		}

		protected bool SendStringResponse(DBackupMsgType responseType, DDSErrorLib.DDSErrors.DDSERROR error, string szData)
		{
			// Generic two-phase string reply. The data phase needs a matching DataSend branch in
			// HandleSendCallback, which GetGeneralInfoResponse has.
			bool bRetval = false;
			try
			{
				// encode the incoming strings to a byte buffer
				this.m_byteInMemoryTxData = Encoding.Unicode.GetBytes(szData);

				// Seek the RX buffer back to zero
				this._rxBufferStream.Seek(0, SeekOrigin.Begin);

				// Setup the initial header...
				this.currentMsgHeader.szSignature = CommsEngine.szDDSMsgSignature;
				this.currentMsgHeader.msgType = responseType;
				this.currentMsgHeader.dataType = DBackupMsgDataType.DBackupMsgDataType_Literal;

				// Check for error or success
				if (error == DDSErrorLib.DDSErrors.DDSERROR.DDSERROR_NO_ERROR)
				{
					this.currentMsgHeader.lDataSize = this.m_byteInMemoryTxData.Length;
				}
				else
				{
					this.currentMsgHeader.lDataSize = (int) error;
				}

				// Get the byteCount
				long lSendSize = MsgHeaderToByteBuffer(this._rawBuffer, currentMsgHeader);

				// Initialize the count and size limits
				this.m_lTotalBytesInBufferTxed = 0;
				this.m_lTotalBytesInBufferToTx = (int) lSendSize;

				// Send it -- Function handles all call backs now....
				this.DoBeginWrite(this._rawBuffer, 0, (int) lSendSize, new AsyncCallback(SendCallback), this);
				
				// Done!
				bRetval = true;
			}
			catch(Exception ex)
			{
				Trace.WriteLine("WARNING: Exception in SendStringResponse: " + ex.ToString());
			}
			return bRetval;
		}

		protected bool SendIntegerResponse(DBackupMsgType responseType, DDSErrorLib.DDSErrors.DDSERROR error, int IntegerData)
		{
			// Like SendStringResponse, but the payload is the four bytes of
			// BitConverter.GetBytes(IntegerData) in machine byte order, so lDataSize is 4 on
			// success.
			bool bRetval = false;
			try
			{
				// encode the incoming strings to a byte buffer
				this.m_byteInMemoryTxData = System.BitConverter.GetBytes(IntegerData);

				// Seek the RX buffer back to zero
				this._rxBufferStream.Seek(0, SeekOrigin.Begin);

				// Setup the initial header...
				this.currentMsgHeader.szSignature = CommsEngine.szDDSMsgSignature;
				this.currentMsgHeader.msgType = responseType;
				this.currentMsgHeader.dataType = DBackupMsgDataType.DBackupMsgDataType_Literal;

				// Check for error or success
				if (error == DDSErrorLib.DDSErrors.DDSERROR.DDSERROR_NO_ERROR)
				{
					this.currentMsgHeader.lDataSize = this.m_byteInMemoryTxData.Length;
				}
				else
				{
					this.currentMsgHeader.lDataSize = (int) error;
				}

				// Get the byteCount
				long lSendSize = MsgHeaderToByteBuffer(this._rawBuffer, currentMsgHeader);

				// Initialize the count and size limits
				this.m_lTotalBytesInBufferTxed = 0;
				this.m_lTotalBytesInBufferToTx = (int) lSendSize;

				// Send it -- Function handles all call backs now....
				this.DoBeginWrite(this._rawBuffer, 0, (int) lSendSize, new AsyncCallback(SendCallback), this);
				
				// Done!
				bRetval = true;
			}
			catch(Exception ex)
			{
				Trace.WriteLine("WARNING: Exception in SendIntegerResponse: " + ex.ToString());
			}
			return bRetval;
		}

		/********************************************************************/
		// Security...
		private string EncryptString(string szPassword, byte[] rijnKey, byte[] rijnIV)
		{
			return szPassword;
		}
		private string DecryptString(string szEncryptedPassword, byte[] Key, byte[] IV)
		{
			return szEncryptedPassword;
		}

		/********************************************************************/
		private void Finish(bool bCloseSocket)
		{
			// Ends the current exchange. With bCloseSocket, the client stream is closed and the
			// closed event raised. In every case the crypto wrapper and zip stream are closed, the
			// upload temp path deleted and the text buffers cleared. Without bCloseSocket, the
			// receive state is reset and the next header read posted, keeping the connection open.
			// Failures here are only traced.
			try
			{
				// Close the socket or resume the next rx transaction
				if ((bCloseSocket == true) && (this._stream != null))
				{
					// From here _stream is null, so no further read or write may be posted on this
					// engine.
					this._stream.Close();
					this._stream = null;

					// Signal the close event
					if (this._eventConnectionClosed != null)
					{

						this._eventConnectionClosed(this, new DDSServerCommsEngineAsyncEvents_ConnectionClosedEventArgs(this._remoteEndPoint));
					}
				}

				// Close the stream if necessary
				try
				{
					if (m_CryptoStreamWrapper != null)
					{
						m_CryptoStreamWrapper.Close();
						m_CryptoStreamWrapper = null;
					}
				}
				catch (Exception ex)
				{
					System.Diagnostics.Trace.WriteLine(ex.ToString());
					m_CryptoStreamWrapper = null;
				}

				// Delete the tempfile
				if (this.tempFilePathname != null)
				{
					// Deleting here discards any upload that did not reach a StoreResult, and
					// clearing the path lets the next DataInfo create a new temp file.
					File.Delete(this.tempFilePathname);
					this.tempFilePathname = null;
				}

				// Close the stream handle if necessary
				try
				{
					if (this._zipStream != null)
					{
						this._zipStream.Close();
						this._zipStream = null;
					}
				}
				catch (Exception ex)
				{
					System.Diagnostics.Trace.WriteLine(ex.ToString());
					this._zipStream = null;
				}

				// Clean the buffers
				this.m_szTextData = "";
				this.m_sb.Length = 0;
				this.m_lCurrentBufferContentLength = 0;
				this.m_byteInMemoryTxData = null;

				// Same reset as SetupForNextRx, done after the buffers above are cleared.
				if (bCloseSocket == false)
				{
					// Ready for reset
					currentState = States.State_ReceiveMsgHeader;
					m_lTotalBytesReceived = 0;
					this._rxBufferStream.Seek(0, SeekOrigin.Begin);
					m_lTotalBytesInBufferTxed = 0;
					m_lTotalBytesInBufferToTx = 0;
					this._stream.BeginRead(this._rawBuffer, 0, this._BufferSize, new AsyncCallback (ReadCallback), this);
				}
			}
			catch(Exception ex)
			{
				Trace.WriteLine(ex.ToString());
			}
		}
	}
}
