/*
 * Browses a client's backups on the server and restores chosen entries. The constructor builds a
 * computer node that already holds its one backup set. Selecting a node whose status is tnsEmpty
 * makes PopulateTreeNodes fetch its entries once, keep them on the node and add child nodes for
 * its folders. Each selection then fills the list from the node's cached entries. Login happens in
 * OnLoad, and Restore hands the selected node, the selected items and the shared browser engine to
 * a progress dialog.
 */
using System;
using System.Collections;
using System.Collections.Specialized;
using System.Windows.Forms;

using DDSClientServices;

namespace ShellFileVersionsApp
{
	/// <summary>
	/// The backup browser: a tree of the computer, its backup set and the set's drives and folders, loaded from
	/// the backup server as they are browsed, the selected folder's entries (every stored version of its files),
	/// and the Restore command for the selected entries.
	/// </summary>
	public class Form1 : Telerik.WinControls.UI.RadForm
	{
		private System.Windows.Forms.TreeView treeView;
		private Telerik.WinControls.UI.RadListView radListView;
		private System.Windows.Forms.ColumnHeader columnHeaderName;
		private System.Windows.Forms.ColumnHeader columnHeaderType;
		private System.Windows.Forms.ColumnHeader columnHeaderBackupTime;
		private System.Windows.Forms.ColumnHeader columnHeaderModified;
		private System.Windows.Forms.ColumnHeader columnHeaderSize;
		private System.Windows.Forms.ImageList imageList;
		private System.Windows.Forms.Panel panelBottom;
		private System.Windows.Forms.Label StatusLabel;
		private Telerik.WinControls.UI.RadButton radButtonRestore;
		private System.Windows.Forms.FolderBrowserDialog folderBrowserDialog;
		private System.ComponentModel.IContainer components;

		ShellIconManager m_ShellIconManager = new ShellIconManager();
		BrowserEngine m_BrowserEngine = new BrowserEngine();
		DDSClientPeerRemotingServices m_peerServices;
		string m_szBackupSetName;

		/// <summary>
		/// settings: ServerAddress, ServerPort, ProductKey, and the ComputerName and BackupSetName to browse.
		/// </summary>
		public Form1(NameValueCollection settings)
		{
			InitializeComponent();
			// int.Parse throws if ServerPort is missing or not a whole number, so the form cannot
			// be built without it.
			m_peerServices = new DDSClientPeerRemotingServices(settings["ServerAddress"], int.Parse(settings["ServerPort"]), settings["ProductKey"]);
			m_szBackupSetName = settings["BackupSetName"];

			// The computer holds just the backup set; the set's drives and folders come from the server
			BaseTreeNode computerNode = new BaseTreeNode(settings["ComputerName"]);
			computerNode.m_alFolderContents.Add(new BaseFolderEntry(BaseFolderEntry.enumEntryType.enFolder, m_szBackupSetName));
			// Marked populated so that selecting the computer lists the set from this local entry
			// instead of asking the server.
			computerNode.m_tnStatus = BaseTreeNode.TreeNodeStatus.tnsPopulated;
			computerNode.Nodes.Add(new BaseTreeNode(m_szBackupSetName));
			treeView.Nodes.Add(computerNode);
			computerNode.Expand();
		}

		protected override void OnLoad(EventArgs e)
		{
			base.OnLoad(e);
			string szServer = m_peerServices.m_szServerAddress + ":" + m_peerServices.m_iServerPort;
			string szError;
			// A failed login is only reported in the status bar; the form stays open, and later
			// listing failures are reported per folder.
			if (m_BrowserEngine.Login(m_peerServices, out szError))
			{
				StatusLabel.Text = "Logged in to the backup server " + szServer;
			}
			else
			{
				StatusLabel.Text = "Unable to log in to the backup server " + szServer + ": " + szError;
			}
		}

		/// <summary>
		/// Loads the node's entries from the server and adds its folders as child nodes. When the server refuses,
		/// its error is shown and the node left empty. Runs on the UI thread.
		/// </summary>
		public void PopulateTreeNodes(BaseTreeNode node)
		{
			if (InvokeRequired)
			{
				// Invoke blocks the calling thread until the UI thread has run the call.
				Invoke(new Action<BaseTreeNode>(PopulateTreeNodes), node);
				return;
			}

			// The remote path is the node's path below the computer: "backup set\C:\folder"
			string szRemotePath = node.FullPath.Substring(node.FullPath.IndexOf('\\') + 1);
			ArrayList alFolderContents = new ArrayList();
			string szError;
			if (!m_BrowserEngine.GetFolderContents(m_peerServices, szRemotePath, alFolderContents, out szError))
			{
				// The node's status is not changed on failure, so the next selection of an empty
				// node tries again.
				StatusLabel.Text = "Unable to list " + szRemotePath + ": " + szError;
				return;
			}
			// Files are kept only in m_alFolderContents, where the list view reads them; folders
			// also become tree nodes.
			node.m_alFolderContents = alFolderContents;
			foreach (BaseFolderEntry bfe in alFolderContents)
			{
				if (bfe.EntryType == BaseFolderEntry.enumEntryType.enFolder)
				{
					node.Nodes.Add(new BaseTreeNode(bfe.m_szName));
				}
			}
			node.m_tnStatus = BaseTreeNode.TreeNodeStatus.tnsPopulated;
			StatusLabel.Text = szRemotePath;
		}

