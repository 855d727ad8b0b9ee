using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Threading;
using System.Windows.Forms;

namespace Win32FUtils
{
    /// <summary>
    /// Copies a folder tree (source and destination in the \\?\ long-path form) into the destination
    /// folder on a worker thread, asking through EV_skipPrompt what to do with files that already exist.
    /// </summary>
    public class LXCopy
    {
        /// <summary>
        /// The answer for a file that already exists at the destination.
        /// </summary>
        public struct CopyOptions
        {
            public bool Overwrite;      // overwrite the existing file, else skip it
            public bool ApplyToAll;     // give the same answer for every later existing file without asking
            public bool Cancel;         // stop the copy
        }

        /// <summary>
        /// One for each file copied.
        /// </summary>
        public struct ST_CopyFileDetails
        {
        }

        public delegate void CopyCompleteHandler(List<ST_CopyFileDetails> filescopied);
        public delegate void CopyCanceledHandler(List<ST_CopyFileDetails> filescopied);
        public delegate void SkipPromptHandler(ref CopyOptions CO, string filename);
        public delegate void CalcPromptHandler(bool close);

        public event CopyCompleteHandler EV_copyComplete;
        public event CopyCanceledHandler EV_copyCanceled;
        public event SkipPromptHandler EV_skipPrompt;
        public event CalcPromptHandler EV_calcPrompt;

        private string m_szSource;
        private string m_szDestination;
        private CopyOptions m_CO;
        private LongXCopy.LTreeXCopy m_TreeXCopy;


        public LXCopy(string src, string dst)
        {
            m_szSource = src.TrimEnd('\\');
            m_szDestination = dst.TrimEnd('\\');
        }


        /// <summary>
        /// Starts the copy on a worker thread; the events are raised through lc.SynchronizationObject.
        /// </summary>
        public void CopyAsync(LongXCopy.LTreeXCopy lc)
        {
            m_TreeXCopy = lc;

            Thread worker = new Thread(Copy);
            worker.IsBackground = true;
            worker.Start();
        }


        private void Copy()
        {
            List<ST_CopyFileDetails> filescopied = new List<ST_CopyFileDetails>();
            Win32FolderAndFiles ddsDir = new Win32FolderAndFiles();
            UInt64 totalBytes;
            bool canceled = false;

            Raise(delegate () { if (EV_calcPrompt != null) EV_calcPrompt(false); });
            ddsDir.GetDirectories(m_szSource, true, true, out totalBytes);
            Raise(delegate () { if (EV_calcPrompt != null) EV_calcPrompt(true); });

            foreach (string folder in ddsDir.Folders)
            {
                Win32FolderAndFiles.CreateDirectoryW(m_szDestination + folder.Substring(m_szSource.Length), IntPtr.Zero);
            }

            foreach (string file in ddsDir.Files)
            {
                string relative = file.Substring(m_szSource.Length);
                string target = m_szDestination + relative;

                if (Win32FolderAndFiles.GetFileAttributesW(target) != Win32FolderAndFiles.INVALID_FILE_ATTRIBUTES)
                {
                    if (!m_CO.ApplyToAll)
                    {
                        CopyOptions CO = m_CO;
                        Raise(delegate () { if (EV_skipPrompt != null) EV_skipPrompt(ref CO, relative.TrimStart('\\')); });
                        m_CO = CO;
                    }

                    if (m_CO.Cancel)
                    {
                        canceled = true;
                        break;
                    }

                    if (!m_CO.Overwrite)
                        continue;
                }

                if (Win32FolderAndFiles.CopyFileW(file, target, false))
                    filescopied.Add(new ST_CopyFileDetails());
            }

            if (canceled)
                Raise(delegate () { if (EV_copyCanceled != null) EV_copyCanceled(filescopied); });

            Raise(delegate () { if (EV_copyComplete != null) EV_copyComplete(filescopied); });
        }


        /// <summary>
        /// Runs an event on the synchronization object's thread, waiting for it; without one, on this thread.
        /// </summary>
        private void Raise(MethodInvoker ev)
        {
            ISynchronizeInvoke so = m_TreeXCopy.SynchronizationObject;
            if (so != null && so.InvokeRequired)
                so.Invoke(ev, null);
            else
                ev();
        }
    }
}
