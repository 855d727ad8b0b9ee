/*
 * Builds a fixed-size dialog whose public label callers fill with a summary; the OK button is the
 * accept button and closes the dialog with DialogResult.OK.
 */
using System.Drawing;
using System.Windows.Forms;

namespace RSRepoXFer
{
    /// <summary>
    /// Shows the summary of a finished (or aborted) backup.
    /// </summary>
    public class BackupFinishedForm : Telerik.WinControls.UI.RadForm
    {
        public Label SummaryInformationLabel;
        private Telerik.WinControls.UI.RadButton radButtonOK;

        public BackupFinishedForm()
        {
            InitializeComponent();
        }

        private void InitializeComponent()
        {
            SummaryInformationLabel = new Label();
            radButtonOK = new Telerik.WinControls.UI.RadButton();
            ((System.ComponentModel.ISupportInitialize)(radButtonOK)).BeginInit();
            SuspendLayout();
            // 
            // SummaryInformationLabel
            // 
            SummaryInformationLabel.Location = new Point(12, 12);
            SummaryInformationLabel.Name = "SummaryInformationLabel";
            SummaryInformationLabel.Size = new Size(336, 50);
            SummaryInformationLabel.TextAlign = ContentAlignment.MiddleCenter;
            // 
            // radButtonOK
            // 
            radButtonOK.DialogResult = DialogResult.OK;
            radButtonOK.Location = new Point(135, 70);
            radButtonOK.Name = "radButtonOK";
            radButtonOK.Size = new Size(90, 24);
            radButtonOK.Text = "OK";
            // 
            // BackupFinishedForm
            // 
            AcceptButton = radButtonOK;
            ClientSize = new Size(360, 106);
            Controls.Add(radButtonOK);
            Controls.Add(SummaryInformationLabel);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            Name = "BackupFinishedForm";
            ShowInTaskbar = false;
            Text = "Backup Finished";
            ((System.ComponentModel.ISupportInitialize)(radButtonOK)).EndInit();
            ResumeLayout(false);
        }
    }
}