		private void treeView_AfterSelect(object sender, TreeViewEventArgs e)
		{
			BaseTreeNode node = (BaseTreeNode) e.Node;
			// Populated nodes reuse their cached entries, so changes on the server after the first
			// load are not shown.
			if (node.m_tnStatus == BaseTreeNode.TreeNodeStatus.tnsEmpty)
			{
				PopulateTreeNodes(node);
			}

			radListView.Items.Clear();
			foreach (BaseFolderEntry bfe in node.m_alFolderContents)
			{
				DDSListViewItem item = new DDSListViewItem(bfe);
				if (bfe.EntryType == BaseFolderEntry.enumEntryType.enFile)
				{
					BaseFileFolderEntry bffe = (BaseFileFolderEntry) bfe;
					int iImageIndex = -1;
					string szTypeName;
					// When GetIconForThisFile reports no icon, AddIcon is called with imageList to
					// supply the image index and type name.
					if (!m_ShellIconManager.GetIconForThisFile(bffe.m_szName, ref iImageIndex, out szTypeName))
					{
						m_ShellIconManager.AddIcon(bffe.m_szName, imageList, ref iImageIndex, out szTypeName);
					}
					item.ImageIndex = iImageIndex;
					item.SubItems.Add(szTypeName);
					item.SubItems.Add(bffe.m_szBackupTime);
					item.SubItems.Add(bffe.m_dtLastModified.ToString());
					// N0 groups thousands and shows no decimals, so 1234567 becomes 1,234,567
					// under an English culture.
					item.SubItems.Add(bffe.m_lOriginalSize.ToString("N0"));
				}
				else
				{
					// Folders fill only the Type column; the backup time, modified and size
					// columns stay empty.
					item.SubItems.Add("File folder");
				}
				radListView.Items.Add(item);
			}
		}

		private void radButtonRestore_Click(object sender, EventArgs e)
		{
			// The folder dialog is shown only when something is selected.
			if ((radListView.SelectedItems.Count != 0) && (folderBrowserDialog.ShowDialog(this) == DialogResult.OK))
			{
				RestoreSelectedItems(folderBrowserDialog.SelectedPath);
			}
		}

		/// <summary>
		/// Restores the selected entries of the selected folder into szRestoreRootPath, keeping the folders'
		/// structure below it.
		/// </summary>
		public DialogResult RestoreSelectedItems(string szRestoreRootPath)
		{
			SFVARestoreProgressDlg restoreDlg = new SFVARestoreProgressDlg(m_peerServices);
			restoreDlg.m_MainForm = this;
			restoreDlg.m_node = (BaseTreeNode) treeView.SelectedNode;
			restoreDlg.m_SelectedItems = radListView.SelectedItems;
			restoreDlg.m_BrowserEngine = m_BrowserEngine;
			restoreDlg.m_szBackupSetName = m_szBackupSetName;
			// Makes the root end in a backslash: D:\Restore becomes D:\Restore\, while D:\ is kept
			// as it is.
			restoreDlg.m_szRestoreRootPath = szRestoreRootPath.EndsWith("\\") ? szRestoreRootPath : szRestoreRootPath + "\\";
			DialogResult result = restoreDlg.ShowDialog(this);
			// The dialog is disposed here because ShowDialog does not dispose a modal form when it
			// closes.
			restoreDlg.Dispose();
			return result;
		}

		/// <summary>
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose(bool disposing)
		{
			if (disposing && components != null)
			{
				components.Dispose();
			}
			base.Dispose(disposing);
		}

