/*
 * Exposes, as a read-only and forward-only stream, a diff that a COM control computes from a
 * source file and a definition, given either as file paths or as byte arrays. Each constructor
 * calls its Init overload. Init locks the source file for shared reading, creates the control and
 * asks it to compute the diff, and the native result code goes back through an out parameter. Read
 * hands out bytes from one internal buffer, which GetNextBufferFull refills from the control until
 * the running total reaches Length. Close and Dispose end the native stream and release the file
 * lock, while seeking, writing and Position are unsupported.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;

namespace ByteLevelFileLibSupport
{
    public class DiffStream : Stream
    {
        /// <summary>
        /// Created in Init and null before it; the length query, every chunk fetch and the native
        /// close all go through this control.
        /// </summary>
        private ByteLevelFileLibCPPATLLib.F2FByteLevelFileControlClass ByteLevelComCtrl = null;

        /// <summary>
        /// Set once the compute call returns, whatever code it returned; while false, Read returns
        /// 0 and Length throws.
        /// </summary>
        protected bool m_IsInitialized = false;

        protected bool m_IsClosed = false;

        /// <summary>
        /// Capacity handed to GetDiffBytes2, so one refill fetches at most this many bytes.
        /// </summary>
        private static readonly int _outBufferSize = 65596;

        private byte[] m_byteOutBuffer = new byte[_outBufferSize];

        /// <summary>
        /// Index of the next unread byte in m_byteOutBuffer; when it equals m_iBytesInBuffer the
        /// buffer is drained and the next Read refills it.
        /// </summary>
        private int m_iPos = 0;

        private int m_iBytesInBuffer = 0;

        private UInt32 m_uiInitErrorCode = 0;

        private bool m_EOF = false;  // EOF = true when we are at the end of the stream

        /// <summary>
        /// Filled by the first Length call so that later calls, including one per refill, skip the
        /// COM query.
        /// </summary>
        private Int64 m_len_cached = 0;

        private bool m_bLenCached = false;

        private UInt32 m_CRC = 0;

        /// <summary>
        /// Polled without blocking at the start of every Read; once signaled, each Read throws
        /// ThreadInterruptedException.
        /// </summary>
        public WaitHandle m_hCancelEvent = null;

        private FileStream m_HoldSourceOpenFileStream = null;  // Use as a way to keep source file from being opened again and used somewhere else.

        /// <summary>
        /// Running total of bytes received from the control, compared with Length to decide whether
        /// another fetch is needed.
        /// </summary>
        private Int64 m_i64BytesReadFromBackupFileNT = 0;

        /// <summary>
        /// FileShare.Read lets others read the source but not write it while this stream lives; a
        /// failure is traced and rethrown, so the method either returns true or throws.
        /// </summary>
        private bool HoldFileOpenForCOMObject(string FilePath)
        {
            bool bRetCode = false;

            try
            {
                m_HoldSourceOpenFileStream = new FileStream(FilePath, FileMode.Open, FileAccess.Read, FileShare.Read);

                bRetCode = true;
            }
            catch (Exception ex)
            {
                Trace.WriteLine("Could not open file " + FilePath);

                throw ex;
            }

            return bRetCode;
        }

        /// <summary>
        /// Nulling the field makes repeated calls do nothing.
        /// </summary>
        private void CloseHoldFileOpenForCOMObject()
        {
            if (m_HoldSourceOpenFileStream != null)
            {
                m_HoldSourceOpenFileStream.Close();
                m_HoldSourceOpenFileStream.Dispose();
                m_HoldSourceOpenFileStream = null;
            }
        }

        /// <summary>
        /// Throws if the source file cannot be opened; otherwise the stream counts as initialized
        /// whatever code comes back, so callers must check uiRetCode themselves.
        /// </summary>
        public DiffStream(Int32 DiffVersion, string FilePath, string DefinitionPath, string PreviousDiffDefinition, out UInt32 uiRetCode)
        {
            m_uiInitErrorCode = Init(DiffVersion, FilePath, DefinitionPath, PreviousDiffDefinition);

            uiRetCode = m_uiInitErrorCode;
        }

        private UInt32 Init(Int32 DiffVersion, string FilePath, string DefinitionPath, string PreviousDiffDefinition)
        {
            UInt32 iRetCode = 1;

            // State is reset before the work, so a throw while locking the file leaves the stream
            // uninitialized.
            m_IsInitialized = false;
            m_EOF = false;
            m_bLenCached = false;

            m_i64BytesReadFromBackupFileNT = 0;

            if (HoldFileOpenForCOMObject(FilePath))
            {
                // We are using ComputeFileDiff_File function that will have the C++
                // code open the file, so the file is held open here as well.

                ByteLevelComCtrl = new ByteLevelFileLibCPPATLLib.F2FByteLevelFileControlClass();

                // This overload passes the definitions as paths and receives no CRC, so GetCRC
                // keeps returning 0.
                iRetCode = ByteLevelComCtrl.ComputeFileDiff_File(DiffVersion,
                                                                FilePath,
                                                                DefinitionPath,
                                                                PreviousDiffDefinition);
                m_IsInitialized = true;
            }

            return iRetCode;
        }


        public DiffStream(Int32 DiffVersion, string FilePath, Byte[] DefinitionBytes, Byte[] PreviousDiffDefinitionBytes, out UInt32 uiRetCode)
        {
            try 
            { 
                m_uiInitErrorCode = Init(DiffVersion, FilePath, DefinitionBytes, PreviousDiffDefinitionBytes);            
            }
            catch (Exception ex)
            {
                throw ex;
            }

            uiRetCode = m_uiInitErrorCode;
        }

        private UInt32 Init(Int32 DiffVersion, string FilePath, Byte[] DefinitionBytes, Byte[] PreviousDiffDefinitionBytes)
        {
            UInt32 iRetCode = 1;

            m_EOF = false;
            m_bLenCached = false;

            m_IsInitialized = false;

            m_i64BytesReadFromBackupFileNT = 0;

            if (HoldFileOpenForCOMObject(FilePath))
            {
                ByteLevelComCtrl = new ByteLevelFileLibCPPATLLib.F2FByteLevelFileControlClass();

                // The control takes the arrays as ref object parameters, so they are passed
                // through object locals; both arrays must be non-null because their Length is read
                // below.
                object DefinitionObj = DefinitionBytes;
                object PreviousDiffObj = PreviousDiffDefinitionBytes;

                iRetCode = ByteLevelComCtrl.ComputeFileDiff_ByteArray(DiffVersion, 
                                                                      FilePath,
                                                                      ref DefinitionObj,
                                                                      DefinitionBytes.Length,
                                                                      ref PreviousDiffObj,
                                                                      PreviousDiffDefinitionBytes.Length,
                                                                      out m_CRC);  // Set only by the byte-array overload.

                m_IsInitialized = true;
            }

            return iRetCode;
        }


        public UInt32 GetCRC()
        {
            return m_CRC;
        }


        public UInt32 GetErrorCode()
        {
            return m_uiInitErrorCode;
        }

        public bool EOF()
        {
            return m_EOF;
        }

        protected override void Dispose(bool disposing)
        {
            // Stream.Close calls Dispose(true), so a using block or an explicit Close both pass
            // through here before the Close override goes on.
            base.Dispose(disposing);

            // Close also reaches here through base.Close; marking the stream closed here keeps
            // Close from running the native close a second time.
            if (m_IsClosed == false && ByteLevelComCtrl != null)
            {
                ByteLevelComCtrl.DiffStream_Close();
                m_IsClosed = true;
            }
        }


        public override void Close()
        {
            // The file lock below is released only after the native close, so the source stays
            // locked while the control may still use it.
            base.Close();

            if (m_IsClosed == false && m_IsInitialized == true && ByteLevelComCtrl != null)
            {
                ByteLevelComCtrl.DiffStream_Close();
            }

            CloseHoldFileOpenForCOMObject();

            m_IsClosed = true;
        }

        public override bool CanRead
        {
            get { return true; }
        }

        public override bool CanSeek
        {
            get { return false; }
        }

        public override bool CanWrite
        {
            get { return false; }
        }

        public override long Length
        {
            get
            {
                // Length needs a successful Init, since the control does not exist before it.
                if (m_IsInitialized == true)
                {
                    Int64 Len = 0;

                    if (m_bLenCached == false)
                    {
                        // The control reports the length as two 32-bit halves, with a signed high
                        // part.
                        Int32 iLenHigh = 0; UInt32 uiLenLow = 0;

                        ByteLevelComCtrl.GetDiffLength(out iLenHigh, out uiLenLow);

                        Len = iLenHigh;

                        // Example: high 1 and low 16 give 1 shifted left by 32, which is
                        // 4294967296, plus 16, which is 4294967312.
                        Len <<= 32;

                        Len += uiLenLow;

                        m_len_cached = Len;

                        m_bLenCached = true;
                    }
                    else
                    {
                        Len = m_len_cached;
                    }

                    return Len;
                }
                else
                {
                    throw new Exception("Stream not initialized.");
                }
            }
        }

        public override long Position
        {
            get
            {
                throw new NotImplementedException();
            }
            set
            {
                throw new NotImplementedException();
            }
        }

        public override void Flush()
        {
        }

        public override long Seek(long offset, SeekOrigin origin)
        {
            throw new NotImplementedException();
        }

        public override void SetLength(long value)
        {
            throw new NotImplementedException();
        }


        // This function disregards position anyway - it reads in order.
        //
        public override int Read(byte[] buffer, int iOffset, int iBytesWanted)
        {
            Int32 iBytesRead = 0;
            int iBytes = iBytesWanted;

            // Cancellation is checked before any buffered data is returned, so a signaled event
            // stops even reads the buffer could still satisfy.
            if (this.m_hCancelEvent != null && this.m_hCancelEvent.WaitOne(0, false))
            {
                throw new System.Threading.ThreadInterruptedException();
            }

            // An uninitialized stream reports 0 bytes, which callers read as end of stream.
            if (m_IsInitialized == true)
            {
                // At end of data the refill leaves both counters at 0, so the copy below moves 0
                // bytes and Read returns 0.
                if (m_iPos == m_iBytesInBuffer)  // Get new set of bytes.
                {
                    GetNextBufferFull();
                }

                // Example: 100 bytes buffered, m_iPos 90 and 20 wanted gives a 10-byte copy. A
                // read never spans two refills, so a short count does not mean the end; only 0
                // does.
                if ((iBytesWanted + m_iPos) > m_iBytesInBuffer)
                {
                    iBytes = m_iBytesInBuffer - m_iPos;
                }

                Buffer.BlockCopy(m_byteOutBuffer, m_iPos, buffer, iOffset, iBytes);

                iBytesRead += iBytes;

                m_iPos += iBytes;
            }

            return iBytesRead;
        }

        private void GetNextBufferFull()
        {
            try
            {
                Int32 i32BufferIndex = 1;
                // Both counters are zeroed first, so any path that fetches nothing leaves an empty
                // buffer.
                m_iPos = m_iBytesInBuffer = 0;
                UInt32 BytesReadFromGetCall = 0;
                
                // This compares against Length, so the first refill also triggers the length
                // query; fetching stops once the running total reaches the reported length.
                if (m_i64BytesReadFromBackupFileNT < Length)
                {
                    ByteLevelComCtrl.GetDiffBytes2(i32BufferIndex, m_byteOutBuffer, (uint)_outBufferSize, out BytesReadFromGetCall);

                    m_i64BytesReadFromBackupFileNT += BytesReadFromGetCall;

                    // A zero-byte reply before the total reaches Length is also treated as end of
                    // data, so Read cannot loop forever on an empty control.
                    if (BytesReadFromGetCall > 0)
                    {
                        m_iBytesInBuffer = (int)BytesReadFromGetCall;
                    }
                    else
                    {
                        m_iBytesInBuffer = 0;
                        m_EOF = true; // Means we are at the EOF.  We do not add an extra call to the library.
                    }
                }
                else  
                {
                    m_iBytesInBuffer = 0;
                    m_EOF = true;
                }
            }
            catch (Exception ex)
            {
                // The failure is traced and then passed on to the caller of Read.
                Trace.WriteLine("DiffStream. " + ex.ToString());

                throw ex;
            }
        }

        /// <summary>
        /// Writing is unsupported, in line with CanWrite returning false.
        /// </summary>
        public override void Write(byte[] buffer, int offset, int count)
        {
            throw new NotImplementedException();
        }
    }
}
