using System;
using System.IO;
using System.Net.Sockets;
using System.Text;
using DBackupCommsEngine;
using DDSErrorLib;

namespace DDSClientServices
{
	/// <summary>
	/// The client end of the backup server's protocol over one connection: a request is a header followed by
	/// its text (UTF-16, ending in "::"); a reply is a header whose lDataSize is the length of the data that
	/// follows it or, for a failed request, an error code.
	/// </summary>
	public class DDSClientCommsEngine : CommsEngine
	{
		TcpClient		m_tcpClient;
		NetworkStream	m_stream;

		public DDSClientCommsEngine(DDSClientPeerRemotingServices peerServices)
		{
			m_tcpClient = new TcpClient(peerServices.m_szServerAddress, peerServices.m_iServerPort);
			m_stream = m_tcpClient.GetStream();
		}

		// True when the reply is no error; otherwise false with the error's text
		public bool SendRequest(DBackupMsgType msgType, string szText, out MsgHeader reply, out string szError)
		{
			byte[] text = Encoding.Unicode.GetBytes(szText + "::");
			MsgHeader msgHeader = new MsgHeader();
			msgHeader.szSignature = szDDSMsgSignature;
			msgHeader.msgType = msgType;
			msgHeader.dataType = DBackupMsgDataType.DBackupMsgDataType_Literal;
			msgHeader.lDataSize = text.Length;
			byte[] buffer = new byte[m_iHeaderSizeInBytes + text.Length];
			int iHeaderSize = MsgHeaderToByteBuffer(buffer, msgHeader);
			text.CopyTo(buffer, iHeaderSize);
			m_stream.Write(buffer, 0, buffer.Length);

			reply = new MsgHeader();
			ReceiveMsgHeader(ReadData(m_iHeaderSizeInBytes), m_iHeaderSizeInBytes, ref reply);
			reply.szExtraData = Encoding.Unicode.GetString(ReadData(reply.szExtraDataLength));
			szError = null;
			if (DDSErrors.IsError(reply.lDataSize))
			{
				szError = DDSErrors.GetErrorString((DDSErrors.DDSERROR) reply.lDataSize);
				return false;
			}
			return true;
		}

		public byte[] ReadData(long lCount)
		{
			MemoryStream data = new MemoryStream();
			ReadData(data, lCount);
			return data.ToArray();
		}

		// Copies the next lCount bytes the server sends to output
		public void ReadData(Stream output, long lCount)
		{
			byte[] buffer = new byte[_BufferSize];
			while (lCount > 0)
			{
				int iRead = m_stream.Read(buffer, 0, (int) Math.Min(buffer.Length, lCount));
				if (iRead == 0)
				{
					throw new EndOfStreamException("The server closed the connection.");
				}
				output.Write(buffer, 0, iRead);
				lCount -= iRead;
			}
		}

		public void Close()
		{
			m_tcpClient.Close();
		}
	}
}
