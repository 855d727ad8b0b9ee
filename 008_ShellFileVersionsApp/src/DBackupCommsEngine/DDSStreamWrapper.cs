using System;
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;
using Microsoft.Win32.SafeHandles;

namespace DDSStreamWrapper
{
	/// <summary>
	/// A stored or received file: fout is written, m_encStream is read (through the decryptor when one is given),
	/// m_fRestoredFile is the file itself.
	/// </summary>
	public class CryptoStreamWrapper
	{
		public Stream		fout;
		public Stream		m_encStream;
		public FileStream	m_fRestoredFile;

		public CryptoStreamWrapper(string szPathname, long lOffset, FileMode mode, FileAccess access)
		{
			m_fRestoredFile = new FileStream(szPathname, mode, access);
			fout = m_fRestoredFile;
			m_encStream = m_fRestoredFile;
		}

		public CryptoStreamWrapper(IntPtr fileHandle, long lLength, ICryptoTransform decryptor, FileAccess access)
		{
			m_fRestoredFile = new FileStream(new SafeFileHandle(fileHandle, true), access);
			fout = m_fRestoredFile;
			m_encStream = new CryptoStream(m_fRestoredFile, decryptor, CryptoStreamMode.Read);
		}

		// Writes the data of a compressed chunk (gzip, at the start of rxStream) to the file
		public void WriteFromZipStream(GZipStream zipStream, int iUncompressedSize, MemoryStream rxStream)
		{
			GZipStream zip = new GZipStream(rxStream, CompressionMode.Decompress, true);
			byte[] data = new byte[iUncompressedSize];
			int iRead = 0;
			int iLen;
			while (iRead < iUncompressedSize && (iLen = zip.Read(data, iRead, iUncompressedSize - iRead)) > 0)
			{
				iRead += iLen;
			}
			fout.Write(data, 0, iRead);
		}

		public void Close()
		{
			m_encStream.Close();
			fout.Close();
		}
	}
}

namespace DDSDataStorage
{
}
