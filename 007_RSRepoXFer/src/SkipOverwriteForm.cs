/*
 * Lets the user settle one destination-file conflict. The caller sets CO and ConflictFilename,
 * calls PopulateCheckBoxesFromCO so the check box mirrors CO.ApplyToAll, then shows the form. All
 * three buttons share radButton_Click, which writes the answer back into CO and closes the form.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using Win32FUtils;

namespace RSRepoXFer
{
    /// <summary>
    /// Asks what to do with a file that already exists at the destination: skip it, overwrite it
    /// (for this file or all remaining ones) or cancel the copy. The answer is left in CO.
    /// </summary>
    public class SkipOverwriteForm : Telerik.WinControls.UI.RadForm
    {
        public LXCopy.CopyOptions CO;

        private Label label1;
        private Label ConflictFilenameLabel;
        private CheckBox ApplyToAllCheckBox;
        private Telerik.WinControls.UI.RadButton radButtonSkip;
        private Telerik.WinControls.UI.RadButton radButtonOverwrite;
        private Telerik.WinControls.UI.RadButton radButtonCancel;

        public SkipOverwriteForm()
        {
            InitializeComponent();
        }

        public string ConflictFilename
        {
            set { ConflictFilenameLabel.Text = value; }
        }

        public void PopulateCheckBoxesFromCO()
        {
            ApplyToAllCheckBox.Checked = CO.ApplyToAll;
        }

        /// <summary>
        /// Skip leaves Overwrite and Cancel both false; ApplyToAll is taken from the check box for
        /// every button, Cancel included.
        /// </summary>
        private void radButton_Click(object sender, EventArgs e)
        {
            CO.Overwrite = sender == radButtonOverwrite;
            CO.ApplyToAll = ApplyToAllCheckBox.Checked;
            CO.Cancel = sender == radButtonCancel;
            Close();
        }

        private void InitializeComponent()
        {
            label1 = new Label();
            ConflictFilenameLabel = new Label();
            ApplyToAllCheckBox = new CheckBox();
            radButtonSkip = new Telerik.WinControls.UI.RadButton();
            radButtonOverwrite = new Telerik.WinControls.UI.RadButton();
            radButtonCancel = new Telerik.WinControls.UI.RadButton();
            ((System.ComponentModel.ISupportInitialize)(radButtonSkip)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(radButtonOverwrite)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(radButtonCancel)).BeginInit();
            SuspendLayout();
            // 
            // label1
            // 
            label1.AutoSize = true;
            label1.Location = new Point(12, 12);
            label1.Name = "label1";
            label1.Text = "This file already exists in the backup folder:";
            // 
            // ConflictFilenameLabel
            // 
            ConflictFilenameLabel.Location = new Point(12, 34);
            ConflictFilenameLabel.Name = "ConflictFilenameLabel";
            ConflictFilenameLabel.Size = new Size(396, 36);
            // 
            // ApplyToAllCheckBox
            // 
            ApplyToAllCheckBox.AutoSize = true;
            ApplyToAllCheckBox.Location = new Point(15, 76);
            ApplyToAllCheckBox.Name = "ApplyToAllCheckBox";
            ApplyToAllCheckBox.Text = "Do this for all remaining files that already exist";
            // 
            // radButtonSkip
            // 
            radButtonSkip.Location = new Point(112, 108);
            radButtonSkip.Name = "radButtonSkip";
            radButtonSkip.Size = new Size(90, 24);
            radButtonSkip.Text = "Skip";
            radButtonSkip.Click += radButton_Click;
            // 
            // radButtonOverwrite
            // 
            radButtonOverwrite.Location = new Point(215, 108);
            radButtonOverwrite.Name = "radButtonOverwrite";
            radButtonOverwrite.Size = new Size(90, 24);
            radButtonOverwrite.Text = "Overwrite";
            radButtonOverwrite.Click += radButton_Click;
            // 
            // radButtonCancel
            // 
            radButtonCancel.Location = new Point(318, 108);
            radButtonCancel.Name = "radButtonCancel";
            radButtonCancel.Size = new Size(90, 24);
            radButtonCancel.Text = "Cancel";
            radButtonCancel.Click += radButton_Click;
            // 
            // SkipOverwriteForm
            // 
            ClientSize = new Size(420, 144);
            Controls.Add(radButtonCancel);
            Controls.Add(radButtonOverwrite);
            Controls.Add(radButtonSkip);
            Controls.Add(ApplyToAllCheckBox);
            Controls.Add(ConflictFilenameLabel);
            Controls.Add(label1);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            Name = "SkipOverwriteForm";
            ShowInTaskbar = false;
            Text = "File Already Exists";
            ((System.ComponentModel.ISupportInitialize)(radButtonSkip)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(radButtonOverwrite)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(radButtonCancel)).EndInit();
            ResumeLayout(false);
            PerformLayout();
        }
    }
}
