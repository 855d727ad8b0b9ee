using System.Collections;
using System.Windows.Forms;

namespace DDSClientServices
{
	/// <summary>
	/// A computer, backup set, drive or folder of the backup. Its entries (BaseFolderEntry) are loaded from the
	/// server once, when the node is first browsed; its folder entries are also its child nodes.
	/// </summary>
	public class BaseTreeNode : TreeNode
	{
		public enum TreeNodeStatus
		{
			tnsEmpty,
			tnsPopulated,
		}

		public TreeNodeStatus m_tnStatus = TreeNodeStatus.tnsEmpty;
		public ArrayList m_alFolderContents = new ArrayList();

		public BaseTreeNode(string szText) : base(szText)
		{
		}
	}
}
