/*
 * Runs a file restore behind a progress dialog. When the form loads, a BackgroundWorker walks the
 * selected list items twice. The first pass only counts files, so the progress bar's maximum is
 * known. The second pass asks the remote service, through the browser engine, to restore each
 * file. Selected folders are matched to child tree nodes and recursed depth-first, with subfolders
 * before their own files. Every UI update from the worker goes through an Invoke wrapper that runs
 * on the dialog's thread. The worker's completion sets DialogResult, which closes a modally shown
 * dialog.
 */
using System;
using System.IO;
using System.ComponentModel;
using System.Diagnostics;
using System.Windows.Forms;
using System.Drawing;

using DDSClientServices;
using System.Threading;

namespace ShellFileVersionsApp
{
	/// <summary>
	/// The caller fills the public fields before the form loads. DoRestore dereferences m_node and
	/// m_SelectedItems. AskClientServiceToRestoreFile uses m_BrowserEngine and m_szBackupSetName.
	/// RestoreFolder calls m_MainForm to load tree nodes that are not yet populated.
	/// </summary>
	public class SFVARestoreProgressDlg : Telerik.WinControls.UI.RadForm
	{
        public string m_szComputerName = "";
        public string m_szBackupSetName = "";
        /// <summary>
        /// Target folder prefix. File names are appended by plain concatenation, so it must end
        /// with a separator: "D:\Out\" + "a.txt" gives "D:\Out\a.txt".
        /// </summary>
        public string m_szRestoreRootPath;
        /// <summary>
        /// Tree node of the browsed folder. Its FullPath gives the source path, and its child Nodes
        /// are searched for the selected folder items.
        /// </summary>
        public BaseTreeNode m_node;
        /// <summary>
        /// Each selected item is cast to DDSListViewItem, and items whose m_bfe is null are
        /// skipped.
        /// </summary>
        public Telerik.WinControls.UI.ListViewSelectedItemCollection m_SelectedItems;

        public BrowserEngine m_BrowserEngine = null;

        System.Windows.Forms.Timer m_myTimer = new System.Windows.Forms.Timer();

        BackgroundWorker _bgWorker = new BackgroundWorker();
        System.Windows.Forms.Label StatusLabel;
        F2FPanelFX.TabPanelFX tabPanelFX1;
        /// <summary>
        /// Result applied when the worker finishes. It is Cancel until OnLoad sets OK, and it goes
        /// back to Cancel if the Cancel button is clicked.
        /// </summary>
        DialogResult _pendingDialogResult = DialogResult.Cancel;
        Telerik.WinControls.UI.RadButton radButtonCancel;
        Telerik.WinControls.UI.RadProgressBar radProgressBar;
        private System.ComponentModel.Container components;

        public Form1 m_MainForm;

        public string m_szTargetFilename;
        /// <summary>
        /// Set by the counting pass and used as the progress bar's Maximum.
        /// </summary>
        private int m_iTotalFilesToRestore;
        /// <summary>
        /// Running count during the restore pass. It is fed to the progress bar's Value1 before
        /// each file is sent.
        /// </summary>
        private int m_iFilesRestored;
        /// <summary>
        /// Once the user picks yes-to-all in the overwrite prompt, later folder files in this
        /// dialog are written without checking for an existing copy.
        /// </summary>
        private bool m_bReplaceYesToAll;
        private DDSClientPeerRemotingServices m_peerServices;
        /// <summary>
        /// Error text from the most recent failed restore, shown in the continue-or-abort box.
        /// </summary>
        private string m_szLastDDSError;



        /// <summary>
        /// Cancellation support must be enabled, or the Cancel button's CancelAsync call throws
        /// InvalidOperationException.
        /// </summary>
        public SFVARestoreProgressDlg(DDSClientPeerRemotingServices peerServices)
		{
			InitializeComponent();
            this.m_peerServices = peerServices;
            _bgWorker.WorkerSupportsCancellation = true;
            _bgWorker.DoWork += new DoWorkEventHandler(_bgWorker_DoWork);
            _bgWorker.RunWorkerCompleted += new System.ComponentModel.RunWorkerCompletedEventHandler(_bgWorker_RunWorkerCompleted);
        }

        /// <summary>
        /// Runs on the dialog's thread because RunWorkerAsync is called from OnLoad. An exception
        /// that escapes DoWork arrives in e.Error and is shown before the pending result closes the
        /// dialog.
        /// </summary>
        void _bgWorker_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            if (e.Error != null)
            {
                Telerik.WinControls.RadMessageBox.Show(this, e.Error.Message);
            }
            DialogResult = _pendingDialogResult;
        }

