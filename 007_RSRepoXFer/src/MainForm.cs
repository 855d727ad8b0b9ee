/*
 * A WinForms backup tool copies a source folder tree to a destination folder using the Win32FUtils
 * long-path copier. The Start button handler checks that both folders exist and differ, that
 * neither is a UNC path, and that both drives report NTFS or ZFS. It then adds the \\?\ prefix,
 * compares the source size with the destination's free space, and may turn on NTFS compression at
 * the destination root. Finally it starts an asynchronous LXCopy whose events can fire off the UI
 * thread. Each event handler uses InvokeRequired and Invoke to forward to a *_ThreadUnsafe method,
 * which touches controls and dialogs only on the UI thread.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Drawing;
using System.Management;
using System.IO;
using System.Reflection;
using Win32FUtils;
using Telerik.WinControls.Themes;

namespace RSRepoXFer
{
    public class MainForm : Telerik.WinControls.UI.RadForm
    {

        /// <summary>
        /// Set by the canceled handler, cleared before each new copy and read when the copy
        /// completes to pick the summary text.
        /// </summary>
        private bool Aborted = false;       // if copy operation aborted

        #region Administration Context Pattern

        /// <summary>
        /// Win32 status codes as hexadecimal constants: 0x0 is success, 0x5 is access denied and
        /// 0x70 (112) is disk full.
        /// </summary>
        private class Win32ErrorCodes
        {
            public const UInt32 ERROR_SUCCESS = 0x0;
            public const UInt32 ERROR_DISK_FULL = 0x70;
            public const UInt32 ERROR_ACCESS_DENIED = 0x5;
        }

        #endregion

        #region WinForms Designer Stuff

        private System.ComponentModel.IContainer components;
        private FolderBrowserDialog SourceFolderBrowserDialog;
        private TextBox SelectedSourcePathTextBox;
        private FolderBrowserDialog DestinationFolderBrowserDialog;
        private TextBox BackupFolderLocationTextBox;
        private Label label1;
        private Label SourceFilesystemTypeLabel;
        private Label SelectedDestinationFilesystemTypeLabel;
        private Label label3;
        private VisualStudio2012LightTheme visualStudio2012LightTheme;
        private Telerik.WinControls.UI.RadButton radButtonSelectRepoSourceFolder;
        private Telerik.WinControls.UI.RadButton radButtonSelectBackupFolderLocation;
        private Telerik.WinControls.UI.RadButton radButtonStartRepoBackup;
        private Telerik.WinControls.UI.RadButton radButtonClose;

        #endregion


        /// <summary>
        /// These dialogs live as long as the main form and are reused for every backup.
        /// CalculationForm is the exception: it is disposed and replaced after each use, because a
        /// disposed form cannot be shown again.
        /// </summary>
        BackupFinishedForm FinishForm = new BackupFinishedForm();
        SkipOverwriteForm ConflictOptionsForm = new SkipOverwriteForm();
        CalcForm CalculationForm = new CalcForm();


        /// <summary>
        /// string to append to cancel text fter copy completed if user aborted
        /// </summary>
        string sAbortedText = "";


        public MainForm()
        {
            InitializeComponent();

            // The theme name is set application-wide through Telerik's resolution service, so
            // every Telerik form uses it.
            Telerik.WinControls.ThemeResolutionService.ApplicationThemeName = "VisualStudio2012Light";

            // The filesystem labels are blanked here and only get text once a backup start reads
            // the drive types.
            SourceFilesystemTypeLabel.Text = "";
            SelectedDestinationFilesystemTypeLabel.Text = "";
        }


        /// <summary>
        /// Wired to the source dialog's HelpRequest event in InitializeComponent; it has no body.
        /// </summary>
        private void SourceFolderBrowserDialog_HelpRequest(object sender, EventArgs e)
        {

        }


        /// <summary>
        /// test to see if path is UNC
        /// </summary>
        /// <param name="Path"></param>
        /// <returns></returns>
        private bool IsUNC(string Path)
        {

            // Only a leading double backslash counts: "\\server\share" gives true and "C:\data"
            // gives false.
            bool IsUNC = false;

            if (Path.StartsWith(@"\\"))
            {
                IsUNC = true;
            }


            return IsUNC;
        }



        /// <summary>
        /// Ensures destination root is NTFS-compressed to help with LongPath (MAX_PATH) errors.
        /// Safe to call multiple times.
        /// </summary>
        private UInt32 EnsureVolumeCompressionActive(string ddsRoot)
        {

            // This initial value is returned unless the WMI Compress call runs and replaces it
            // with that call's ReturnValue.
            UInt32 ReturnCode = Win32ErrorCodes.ERROR_ACCESS_DENIED;


            try
            {

                // Make sure the root exists before compressing/checking attributes
                if (!Directory.Exists(ddsRoot)) Directory.CreateDirectory(ddsRoot);

                // The Compressed attribute bit is read from the directory itself, not from the
                // volume.
                var di = new DirectoryInfo(ddsRoot);
                bool isCompressed = (di.Attributes & FileAttributes.Compressed) == FileAttributes.Compressed;


                // If already compressed, nothing to do.
                if (!isCompressed)
                {
                    // Apply compression via WMI (no P/Invoke needed)
                    string objPath = "Win32_Directory.Name=\"" + ddsRoot.Replace(@"\", @"\\") + "\"";

                    // The WMI object path needs doubled backslashes, so C:\Backup becomes
                    // Win32_Directory.Name="C:\\Backup".
                    using (var mo = new ManagementObject(objPath))
                    {
                        ManagementBaseObject outParams = mo.InvokeMethod("Compress", null, null);
                        ReturnCode = (UInt32)outParams.Properties["ReturnValue"].Value;
                    }
                }
            }
            catch (Exception)
            {
                // Ignore; we don't want UI to crash
            }


            // Any exception, such as a failed directory creation or WMI error, is swallowed and
            // the initial code is returned; the caller ignores the result.
            return ReturnCode;
        }



        /// <summary>
        /// Turns all four buttons off or on together. The copy disables them so no second copy can
        /// start and the form cannot be closed mid-copy; the completion handler turns them back on.
        /// </summary>
        private void EnableInterface(bool enable)
        {

            radButtonStartRepoBackup.Enabled = enable;
            radButtonClose.Enabled = enable;
            radButtonSelectRepoSourceFolder.Enabled = enable;
            radButtonSelectBackupFolderLocation.Enabled = enable;
        }

        #region copy events



        /// <summary>
        /// CALC PROMPT EVENT
        /// </summary>
        /// <param name="close"></param>
        private void Temp_EV_calcPrompt(bool close)
        {

            // Called from the copier's threads and also straight from the Start handler on the UI
            // thread, where InvokeRequired is false and the call goes through directly. Invoke is
            // synchronous, so the caller waits until the dialog has been shown or hidden.
            MethodInvoker ctxCalcPrompt = null;

            if (this.InvokeRequired)
            {
                // ctxCalcPrompt was just set to null, so this test is always true.
                if (ctxCalcPrompt == null)
                    ctxCalcPrompt =
                        delegate ()
                        {
                            CalcPrompt_ThreadUnsafe(close);
                        };

                this.Invoke(ctxCalcPrompt);
                return;
            }
            else
            {
                CalcPrompt_ThreadUnsafe(close);
            }
        }



        /// <summary>
        /// Must run on the UI thread. Show is modeless with this form as owner, so the caller keeps
        /// running while the dialog is up.
        /// </summary>
        private void CalcPrompt_ThreadUnsafe(bool close)
        {

            if (!close)
            {
                CalculationForm.StartPosition = FormStartPosition.CenterParent;
                CalculationForm.Show(this);
            }
            else
            {
                CalculationForm.Hide();
            }
        }




        /// <summary>
        /// COPY COMPLETE EVENT
        /// </summary>
        /// <param name="filescopied"></param>
        private void Temp_EV_copyComplete(List<Win32FUtils.LXCopy.ST_CopyFileDetails> filescopied)
        {

            // Same marshalling as the calc prompt: a copier thread blocks in Invoke until the
            // finish dialog is closed.
            MethodInvoker ctxCopyComplete = null;

            if (this.InvokeRequired)
            {
                if (ctxCopyComplete == null)
                    ctxCopyComplete =
                        delegate ()
                        {
                            CopyComplete_ThreadUnsafe(filescopied);
                        };

                this.Invoke(ctxCopyComplete);
                return;
            }
            else
            {
                CopyComplete_ThreadUnsafe(filescopied);
            }
        }



        /// <summary>
        /// thread safe update completion from threaded copy above
        /// </summary>
        /// <param name="filescopied"></param>
        private void CopyComplete_ThreadUnsafe(List<Win32FUtils.LXCopy.ST_CopyFileDetails> filescopied)
        {

            // If the canceled handler ran during this copy, the abort text replaces the normal
            // count.
            if (Aborted)
            {

                FinishForm.SummaryInformationLabel.Text = sAbortedText;
            }
            else
            {

                // With 3 items in the list this reads "Backup finished. Copied 3 files."
                FinishForm.SummaryInformationLabel.Text = "Backup finished. Copied " + filescopied.Count.ToString() + " files.";
            }

            // A fresh CalcForm is prepared here because the copier may have shown and hidden the
            // old one.
            CalculationForm.Dispose();
            CalculationForm = new CalcForm();


            FinishForm.StartPosition = FormStartPosition.CenterParent;
            // The finish dialog is modal, so the buttons are only re-enabled after the user
            // dismisses it.
            FinishForm.ShowDialog(this);
            EnableInterface(true);
        }



        /// <summary>
        /// SKIP PROMPT EVENT
        /// </summary>
        /// <param name="CO"></param>
        /// <param name="filename"></param>
        private void Temp_EV_skipPrompt(ref LXCopy.CopyOptions CO, string filename)
        {

            if (this.InvokeRequired)
            {

                // A ref parameter cannot be captured by an anonymous method, so the options are
                // copied to a local. Because Invoke waits for the delegate to finish, the edited
                // local can be written back to the caller's ref afterwards.
                Win32FUtils.LXCopy.CopyOptions COref = CO;
                this.Invoke((MethodInvoker)delegate ()
                {
                    COref = SkipPrompt_ThreadUnsafe(COref, filename);
                });
                CO = COref;
            }
            else
            {
                CO = SkipPrompt_ThreadUnsafe(CO, filename);
            }

        }



        private Win32FUtils.LXCopy.CopyOptions SkipPrompt_ThreadUnsafe(LXCopy.CopyOptions CO, string filename)
        {

            // The form's checkboxes are filled from the current options before showing. Whatever
            // the user leaves set is read back from the form's CO after the modal dialog closes.
            ConflictOptionsForm.CO = CO;
            ConflictOptionsForm.ConflictFilename = filename;
            ConflictOptionsForm.PopulateCheckBoxesFromCO();

            ConflictOptionsForm.StartPosition = FormStartPosition.CenterParent;
            ConflictOptionsForm.ShowDialog(this);

            return ConflictOptionsForm.CO;
        }


        /// <summary>
        /// COPY CANCELED EVENT
        /// </summary>
        /// <param name="filescopied"></param>
        private void Temp_EV_copyCanceled(List<LXCopy.ST_CopyFileDetails> filescopied)
        {
            // Only records state; the message is shown later by the completion handler. For
            // example, 42 files gives " Aborted by user 42 files copied."
            Aborted = true;
            sAbortedText = " Aborted by user " + filescopied.Count.ToString() + " files copied.";
        }

        #endregion


        private void MainForm_Load(object sender, EventArgs e)
        {

            
        }



        private void radButtonSelectRepoSourceFolder_Click(object sender, EventArgs e)
        {
            // The dialog result is not checked; the text box takes SelectedPath however the dialog
            // was closed.
            SourceFolderBrowserDialog.ShowDialog();

            SelectedSourcePathTextBox.Text = SourceFolderBrowserDialog.SelectedPath;
        }



        private void radButtonSelectBackupFolderLocation_Click(object sender, EventArgs e)
        {
            // Same pattern as the source picker, filling the read-only destination box.
            DestinationFolderBrowserDialog.ShowDialog();

            BackupFolderLocationTextBox.Text = DestinationFolderBrowserDialog.SelectedPath;
        }

        #region Backup Start



        /// <summary>
        /// Starts the backup process action
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void radButtonStartRepoBackup_Click(object sender, EventArgs e)
        {

            // check the path
            if (Directory.Exists(SelectedSourcePathTextBox.Text))
            {

                // target exists
                if (Directory.Exists(BackupFolderLocationTextBox.Text))
                {

                    // source and target are same check
                    string sSo = SelectedSourcePathTextBox.Text.ToLower().Trim();
                    // Comparison ignores case and surrounding spaces, so "C:\Repo" and "c:\repo "
                    // count as the same folder.
                    string sTa = BackupFolderLocationTextBox.Text.ToLower().Trim();
                    if (sSo != sTa)
                    {

                        string sSr = SelectedSourcePathTextBox.Text;
                        // These are the raw paths. The UNC tests below must run before the \\?\
                        // prefix is added, because afterwards every path would start with two
                        // backslashes.
                        string sDe = BackupFolderLocationTextBox.Text;

                        // if UNCS dont support copy stream and security attribute
                        if (!IsUNC(sSr))
                        {

                            // verify dest is not unc
                            if (!IsUNC(sDe))
                            {


                                // check the source and target locations are either NTFS or ZFS

                                string sSrc = "";
                                string sDst = "";

                                // get Drive (eg C:)
                                string sDsr = sSr.Substring(0, 1);
                                // Only the first character is kept, so "D:\Backup" gives "D" for
                                // the filesystem lookup.
                                string sDde = sDe.Substring(0, 1);

                                // get drive filesystem type (NTFS, CDFS, ZFS, etc)
                                Win32FUtils.Win32FolderAndFiles.GetFileSystemName(sDsr, out sSrc);
                                SourceFilesystemTypeLabel.Text = sSrc;

                                Win32FUtils.Win32FolderAndFiles.GetFileSystemName(sDde, out sDst);
                                // The labels show the detected types even when the check below
                                // rejects them.
                                SelectedDestinationFilesystemTypeLabel.Text = sDst;


                                // verify drive type bits to confirm NTFS or ZFS (WINDOWS REQD FOR LONG NAMES)

                                if ((sSrc == "NTFS" || sSrc == "ZFS") && (sDst == "NTFS" || sDst == "ZFS"))
                                {

                                    // ZFS and NTFS supported long names - proceed with copy

                                    // convert to \\?\ format for supporting long names in win OSes to 32k chars

                                    sSr = @"\\?\" + sSr;
                                    // For example, "C:\Repo" becomes "\\?\C:\Repo", the Windows
                                    // extended-length form that lifts the MAX_PATH limit.
                                    sDe = @"\\?\" + sDe;

                                    Win32FolderAndFiles ddsDir = new Win32FolderAndFiles();         // folder obj
                                    UInt64 sourceTotalSizeBytes = 0;       // total size of selected folders
                                    // Both totals start at zero and are filled through out
                                    // parameters below, using the prefixed paths.
                                    UInt64 destinationFreespaceBytes = 0;       // free disk space on destination drive


                                    // start of calc free space on destination drive

                                    Temp_EV_calcPrompt(false);          // show calc dialog


                                    // drive free space

                                    Win32FolderAndFiles.DriveFreeBytes(sDe, out destinationFreespaceBytes);


                                    // calculate size of source folders

                                    ddsDir.GetDirectories(sSr, true, true, out sourceTotalSizeBytes);


                                    // we have source drive size (total size to be copied) and destination free space.
                                    // throw a hissy message box if not enough space.

                                    Temp_EV_calcPrompt(true);           // hide calc dialog


                                    // reclaim memory

                                    CalculationForm.Dispose();
                                    // The calc dialog is replaced before the copier can show it
                                    // again, since a disposed form cannot be reshown.
                                    CalculationForm = new CalcForm();


                                    bool proceed = false;
                                    // Strictly greater: free space exactly equal to the source
                                    // size still triggers the warning.
                                    if (destinationFreespaceBytes > sourceTotalSizeBytes)
                                    {
                                        // enough free space on destination drive, continue
                                        proceed = true;
                                    }
                                    else
                                    {

                                        // This branch only runs when free space is at most the
                                        // total, so the unsigned subtraction cannot wrap. With a
                                        // 5,000-byte source and 3,000 bytes free, the shortfall is
                                        // 2,000 bytes.
                                        UInt64 shortfall = sourceTotalSizeBytes - destinationFreespaceBytes;
                                        string message = "Destination drive may not have enough free space.\r\n\r\n"
                                            + "Required free drive space: " + sourceTotalSizeBytes.ToString("n0") + " bytes.\r\n"
                                            + "Current free free drive space: " + destinationFreespaceBytes.ToString("n0") + " bytes.\r\n"
                                            + "Shortfall: " + shortfall.ToString("n0") + " bytes.\r\n\r\n"
                                            + "Proceed with backup anyway?";

                                        // Answering No leaves proceed false, so nothing is copied
                                        // and the interface stays enabled.
                                        DialogResult drPrompt = System.Windows.Forms.MessageBox.Show(this, message, "Warning: Not Enough Disk Space", MessageBoxButtons.YesNo, MessageBoxIcon.Error);

                                        if (drPrompt == System.Windows.Forms.DialogResult.Yes)
                                        {
                                            // ok to proceed anyway, let user decide
                                            proceed = true;
                                        }

                                    }



                                    if (proceed)
                                    {

                                        // Compression is attempted only for an NTFS destination.
                                        // It is given the unprefixed text-box path, not the \\?\
                                        // form.
                                        if (sDst == "NTFS")
                                        {
                                            EnsureVolumeCompressionActive(BackupFolderLocationTextBox.Text);
                                        }


                                        // continue with file copy
                                        EnableInterface(false);
                                        // Cleared so a cancel from an earlier run does not change
                                        // this run's summary.
                                        Aborted = false;

                                        // setup the copy process
                                        LXCopy lxc = new LXCopy(sSr, sDe);

                                        // SUPPORT SYNC/BLOCK MODE IF SO DESIRED using new synchronization design
                                        LongXCopy.LTreeXCopy lc = new LongXCopy.LTreeXCopy();
                                        // The form is passed to the tree copier as its
                                        // synchronization object.
                                        lc.SynchronizationObject = this;


                                        // attach events
                                        lxc.EV_copyComplete += Temp_EV_copyComplete;      // completed
                                        // A new LXCopy is built on every start, so handlers attach
                                        // to a fresh instance and do not stack up across runs.
                                        lxc.EV_copyCanceled += Temp_EV_copyCanceled;      // user hit Cancel
                                        lxc.EV_skipPrompt += Temp_EV_skipPrompt;
                                        lxc.EV_calcPrompt += Temp_EV_calcPrompt;

                                        // start process
                                        lxc.CopyAsync(lc);

                                    }
                                }
                                else
                                {
                                    // Every rejection path only shows a message box and leaves the
                                    // buttons enabled for another attempt.
                                    System.Windows.Forms.MessageBox.Show(
                                        "Selected filesystems need to be NTFS or ZFS for long path support",
                                        "Wrong file system type",
                                        MessageBoxButtons.OK,
                                        MessageBoxIcon.Error
                                        );

                                }
                            }
                            else
                            {
                                System.Windows.Forms.MessageBox.Show(
                                "Selected backup folder can not be a UNC",
                                "Backup Folder UNC Error",
                                MessageBoxButtons.OK,
                                MessageBoxIcon.Error
                                );

                            }
                        }
                        else
                        {
                            System.Windows.Forms.MessageBox.Show(
                                "Selected source folder can not be a UNC",
                                "Source Folder UNC Error",
                                MessageBoxButtons.OK,
                                MessageBoxIcon.Error
                                );

                        }
                    }
                    else
                    {
                        System.Windows.Forms.MessageBox.Show(
                            "Selected source and backup folder are the smae",
                            "Folder Error",
                            MessageBoxButtons.OK,
                            MessageBoxIcon.Error
                            );

                    }

                }
                else
                {
                    System.Windows.Forms.MessageBox.Show(
                        "Selected backup folder does not exist",
                        "Backup Folder Error",
                        MessageBoxButtons.OK,
                        MessageBoxIcon.Error
                        );
                }
            }
            else
            {
                System.Windows.Forms.MessageBox.Show(
                    "Selected source folder does not exist",
                    "Source Folder Error",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Error
                    );
            }
        }


        #endregion



        private void radButtonClose_Click(object sender, EventArgs e)
        {
            this.Close();
        }

        #region WinForms Designer code





        /// <summary>
        /// Standard designer disposal: the component container is released only when disposing from
        /// managed code.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Designer-generated layout. BeginInit/EndInit and SuspendLayout/ResumeLayout bracket the
        /// setup so the Telerik buttons and the form apply their settings once. The path text boxes
        /// are read-only, so paths can only come from the folder dialogs.
        /// </summary>
        private void InitializeComponent()
        {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(MainForm));
            SourceFolderBrowserDialog = new FolderBrowserDialog();
            SelectedSourcePathTextBox = new TextBox();
            DestinationFolderBrowserDialog = new FolderBrowserDialog();
            BackupFolderLocationTextBox = new TextBox();
            label1 = new Label();
            SourceFilesystemTypeLabel = new Label();
            SelectedDestinationFilesystemTypeLabel = new Label();
            label3 = new Label();
            visualStudio2012LightTheme = new VisualStudio2012LightTheme();
            radButtonSelectRepoSourceFolder = new Telerik.WinControls.UI.RadButton();
            radButtonSelectBackupFolderLocation = new Telerik.WinControls.UI.RadButton();
            radButtonStartRepoBackup = new Telerik.WinControls.UI.RadButton();
            radButtonClose = new Telerik.WinControls.UI.RadButton();

            ((System.ComponentModel.ISupportInitialize)(radButtonSelectRepoSourceFolder)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(radButtonSelectBackupFolderLocation)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(radButtonStartRepoBackup)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(radButtonClose)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this)).BeginInit();
            SuspendLayout();

            // 
            // SourceFolderBrowserDialog

            // 
            SourceFolderBrowserDialog.HelpRequest += SourceFolderBrowserDialog_HelpRequest;
            // 
            // SelectedSourcePathTextBox

            // 
            SelectedSourcePathTextBox.Location = new Point(215, 37);
            SelectedSourcePathTextBox.Name = "SelectedSourcePathTextBox";
            SelectedSourcePathTextBox.ReadOnly = true;
            SelectedSourcePathTextBox.Size = new Size(329, 20);
            SelectedSourcePathTextBox.TabIndex = 1;
            // 
            // BackupFolderLocationTextBox

            // 
            BackupFolderLocationTextBox.Location = new Point(215, 106);
            BackupFolderLocationTextBox.Name = "BackupFolderLocationTextBox";
            BackupFolderLocationTextBox.ReadOnly = true;
            BackupFolderLocationTextBox.Size = new Size(329, 20);
            BackupFolderLocationTextBox.TabIndex = 3;
            // 
            // label1

            // 
            label1.AutoSize = true;
            label1.Location = new Point(13, 65);
            label1.Name = "label1";
            label1.Size = new Size(130, 13);
            label1.TabIndex = 6;
            label1.Text = "Source File System Type:";
            // 
            // SourceFilesystemTypeLabel

            // 
            SourceFilesystemTypeLabel.AutoSize = true;
            SourceFilesystemTypeLabel.Location = new Point(212, 65);
            SourceFilesystemTypeLabel.Name = "SourceFilesystemTypeLabel";
            SourceFilesystemTypeLabel.Size = new Size(68, 13);
            SourceFilesystemTypeLabel.TabIndex = 7;
            SourceFilesystemTypeLabel.Text = "Source Type";
            // 
            // SelectedDestinationFilesystemTypeLabel

            // 
            SelectedDestinationFilesystemTypeLabel.AutoSize = true;
            SelectedDestinationFilesystemTypeLabel.Location = new Point(212, 138);
            SelectedDestinationFilesystemTypeLabel.Name = "SelectedDestinationFilesystemTypeLabel";
            SelectedDestinationFilesystemTypeLabel.Size = new Size(56, 13);
            SelectedDestinationFilesystemTypeLabel.TabIndex = 9;
            SelectedDestinationFilesystemTypeLabel.Text = "Dest Type";
            // 
            // label3

            // 
            label3.AutoSize = true;
            label3.Location = new Point(13, 138);
            label3.Name = "label3";
            label3.Size = new Size(155, 13);
            label3.TabIndex = 8;
            label3.Text = "Destination File System Type:";
            // 
            // radButtonSelectRepoSourceFolder

            // 
            radButtonSelectRepoSourceFolder.Location = new Point(11, 36);
            radButtonSelectRepoSourceFolder.Name = "radButtonSelectRepoSourceFolder";
            radButtonSelectRepoSourceFolder.Size = new Size(187, 24);
            radButtonSelectRepoSourceFolder.TabIndex = 10;
            radButtonSelectRepoSourceFolder.Text = "Select Repository Source Folder";
            radButtonSelectRepoSourceFolder.Click += radButtonSelectRepoSourceFolder_Click;
            // 
            // radButtonSelectBackupFolderLocation

            // 
            radButtonSelectBackupFolderLocation.Location = new Point(11, 105);
            radButtonSelectBackupFolderLocation.Name = "radButtonSelectBackupFolderLocation";
            radButtonSelectBackupFolderLocation.Size = new Size(187, 24);
            radButtonSelectBackupFolderLocation.TabIndex = 11;
            radButtonSelectBackupFolderLocation.Text = "Select Backup Folder Location";
            radButtonSelectBackupFolderLocation.Click += radButtonSelectBackupFolderLocation_Click;
            // 
            // radButtonStartRepoBackup

            // 
            radButtonStartRepoBackup.Location = new Point(11, 197);
            radButtonStartRepoBackup.Name = "radButtonStartRepoBackup";
            radButtonStartRepoBackup.Size = new Size(187, 24);
            radButtonStartRepoBackup.TabIndex = 12;
            radButtonStartRepoBackup.Text = "Start Repository Backup";
            radButtonStartRepoBackup.Click += radButtonStartRepoBackup_Click;
            // 
            // radButtonClose

            // 
            radButtonClose.Location = new Point(434, 197);
            radButtonClose.Name = "radButtonClose";
            radButtonClose.Size = new Size(110, 24);
            radButtonClose.TabIndex = 13;
            radButtonClose.Text = "Close";
            radButtonClose.Click += radButtonClose_Click;
            // 
            // MainForm

            // 
            AutoScaleDimensions = new SizeF(6F, 13F);
            AutoScaleMode = AutoScaleMode.Font;
            ClientSize = new Size(557, 237);
            Controls.Add(radButtonClose);
            Controls.Add(radButtonStartRepoBackup);
            Controls.Add(radButtonSelectBackupFolderLocation);
            Controls.Add(radButtonSelectRepoSourceFolder);
            Controls.Add(SelectedDestinationFilesystemTypeLabel);
            Controls.Add(label3);
            Controls.Add(SourceFilesystemTypeLabel);
            Controls.Add(label1);
            Controls.Add(BackupFolderLocationTextBox);
            Controls.Add(SelectedSourcePathTextBox);
            Cursor = Cursors.Default;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            Icon = (Icon)resources.GetObject("$this.Icon");
            MaximizeBox = false;
            MinimizeBox = false;
            Name = "MainForm";
            RootElement.ApplyShapeToControl = true;

            Text = "ObnoTra Repository Backup Tool";

            Load += MainForm_Load;

            ((System.ComponentModel.ISupportInitialize)(radButtonSelectRepoSourceFolder)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(radButtonSelectBackupFolderLocation)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(radButtonStartRepoBackup)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(radButtonClose)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this)).EndInit();
            ResumeLayout(false);
            PerformLayout();
        }


        #endregion

    }
}
