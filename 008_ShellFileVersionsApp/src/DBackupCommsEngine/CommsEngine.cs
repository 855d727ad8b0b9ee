/*
 * Defines the message types and fixed binary header that both ends of the backup protocol share,
 * plus a base class with the framing helpers that derived engines build on. ReceiveMsgHeader and
 * MsgHeaderToByteBuffer mirror each other over the same 36-byte layout, but only the sender
 * handles the UTF-16 extra data. The receiver reads the fixed part and leaves the extra data for
 * the caller to take from the buffer. The gzip helpers pack text as UTF-16 and unpack Base64 text
 * of the same form.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Text;

namespace DBackupCommsEngine
{
	/// <summary>
	/// Sent as an int32 and numbered implicitly by position (Ack 0, RequestFailure 1,
	/// DDSClient_StoreRequest 2), so inserting, removing or reordering a member shifts every later
	/// value the peer decodes.
	/// </summary>
	public enum DBackupMsgType
	{
		DBackupMsgType_Ack = 0,
		DBackupMsgType_RequestFailure,

		// Client requests
		DBackupMsgType_DDSClient_StoreRequest,
		DBackupMsgType_DDSClient_DataInfo,
		DBackupMsgType_DDSClient_StoreData,
		DBackupMsgType_DDSClient_StoreSDData,
		DBackupMsgType_DDSClient_FolderInfoRequest,
		DBackupMsgType_DDSClient_FileRestoreRequest,
		DBackupMsgType_DDSClient_FileDeleteRequest,
		DBackupMsgType_DDSClient_FolderDeleteRequest,
		DBackupMsgType_DDSClient_FileSDRequest,
		DBackupMsgType_DDSClient_FileExistsRequest,
		DBackupMsgType_DDSClient_BatchFileExistsRequest,
		DBackupMsgType_DDSClient_ServerLoginRequest,
		DBackupMsgType_DDSClient_GetObjectInfoRequest,
		DBackupMsgType_DDSClient_GetChildObjectInfoRequest,
		DBackupMsgType_DDSClient_GetEventInfoRequest,
		DBackupMsgType_DDSClient_CreateObjectNodeRequest,
		DBackupMsgType_DDSClient_SetObjectInfoRequest,
		DBackupMsgType_DDSClient_SetObjectInfoAdminRequest,
		DBackupMsgType_DDSClient_LogToNetRequest,
		DBackupMsgType_DDSClient_ClientResyncAdminRequest,
		DBackupMsgType_DDSClient_GetServerPolicyRequest,
		DBackupMsgType_DDSClient_SetServerPolicyRequest,
		DBackupMsgType_DDSClient_CreateBackupSetRequest,
		DBackupMsgType_DDSClient_CloseBackupSetRequest,
		DBackupMsgType_DDSClient_DeleteBackupSetRequest,
		DBackupMsgType_DDSClient_GetGeneralInfoRequest,
		DBackupMsgType_DDSClient_SetServerPropertyRequest,

		// Server responses and the data phases that follow them
		DBackupMsgType_DDSServer_StoreResult,
		DBackupMsgType_DDSServer_FolderInfoResponse,
		DBackupMsgType_DDSServer_FolderInfoDataSend,
		DBackupMsgType_DDSServer_FileRestoreResponse,
		DBackupMsgType_DDSServer_FileRestoreDataSend,
		DBackupMsgType_DDSServer_FileDeleteResponse,
		DBackupMsgType_DDSServer_FolderDeleteResponse,
		DBackupMsgType_DDSServer_FileSDResponse,
		DBackupMsgType_DDSServer_FileSDResponse_DataSend,
		DBackupMsgType_DDSServer_FileExistsResponse,
		DBackupMsgType_DDSServer_FileExistsResponse_DEF,
		DBackupMsgType_DDSServer_BatchFileExistsResponse,
		DBackupMsgType_DDSServer_BatchFileExistsResponse_DataSend,
		DBackupMsgType_DDSServer_ServerLoginResponse,
		DBackupMsgType_DDSClient_GetObjectInfoResponse,
		DBackupMsgType_DDSServer_GetObjectInfoResponse_DataSend,
		DBackupMsgType_DDSClient_GetChildObjectInfoResponse,
		DBackupMsgType_DDSServer_GetChildObjectInfoResponse_DataSend,
		DBackupMsgType_DDSServer_GetEventInfoResponse,
		DBackupMsgType_DDSServer_GetEventInfoResponse_DataSend,
		DBackupMsgType_DDSServer_CreateObjectNodeResponse,
		DBackupMsgType_DDSServer_SetObjectInfoResponse,
		DBackupMsgType_DDSServer_SetObjectInfoAdminResponse,
		DBackupMsgType_DDSServer_LogToNetResponse,
		DBackupMsgType_DDSServer_ClientResyncAdminResponse,
		DBackupMsgType_DDSServer_GetServerPolicyResponse,
		DBackupMsgType_DDSServer_GetServerPolicyResponse_DataSend,
		DBackupMsgType_DDSServer_SetServerPolicyResponse,
		DBackupMsgType_DDSServer_CreateBackupSetResponse,
		DBackupMsgType_DDSServer_CloseBackupSetResponse,
		DBackupMsgType_DDSServer_DeleteBackupSetResponse,
		DBackupMsgType_DDSClient_GetGeneralInfoResponse,
		DBackupMsgType_DDSServer_GetGeneralInfoResponse_DataSend,
		DBackupMsgType_DDSServer_SetServerPropertyResponse,
	}

	public enum DBackupMsgDataType
	{
		DBackupMsgDataType_Literal = 0,
	}

	/// <summary>
	/// On the wire (little-endian, m_iHeaderSizeInBytes = 36 bytes): szSignature as 8 ASCII bytes, msgType int32,
	/// dataType int32, lDataSize int64, lVal int64, szExtraDataLength int32; then szExtraData as UTF-16 bytes.
	/// </summary>
	public struct MsgHeader
	{
		public string				szSignature;
		public DBackupMsgType		msgType;
		public DBackupMsgDataType	dataType;
		public long					lDataSize;
		public long					lVal;
		/// <summary>
		/// A byte count of the UTF-16 extra data, not a character count: "Version=" has 8
		/// characters and gives 16. When sending, the count is recomputed from szExtraData and this
		/// field is ignored.
		/// </summary>
		public int					szExtraDataLength;
		public string				szExtraData;
	}

	public class CommsEngine
	{
		public const string		szDDSMsgSignature = "DDSMSG04";

		protected const int		_MinExtraDataSizeBeforeCompressionRequired = 1024;
		protected const string	DiffStreamLengthHeaderString = "DiffStreamLength=";
		protected const string	VersionHeaderString = "Version=";

		protected DDSErrorLib.LBLogger	m_log;
		protected int					_BufferSize = 65564;
		/// <summary>
		/// 8 signature bytes plus 28 bytes for the fields: 4 + 4 + 8 + 8 + 4, giving 36.
		/// </summary>
		protected int					m_iHeaderSizeInBytes = szDDSMsgSignature.Length + 28;

		/*****************************************************/
		// Returns false until a whole header is in the buffer
		protected bool ReceiveMsgHeader(byte[] buffer, int bytesInBuffer, ref MsgHeader msgHeader)
		{
			// A partial header returns false and leaves msgHeader untouched, so the caller can
			// read more bytes and call again.
			if (bytesInBuffer < m_iHeaderSizeInBytes)
			{
				return false;
			}
			int iPos = szDDSMsgSignature.Length;
			// The signature is decoded here but not compared with szDDSMsgSignature.
			msgHeader.szSignature = Encoding.ASCII.GetString(buffer, 0, iPos);
			// BitConverter uses the host byte order, which gives the documented little-endian
			// layout on little-endian hosts.
			msgHeader.msgType = (DBackupMsgType) BitConverter.ToInt32(buffer, iPos);
			msgHeader.dataType = (DBackupMsgDataType) BitConverter.ToInt32(buffer, iPos + 4);
			msgHeader.lDataSize = BitConverter.ToInt64(buffer, iPos + 8);
			msgHeader.lVal = BitConverter.ToInt64(buffer, iPos + 16);
			msgHeader.szExtraDataLength = BitConverter.ToInt32(buffer, iPos + 24);
			// Only the length is read here; the caller takes szExtraDataLength bytes starting at
			// offset m_iHeaderSizeInBytes.
			msgHeader.szExtraData = "";
			return true;
		}

		// Writes the header and its extra data, returns the number of bytes to send
		protected int MsgHeaderToByteBuffer(byte[] buffer, MsgHeader msgHeader)
		{
			// A null szExtraData is sent as empty, giving a length of 0 and a 36-byte message.
			byte[] extraData = Encoding.Unicode.GetBytes(msgHeader.szExtraData == null ? "" : msgHeader.szExtraData);
			// Encodes exactly the first 8 characters of szSignature, so the signature must be at
			// least that long; the returned 8 is the offset of msgType.
			int iPos = Encoding.ASCII.GetBytes(msgHeader.szSignature, 0, szDDSMsgSignature.Length, buffer, 0);
			BitConverter.GetBytes((int) msgHeader.msgType).CopyTo(buffer, iPos);
			BitConverter.GetBytes((int) msgHeader.dataType).CopyTo(buffer, iPos + 4);
			BitConverter.GetBytes(msgHeader.lDataSize).CopyTo(buffer, iPos + 8);
			BitConverter.GetBytes(msgHeader.lVal).CopyTo(buffer, iPos + 16);
			BitConverter.GetBytes(extraData.Length).CopyTo(buffer, iPos + 24);
			// buffer must hold 36 bytes plus the extra data; extra data of 9 characters makes a
			// message of 36 + 18 = 54 bytes.
			extraData.CopyTo(buffer, m_iHeaderSizeInBytes);
			return m_iHeaderSizeInBytes + extraData.Length;
		}

		/*****************************************************/
		// Compressed data is the gzip of the UTF-16 text
		protected byte[] CompressStringToByteArray(string szData)
		{
			MemoryStream ms = new MemoryStream();
			// The gzip footer is written only when zipStream is disposed, so ms.ToArray must come
			// after the using block; ToArray still works after the MemoryStream is closed.
			using (GZipStream zipStream = new GZipStream(ms, CompressionMode.Compress))
			{
				byte[] data = Encoding.Unicode.GetBytes(szData);
				zipStream.Write(data, 0, data.Length);
			}
			return ms.ToArray();
		}

		/// <summary>
		/// Expects Base64 text of gzip-compressed UTF-16, which is CompressStringToByteArray's
		/// output after Base64 encoding; invalid Base64 throws FormatException.
		/// </summary>
		protected string DecompressFromBase64(string szData)
		{
			using (GZipStream zipStream = new GZipStream(new MemoryStream(Convert.FromBase64String(szData)), CompressionMode.Decompress))
			{
				return new StreamReader(zipStream, Encoding.Unicode).ReadToEnd();
			}
		}
	}
}