        /// <summary>
        /// The counting pass must finish before InitProgressBar so the bar's maximum is final. The
        /// restore pass runs only if counting returned true, so a bad path, a failed folder load or
        /// a cancel during counting restores nothing.
        /// </summary>
        void _bgWorker_DoWork(object sender, DoWorkEventArgs e)
        {
            bool bSuccess = DoRestore(m_szRestoreRootPath, m_node, m_SelectedItems, true);
            if (bSuccess)
            {
                InitProgressBar();
                bSuccess = DoRestore(m_szRestoreRootPath, m_node, m_SelectedItems, false);
            }
        }

        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            // Set before the worker starts, so a normal finish yields OK unless Cancel is clicked
            // in the meantime.
            _pendingDialogResult = DialogResult.OK;
            _bgWorker.RunWorkerAsync();
        }

        #region Launch/Term Threads

        /// <summary>
        /// Runs the same count-then-restore sequence on the calling thread, then sets DialogResult
        /// to Yes rather than the pending result.
        /// </summary>
        private void TimerEventProcessor(object myObject, EventArgs myEventArgs)
        { 
            m_myTimer.Stop();
            bool bSuccess = DoRestore(m_szRestoreRootPath, m_node, m_SelectedItems, true);
            if (bSuccess)
            {
                InitProgressBar();
                bSuccess = DoRestore(m_szRestoreRootPath, m_node, m_SelectedItems, false);
            }
            this.DialogResult = DialogResult.Yes;
        }
        #endregion

        /// <summary>
        /// Must run after the counting pass so Maximum holds the final m_iTotalFilesToRestore; from
        /// the worker thread it is marshalled to the dialog's thread, as SetProgressInfo is.
        /// </summary>
        private void InitProgressBar()
        {
            if (InvokeRequired)
            {
                this.Invoke((MethodInvoker)delegate
                {
                    InitProgressBar();
                });
                return;
            }
            radProgressBar.Maximum = m_iTotalFilesToRestore;
            radProgressBar.Minimum = 0;
            radProgressBar.Value1 = 0;
        }

        private bool DoRestore(string szRestoreRootPath, BaseTreeNode node, Telerik.WinControls.UI.ListViewSelectedItemCollection selectedListViewItems, bool bJustCount)
        {
            // Turns false only on cancellation or when the user declines to continue after a file
            // failure. A failing folder returns false directly instead.
            bool bContinue = true;

            //
            // NOTE: The tree to restore has to model EXACTLY that of the tree that was the source,
            // because we need this mapping to send the correct backup time to the remote backup service
            // for the ddag listing of files to restore.

            if (bJustCount)
            {
                // Each pass resets its own counter, so every run of the pair starts from zero.
                m_iTotalFilesToRestore = 0;
                SetProgressInfo("Preparing to restore files...", "", 0);
            }
            else
            {
                m_iFilesRestored = 0;
            }

            // A trailing separator is added so file names can be appended directly.
            string szOriginalFolderPath = node.FullPath + "\\";

            // Start the original path at the drive letter
            int iComputerNameSepPos = szOriginalFolderPath.IndexOf(":");
            // A colon at index 0, or no colon at all, leaves no drive letter before it, so the
            // restore fails at once.
            if (iComputerNameSepPos <= 0)
                return false; // something wrong here
            // Cuts back to the drive letter. For example, FullPath "PC\C:\Docs" gives
            // "PC\C:\Docs\"; the colon is at index 4, and Substring(3) yields "C:\Docs\".
            szOriginalFolderPath = szOriginalFolderPath.Substring(iComputerNameSepPos - 1);

            //
            // Validate and restore selected items
            //
            for (int iListViewItemToRestore = 0; iListViewItemToRestore != selectedListViewItems.Count; iListViewItemToRestore++)
            {
                // Any other item type makes this cast throw. Inside DoWork, that exception ends up
                // in RunWorkerCompleted's e.Error.
                DDSListViewItem myListViewItem = (DDSListViewItem)selectedListViewItems[iListViewItemToRestore];
                if (myListViewItem.m_bfe != null)
                {
                    if (myListViewItem.m_bfe.EntryType == BaseFolderEntry.enumEntryType.enFile)
                    {
                        //
                        // This is an individual file, so copy it to restored files directory
                        //
                        if (bJustCount)
                        {
                            // The counting pass only tallies the file; nothing is sent.
                            m_iTotalFilesToRestore++;
                        }
                        else
                        {
                            BaseFileFolderEntry bffe = (BaseFileFolderEntry)myListViewItem.m_bfe;

                            string szItemNameToRestore = "";
                            if (selectedListViewItems.Count == 1)
                            {
                                szItemNameToRestore = bffe.m_szName;
                            }
                            else
                            {
                                szItemNameToRestore = bffe.m_szName;
                            }

                            // Pre-increment, so the first file reports 1 on the bar.
                            SetProgressInfo(szItemNameToRestore, szRestoreRootPath, ++m_iFilesRestored);

                            // Top-level selected files go straight to the service, without the
                            // File.Exists overwrite check that RestoreFolder makes. Timestamps
                            // travel as tick-count strings.
                            if (!AskClientServiceToRestoreFile(	bffe.m_szHostDDSName,
                                                                szOriginalFolderPath + bffe.m_szName,
                                                                bffe.m_szBackupTime,
                                                                bffe.m_dtCreated.Ticks.ToString(),
                                                                bffe.m_dtLastModified.Ticks.ToString(),
                                                                bffe.m_lOriginalSize, 
                                                                szRestoreRootPath + szItemNameToRestore))
                            {
                                String szPathname = szRestoreRootPath + bffe.m_szName;
                                // Yes moves on to the next item. No ends the loop and returns
                                // false.
                                if (!ShowContinueFailFileRestoreBox(szPathname))
                                {
                                    // Abort the restore
                                    bContinue = false;
                                    break;
                                }
                                // Continue to try restoring other files
                            }
                        }
                        // Cancellation is polled only after each file item, in both passes, so
                        // Cancel takes effect between files rather than during one.
                        if (_bgWorker.CancellationPending)
                        {
                            bContinue = false;
                            break;
                        }
                    }
                    else
                    {
                        // folder
                        foreach (BaseTreeNode childnode in node.Nodes)
                        {
                            // Folder items are matched to child nodes by display text. Only the
                            // first match is restored, and a folder item with no matching node is
                            // passed over.
                            if (childnode.Text == myListViewItem.m_bfe.m_szName)
                            {
                                string childnodeOriginalFolderPath = node.FullPath + "\\" + myListViewItem.m_bfe.m_szName + "\\";
                                // The same cut index works because this path starts with the same
                                // node.FullPath prefix. For example, "PC\C:\Docs\Sub\" becomes
                                // "C:\Docs\Sub\".
                                childnodeOriginalFolderPath = childnodeOriginalFolderPath.Substring(iComputerNameSepPos - 1);
                                string childnodeTargetPath = szRestoreRootPath + myListViewItem.m_bfe.m_szName + "\\";

                                // A failure or cancel anywhere inside the folder stops the whole
                                // restore.
                                if (false == RestoreFolder(childnode, childnodeOriginalFolderPath, childnodeTargetPath, bJustCount))
                                    return false;
                                break;
                            }
                        }
                    }
                }
            }

            return bContinue;

		} // DoRestore

        /// <summary>
        /// Loads the node's entries if needed, recurses into each child node, then handles this
        /// folder's own files. Both paths grow by one node text plus a separator per level, so the
        /// target tree mirrors the source tree.
        /// </summary>
        private bool RestoreFolder(BaseTreeNode baseTreeNodeFolder, string szOriginalFolderPath, string szTargetPath, bool bJustCount)
        {
            //
            // Make sure the node's FolderEntries are loaded
            //
            if (baseTreeNodeFolder.m_tnStatus == BaseTreeNode.TreeNodeStatus.tnsEmpty)
            {
                // A wait cursor is shown while the main form loads the folder's entries.
                System.Windows.Forms.Cursor.Current = System.Windows.Forms.Cursors.WaitCursor;
                m_MainForm.PopulateTreeNodes(baseTreeNodeFolder);
                System.Windows.Forms.Cursor.Current = System.Windows.Forms.Cursors.Default;
            }

            // A node still empty after populating means its entries could not be loaded.
            // Trace.Assert signals this, and the folder is treated as failed.
            if (baseTreeNodeFolder.m_tnStatus == BaseTreeNode.TreeNodeStatus.tnsEmpty)
            {
                Trace.Assert(false);
                return false;
            }

            //
            // RESTORE Children first
            //

            foreach (BaseTreeNode childnode in baseTreeNodeFolder.Nodes)
            {
                // Child paths use the tree node text, so the remote path and the target path
                // follow the same names.
                string childnodeOriginalFolderPath = szOriginalFolderPath + childnode.Text + "\\";
                string childnodeTargetPath = szTargetPath + childnode.Text + "\\";
                if (false == RestoreFolder(childnode, childnodeOriginalFolderPath, childnodeTargetPath, bJustCount))
                    return false;
            }

            //
            // RESTORE Files
            //
            if (bJustCount)
            {
                // Counting pass only; the status shows which folder is being scanned.
                SetProgressInfo("Scanning " + szOriginalFolderPath, "", 0);
            }

            bool bStatus = true;
            for (int i = 0; i != baseTreeNodeFolder.m_alFolderContents.Count; i++)
            {
                BaseFolderEntry bfeTest = (BaseFolderEntry)baseTreeNodeFolder.m_alFolderContents[i];
                if (bfeTest.EntryType == BaseFolderEntry.enumEntryType.enFile)
                {
                    //
                    // Restore single file, get filesize from ffe, not the file
                    //
                    if (bJustCount)
                    {
                        m_iTotalFilesToRestore++;
                    }
                    else
                    {
                        BaseFileFolderEntry bffe = (BaseFileFolderEntry)bfeTest;
                        // The counter advances before the overwrite prompt, so a file the user
                        // skips still moves the bar.
                        SetProgressInfo(bffe.m_szName, szTargetPath, ++m_iFilesRestored); // Thread unsafe but this is innocuous, no locking required

                        if (false == m_bReplaceYesToAll)
                        {
                            string szExistingPathname = szTargetPath + bffe.m_szName;
                            if (File.Exists(szExistingPathname))
                            {
                                bool bYesToAll;
                                // Marshalled to the dialog's thread; the worker waits until the
                                // user answers.
                                DialogResult ret =	ShowFileOverwriteDialog(bffe,
                                                                            szExistingPathname,
                                                                            out bYesToAll);
                                // Cancel stops this folder with false, which unwinds up to
                                // DoRestore. No skips only this file. Yes may switch on
                                // yes-to-all. Any other result falls through to the restore.
                                if (ret == DialogResult.Cancel)
                                {
                                    bStatus = false; // Abort restore
                                    break;
                                }
                                else
                                if (ret == DialogResult.No)
                                {
                                    continue;
                                }
                                else
                                if (ret == DialogResult.Yes)
                                {
                                    m_bReplaceYesToAll = bYesToAll;
                                }
                            }
                        }

                        bStatus = AskClientServiceToRestoreFile(
                            bffe.m_szHostDDSName,
                            szOriginalFolderPath + bffe.m_szName,
                            bffe.m_szBackupTime,
                            bffe.m_dtCreated.Ticks.ToString(),
                            bffe.m_dtLastModified.Ticks.ToString(),
                            bffe.m_lOriginalSize,
                            szTargetPath + bffe.m_szName);
                        if (!bStatus)
                        {
                            String szPathname = szTargetPath + bffe.m_szName;
                            // Yes resets the status to true and carries on. No breaks with false,
                            // which each parent call passes up.
                            bool bContinue = ShowContinueFailFileRestoreBox(szPathname);
                            if (!bContinue)
                            {
                                break;
                            }
                            else
                            {
                                bStatus = true;
                            }
                        }
                    }
                    // Checked after every file entry, including entries of the counting pass.
                    if (_bgWorker.CancellationPending)
                    {
                        bStatus = false;
                        break;
                    }
                }
            } // for

            return bStatus;
        } // RestoreFolder

        /// <summary>
        /// C# forbids out parameters inside anonymous methods, so the delegate writes to locals,
        /// which are copied out after Invoke returns. Invoke blocks the worker until the overwrite
        /// dialog closes.
        /// </summary>
        DialogResult ShowFileOverwriteDialog(BaseFileFolderEntry pffe,
                                             string szExistingPathname,
                                             out bool yesToAll)
        {
            if (InvokeRequired)
            {
                DialogResult ret = DialogResult.Cancel;
                bool yesToAllOK = false;
                this.Invoke((MethodInvoker)delegate
                {
                    ret = ShowFileOverwriteDialogThreadUnsafe(	pffe,
                                                                szExistingPathname,
                                                                out yesToAllOK);
                });
                yesToAll = yesToAllOK;
                return ret;
            }
            else
            {
                return ShowFileOverwriteDialogThreadUnsafe(	pffe,
                                                            szExistingPathname,
                                                            out yesToAll);
            }
        }

        DialogResult ShowFileOverwriteDialogThreadUnsafe(BaseFileFolderEntry pffe,
                                                         string szExistingPathname,
                                                         out bool yesToAll)
        {
            // Cancel is the default. If showing the dialog throws, the exception is logged and
            // Cancel is returned, which RestoreFolder treats as an abort.
            DialogResult ret = DialogResult.Cancel;
            SFVAFileOverwriteDlg overwriteDlg = new SFVAFileOverwriteDlg();
            yesToAll = false;

            try
            {
                overwriteDlg.m_szFilename = pffe.m_szName;
                overwriteDlg.m_NewFileFolderEntry = pffe;
                overwriteDlg.m_szExistingFilePathname = szExistingPathname;

                ret = overwriteDlg.ShowDialog();
                // Read before the finally block disposes the dialog.
                yesToAll = overwriteDlg.m_bYesToAll;

            }
            catch (Exception ex)
            {
                DDSErrorLib.LBLogger logger = new DDSErrorLib.LBLogger("ShowFileOverwriteDialog");
                logger.LogException(ex);
            }
            finally
            {
                overwriteDlg.Dispose();
            }

            return ret;
        }

        /// <summary>
        /// On the worker thread it re-enters itself through Invoke. There InvokeRequired is false,
        /// so the box is shown on the dialog's thread.
        /// </summary>
        bool ShowContinueFailFileRestoreBox(string szPathname)
        {
            if (InvokeRequired)
            {
                bool ret = false;
                this.Invoke((MethodInvoker)delegate
                {
                    ret = ShowContinueFailFileRestoreBox(szPathname);
                });
                return ret;
            }
            else
            {
                return ShowContinueFailFileRestoreBoxThreadUnsafe(szPathname);
            }
        }

        bool ShowContinueFailFileRestoreBoxThreadUnsafe(string szPathname)
        {
            string szMsg = "An error occurred whilst restoring the file:\n\n";
            szMsg += szPathname + "\n\n";
            // Stays null until some file has failed.
            if (m_szLastDDSError != null)
            {
                szMsg += m_szLastDDSError;
            }
            szMsg += "\n\nContinue restoring files?";
            string szCaption = "Restore error";
            MessageBoxButtons buttons = MessageBoxButtons.YesNo;
            DialogResult result = Telerik.WinControls.RadMessageBox.Show(   this,
                                                                            szMsg,
                                                                            szCaption,
                                                                            buttons,
                                                                            Telerik.WinControls.RadMessageIcon.Error,
                                                                            MessageBoxDefaultButton.Button1);
            // Any answer other than Yes means stop restoring.
            return (result == DialogResult.Yes);
        }



        /// <summary>
        /// Invoke blocks the worker until the label and bar are updated. Both passes report through
        /// here.
        /// </summary>
        void SetProgressInfo(string szFile, string szToPath, int iItemNumber)
        {
            if (InvokeRequired)
            {
                this.Invoke((MethodInvoker)delegate
                {
                    SetProgressInfoThreadUnsafe(szFile, szToPath, iItemNumber);
                });
            }
            else
            {
                SetProgressInfoThreadUnsafe(szFile, szToPath, iItemNumber);
            }
        }

        void SetProgressInfoThreadUnsafe(string szFile, string szToPath, int iItemNumber)
        {
            StatusLabel.Text = szFile;
            // Counting-pass calls pass "", so the label shows a single line.
            if (szToPath != "")
            {
                StatusLabel.Text += "\nto " + szToPath;
            }
            // Counting-pass calls pass 0, keeping the bar at its start.
            radProgressBar.Value1 = iItemNumber;
        }

        public bool AskClientServiceToRestoreFile(String szDDSIP, String szFullDDSPathname, String szBackupDate, String szCreatedTicks, String szLastModifiedTicks, long fileSizeBytes, String szTargetPathname)
        {
            bool bStatus = false;
            String ddsError;
            // The remote path is the backup set name, a separator, then the drive-rooted source
            // path, for example "Set1\C:\Docs\a.txt".
            bStatus = m_BrowserEngine.RestoreRemoteFile(m_peerServices,
                                                        m_szBackupSetName + "\\" + szFullDDSPathname, 
                                                        szBackupDate, 
                                                        szCreatedTicks,
                                                        szLastModifiedTicks,
                                                        fileSizeBytes,
                                                        szTargetPathname,
                                                        false,
                                                        out ddsError );
            if (!bStatus)
            {
                // A null error text is replaced, so the failure box always has a reason to show.
                if (ddsError == null)
                {
                    ddsError = "Error - General Error";
                }
                m_szLastDDSError = ddsError;
            }

            return bStatus;
        }

        #region Boiler Plate Code
        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        protected override void Dispose( bool disposing )
		{
			if( disposing && components != null )
			{
				components.Dispose();
			}
			base.Dispose( disposing );
		}

		#region Windows Form Designer generated code
		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(SFVARestoreProgressDlg));
            this.StatusLabel = new System.Windows.Forms.Label();
            this.tabPanelFX1 = new F2FPanelFX.TabPanelFX();
            this.radButtonCancel = new Telerik.WinControls.UI.RadButton();
            this.radProgressBar = new Telerik.WinControls.UI.RadProgressBar();
            this.tabPanelFX1.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.radButtonCancel)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.radProgressBar)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this)).BeginInit();
            this.SuspendLayout();
            // 
            // StatusLabel
            // 
            this.StatusLabel.BackColor = System.Drawing.Color.Transparent;
            this.StatusLabel.Location = new System.Drawing.Point(24, 46);
            this.StatusLabel.Name = "StatusLabel";
            this.StatusLabel.Size = new System.Drawing.Size(384, 46);
            this.StatusLabel.TabIndex = 5;
            // 
            // tabPanelFX1
            // 
            this.tabPanelFX1.Body = "";
            this.tabPanelFX1.BodyBorderWidth = 16;
            this.tabPanelFX1.BorderAlpha = ((byte)(255));
            this.tabPanelFX1.BorderColor = System.Drawing.Color.FromArgb(((int)(((byte)(0)))), ((int)(((byte)(122)))), ((int)(((byte)(204)))));
            this.tabPanelFX1.BorderWidth = 1;
            this.tabPanelFX1.Controls.Add(this.radProgressBar);
            this.tabPanelFX1.Controls.Add(this.radButtonCancel);
            this.tabPanelFX1.Controls.Add(this.StatusLabel);
            this.tabPanelFX1.Dock = System.Windows.Forms.DockStyle.Fill;
            this.tabPanelFX1.FillAlpha = ((byte)(255));
            this.tabPanelFX1.FillColor = System.Drawing.Color.White;
            this.tabPanelFX1.Icon = ((System.Drawing.Bitmap)(resources.GetObject("tabPanelFX1.Icon")));
            this.tabPanelFX1.Location = new System.Drawing.Point(0, 0);
            this.tabPanelFX1.Name = "tabPanelFX1";
            this.tabPanelFX1.ShowBottomBorder = true;
            this.tabPanelFX1.Size = new System.Drawing.Size(426, 153);
            this.tabPanelFX1.TabIndex = 6;
            this.tabPanelFX1.Title = "Restore Progress";
            this.tabPanelFX1.TitleBarHeight = 20;
            // 
            // radButtonCancel
            // 
            this.radButtonCancel.Location = new System.Drawing.Point(339, 114);
            this.radButtonCancel.Name = "radButtonCancel";
            this.radButtonCancel.Size = new System.Drawing.Size(75, 27);
            this.radButtonCancel.TabIndex = 6;
            this.radButtonCancel.Text = "Cancel";
            this.radButtonCancel.Click += new System.EventHandler(this.radButtonCancel_Click);
            // 
            // radProgressBar
            // 
            this.radProgressBar.Location = new System.Drawing.Point(24, 121);
            this.radProgressBar.Name = "radProgressBar";
            this.radProgressBar.Size = new System.Drawing.Size(304, 12);
            this.radProgressBar.TabIndex = 7;
            // 
            // SFVARestoreProgressDlg
            // 
            this.AutoScaleBaseSize = new System.Drawing.Size(5, 15);
            this.ClientSize = new System.Drawing.Size(426, 153);
            this.ControlBox = false;
            this.Controls.Add(this.tabPanelFX1);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "SFVARestoreProgressDlg";
            this.RootElement.ApplyShapeToControl = true;
            this.ShowInTaskbar = false;
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            this.Text = "Restoring...";
            this.tabPanelFX1.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)(this.radButtonCancel)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.radProgressBar)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this)).EndInit();
            this.ResumeLayout(false);

		}

		#endregion

        /// <summary>
        /// Does not close the dialog itself. The worker sees CancellationPending after its current
        /// file and returns, and RunWorkerCompleted then applies Cancel.
        /// </summary>
        private void radButtonCancel_Click(object sender, EventArgs e)
        {
            _pendingDialogResult = DialogResult.Cancel;
            _bgWorker.CancelAsync();
        }


        #endregion
    } // class
} // namespace