		#region Windows Form Designer generated code
		private void InitializeComponent()
		{
			this.components = new System.ComponentModel.Container();
			this.treeView = new System.Windows.Forms.TreeView();
			this.radListView = new Telerik.WinControls.UI.RadListView();
			this.columnHeaderName = new System.Windows.Forms.ColumnHeader();
			this.columnHeaderType = new System.Windows.Forms.ColumnHeader();
			this.columnHeaderBackupTime = new System.Windows.Forms.ColumnHeader();
			this.columnHeaderModified = new System.Windows.Forms.ColumnHeader();
			this.columnHeaderSize = new System.Windows.Forms.ColumnHeader();
			this.imageList = new System.Windows.Forms.ImageList(this.components);
			this.panelBottom = new System.Windows.Forms.Panel();
			this.StatusLabel = new System.Windows.Forms.Label();
			this.radButtonRestore = new Telerik.WinControls.UI.RadButton();
			this.folderBrowserDialog = new System.Windows.Forms.FolderBrowserDialog();
			this.panelBottom.SuspendLayout();
			((System.ComponentModel.ISupportInitialize)(this.radButtonRestore)).BeginInit();
			((System.ComponentModel.ISupportInitialize)(this)).BeginInit();
			this.SuspendLayout();
			// 
			// treeView
			// 
			this.treeView.Dock = System.Windows.Forms.DockStyle.Left;
			this.treeView.HideSelection = false;
			this.treeView.Location = new System.Drawing.Point(0, 0);
			this.treeView.Name = "treeView";
			this.treeView.Size = new System.Drawing.Size(220, 360);
			this.treeView.TabIndex = 0;
			this.treeView.AfterSelect += new System.Windows.Forms.TreeViewEventHandler(this.treeView_AfterSelect);
			// 
			// radListView
			// 
			this.radListView.Columns.AddRange(new System.Windows.Forms.ColumnHeader[] {
				this.columnHeaderName,
				this.columnHeaderType,
				this.columnHeaderBackupTime,
				this.columnHeaderModified,
				this.columnHeaderSize});
			this.radListView.Dock = System.Windows.Forms.DockStyle.Fill;
			this.radListView.FullRowSelect = true;
			this.radListView.HideSelection = false;
			this.radListView.Location = new System.Drawing.Point(220, 0);
			this.radListView.Name = "radListView";
			this.radListView.Size = new System.Drawing.Size(520, 360);
			this.radListView.SmallImageList = this.imageList;
			this.radListView.TabIndex = 1;
			this.radListView.View = System.Windows.Forms.View.Details;
			// 
			// columnHeaderName
			// 
			this.columnHeaderName.Text = "Name";
			this.columnHeaderName.Width = 160;
			// 
			// columnHeaderType
			// 
			this.columnHeaderType.Text = "Type";
			this.columnHeaderType.Width = 80;
			// 
			// columnHeaderBackupTime
			// 
			this.columnHeaderBackupTime.Text = "Backup time";
			this.columnHeaderBackupTime.Width = 100;
			// 
			// columnHeaderModified
			// 
			this.columnHeaderModified.Text = "Modified";
			this.columnHeaderModified.Width = 100;
			// 
			// columnHeaderSize
			// 
			this.columnHeaderSize.Text = "Size";
			this.columnHeaderSize.TextAlign = System.Windows.Forms.HorizontalAlignment.Right;
			this.columnHeaderSize.Width = 70;
			// 
			// imageList
			// 
			this.imageList.ColorDepth = System.Windows.Forms.ColorDepth.Depth32Bit;
			this.imageList.ImageSize = new System.Drawing.Size(16, 16);
			// 
			// panelBottom
			// 
			this.panelBottom.Controls.Add(this.StatusLabel);
			this.panelBottom.Controls.Add(this.radButtonRestore);
			this.panelBottom.Dock = System.Windows.Forms.DockStyle.Bottom;
			this.panelBottom.Location = new System.Drawing.Point(0, 360);
			this.panelBottom.Name = "panelBottom";
			this.panelBottom.Size = new System.Drawing.Size(740, 40);
			this.panelBottom.TabIndex = 2;
			// 
			// StatusLabel
			// 
			this.StatusLabel.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) | System.Windows.Forms.AnchorStyles.Right)));
			this.StatusLabel.Location = new System.Drawing.Point(12, 12);
			this.StatusLabel.Name = "StatusLabel";
			this.StatusLabel.Size = new System.Drawing.Size(620, 20);
			this.StatusLabel.TabIndex = 0;
			// 
			// radButtonRestore
			// 
			this.radButtonRestore.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
			this.radButtonRestore.Location = new System.Drawing.Point(653, 7);
			this.radButtonRestore.Name = "radButtonRestore";
			this.radButtonRestore.Size = new System.Drawing.Size(75, 27);
			this.radButtonRestore.TabIndex = 1;
			this.radButtonRestore.Text = "Restore...";
			this.radButtonRestore.Click += new System.EventHandler(this.radButtonRestore_Click);
			// 
			// folderBrowserDialog
			// 
			this.folderBrowserDialog.Description = "Restore the selected files and folders to:";
			// 
			// Form1
			// 
			this.ClientSize = new System.Drawing.Size(740, 400);
			this.Controls.Add(this.radListView);
			this.Controls.Add(this.treeView);
			this.Controls.Add(this.panelBottom);
			this.Name = "Form1";
			this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
			this.Text = "Shell File Versions";
			this.panelBottom.ResumeLayout(false);
			((System.ComponentModel.ISupportInitialize)(this.radButtonRestore)).EndInit();
			((System.ComponentModel.ISupportInitialize)(this)).EndInit();
			this.ResumeLayout(false);
		}
		#endregion
	}
}
