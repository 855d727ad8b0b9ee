/*
 * Builds its prompt in OnLoad from three public fields the caller sets before showing the form.
 * The choice comes back only through DialogResult and m_bYesToAll, since every button closes the
 * dialog through its own DialogResult.
 */
using System;
using System.Windows.Forms;

using DDSClientServices;

namespace ShellFileVersionsApp
{
	/// <summary>
	/// Asks whether a file that already exists in the restore folder is to be replaced: Yes, Yes to all (Yes with
	/// m_bYesToAll set), No (skip this file) or Cancel (stop the restore).
	/// </summary>
	public class SFVAFileOverwriteDlg : Telerik.WinControls.UI.RadForm
	{
		/// <summary>
		/// These are read only in OnLoad, so they must be set before ShowDialog; a null
		/// m_NewFileFolderEntry throws there.
		/// </summary>
		public string m_szFilename;
		public BaseFileFolderEntry m_NewFileFolderEntry;
		public string m_szExistingFilePathname;
		public bool m_bYesToAll = false;

		System.Windows.Forms.Label MessageLabel;
		Telerik.WinControls.UI.RadButton radButtonYes;
		Telerik.WinControls.UI.RadButton radButtonYesToAll;
		Telerik.WinControls.UI.RadButton radButtonNo;
		Telerik.WinControls.UI.RadButton radButtonCancel;

		public SFVAFileOverwriteDlg()
		{
			InitializeComponent();
		}

		protected override void OnLoad(EventArgs e)
		{
			base.OnLoad(e);
			MessageLabel.Text = "The file " + m_szFilename + " already exists:\n\n" + m_szExistingFilePathname +
				"\n\nReplace it with the version backed up " + m_NewFileFolderEntry.m_szBackupTime +
				" (" + m_NewFileFolderEntry.m_lOriginalSize.ToString("N0") + " bytes)?";
		}

		private void radButtonYesToAll_Click(object sender, EventArgs e)
		{
			// The designer gives this button DialogResult.Yes, so the caller sees Yes for both Yes
			// buttons and tells them apart by this flag.
			m_bYesToAll = true;
		}

		#region Windows Form Designer generated code
		private void InitializeComponent()
		{
			this.MessageLabel = new System.Windows.Forms.Label();
			this.radButtonYes = new Telerik.WinControls.UI.RadButton();
			this.radButtonYesToAll = new Telerik.WinControls.UI.RadButton();
			this.radButtonNo = new Telerik.WinControls.UI.RadButton();
			this.radButtonCancel = new Telerik.WinControls.UI.RadButton();
			((System.ComponentModel.ISupportInitialize)(this.radButtonYes)).BeginInit();
			((System.ComponentModel.ISupportInitialize)(this.radButtonYesToAll)).BeginInit();
			((System.ComponentModel.ISupportInitialize)(this.radButtonNo)).BeginInit();
			((System.ComponentModel.ISupportInitialize)(this.radButtonCancel)).BeginInit();
			((System.ComponentModel.ISupportInitialize)(this)).BeginInit();
			this.SuspendLayout();
			// 
			// MessageLabel
			// 
			this.MessageLabel.Location = new System.Drawing.Point(12, 12);
			this.MessageLabel.Name = "MessageLabel";
			this.MessageLabel.Size = new System.Drawing.Size(402, 96);
			this.MessageLabel.TabIndex = 0;
			// 
			// radButtonYes
			// 
			this.radButtonYes.DialogResult = System.Windows.Forms.DialogResult.Yes;
			this.radButtonYes.Location = new System.Drawing.Point(87, 114);
			this.radButtonYes.Name = "radButtonYes";
			this.radButtonYes.Size = new System.Drawing.Size(75, 27);
			this.radButtonYes.TabIndex = 1;
			this.radButtonYes.Text = "Yes";
			// 
			// radButtonYesToAll
			// 
			this.radButtonYesToAll.DialogResult = System.Windows.Forms.DialogResult.Yes;
			this.radButtonYesToAll.Location = new System.Drawing.Point(171, 114);
			this.radButtonYesToAll.Name = "radButtonYesToAll";
			this.radButtonYesToAll.Size = new System.Drawing.Size(75, 27);
			this.radButtonYesToAll.TabIndex = 2;
			this.radButtonYesToAll.Text = "Yes to all";
			this.radButtonYesToAll.Click += new System.EventHandler(this.radButtonYesToAll_Click);
			// 
			// radButtonNo
			// 
			this.radButtonNo.DialogResult = System.Windows.Forms.DialogResult.No;
			this.radButtonNo.Location = new System.Drawing.Point(255, 114);
			this.radButtonNo.Name = "radButtonNo";
			this.radButtonNo.Size = new System.Drawing.Size(75, 27);
			this.radButtonNo.TabIndex = 3;
			this.radButtonNo.Text = "No";
			// 
			// radButtonCancel
			// 
			this.radButtonCancel.DialogResult = System.Windows.Forms.DialogResult.Cancel;
			this.radButtonCancel.Location = new System.Drawing.Point(339, 114);
			this.radButtonCancel.Name = "radButtonCancel";
			this.radButtonCancel.Size = new System.Drawing.Size(75, 27);
			this.radButtonCancel.TabIndex = 4;
			this.radButtonCancel.Text = "Cancel";
			// 
			// SFVAFileOverwriteDlg
			// 
			this.CancelButton = this.radButtonCancel;
			this.ClientSize = new System.Drawing.Size(426, 153);
			this.Controls.Add(this.MessageLabel);
			this.Controls.Add(this.radButtonYes);
			this.Controls.Add(this.radButtonYesToAll);
			this.Controls.Add(this.radButtonNo);
			this.Controls.Add(this.radButtonCancel);
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
			this.MaximizeBox = false;
			this.MinimizeBox = false;
			this.Name = "SFVAFileOverwriteDlg";
			this.ShowInTaskbar = false;
			this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
			this.Text = "Confirm File Replace";
			((System.ComponentModel.ISupportInitialize)(this.radButtonYes)).EndInit();
			((System.ComponentModel.ISupportInitialize)(this.radButtonYesToAll)).EndInit();
			((System.ComponentModel.ISupportInitialize)(this.radButtonNo)).EndInit();
			((System.ComponentModel.ISupportInitialize)(this.radButtonCancel)).EndInit();
			((System.ComponentModel.ISupportInitialize)(this)).EndInit();
			this.ResumeLayout(false);
		}
		#endregion
	}
}
