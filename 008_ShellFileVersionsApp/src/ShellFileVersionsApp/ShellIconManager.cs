using System;
using System.Windows.Forms;
using System.Collections;
using System.Runtime.InteropServices;
using System.Drawing;

namespace ShellFileVersionsApp
{
	/// <summary>
	/// This class manages accessing icons from the shell.  It is a heavily stripped
	/// down version of an "IconManager" that can be found elsewhere.  This version
	/// only handles icons for files
	/// </summary>
	public class ShellIconManager
	{
		#region SHELL_ICON Struct
		/// <summary>
		/// One cache entry per lower-cased extension, mapping it to its image list index and the
		/// shell's type name.
		/// </summary>
		private struct SHELL_ICON
		{
			/// <summary>
			/// File extension that this icon is associated with
			/// </summary>
			public string szExt;
			/// <summary>
			/// the index of this item in the system imagelist
			/// </summary>
			public int iImageListIndex;
			/// <summary>
			/// display name of the item
			/// </summary>
			public string szDisplayName;
			/// <summary>
			/// type description of the item
			/// </summary>
			public string szTypeName;
		}
		#endregion
		
		#region Constructors
		/// <summary>
		/// Constructor to create a new IconManager
		/// </summary>
		public ShellIconManager()
		{
		}
		#endregion

		#region Get Icon Methods
		/// <summary>
		/// Gets a 16x16 or 32x32 icon for a given file
		/// </summary>
		/// <param name="szFilename">full path and name of the file</param>
		/// <param name="bLarge">get small or large icon</param>
		/// <returns></returns>
		public System.Drawing.Icon GetFileIcon(string szFilename, bool bLarge)
		{
			System.Drawing.Icon myIcon;
		
			if (bLarge)
			{
				IntPtr hImgLarge = Win32.SHGetFileInfo( szFilename, 0,ref m_shinfo, (uint)Marshal.SizeOf(m_shinfo), Win32.SHGFI_ICON | Win32.SHGFI_LARGEICON );
				// The Clone makes a managed icon that does not depend on the shell handle, so the
				// handle can be destroyed right after. A zero return means no icon, so null is returned.
				if (hImgLarge != IntPtr.Zero)
				{
					myIcon = (System.Drawing.Icon)System.Drawing.Icon.FromHandle(m_shinfo.hIcon).Clone();
					Win32.DestroyIcon(m_shinfo.hIcon);
				}
				else
				{
					myIcon = null;
				}
			}
			else
			{
				// If the given file has an extension, then only base the icon on that extension
				// (this saves the SHGFI options from hitting the file system, which is only desired in 
				// special cases
				int iLastIndexOfDot = szFilename.LastIndexOf(".");
				if ( iLastIndexOfDot != -1 )
				{

					// The extension keeps its dot, as in AddIcon.
					string szExt = szFilename.Substring(iLastIndexOfDot);
					IntPtr hImgSmall =	Win32.SHGetFileInfo(szExt, Win32.FILE_ATTRIBUTE_NORMAL, ref m_shinfo, (uint)Marshal.SizeOf(m_shinfo), Win32.SHGFI_ICON | Win32.SHGFI_DISPLAYNAME | Win32.SHGFI_USEFILEATTRIBUTES | Win32.SHGFI_SMALLICON);
					// A zero return means no info was produced, so null is returned and callers
					// must handle a missing icon.
					if (hImgSmall != IntPtr.Zero)
					{
						myIcon = (System.Drawing.Icon)System.Drawing.Icon.FromHandle(m_shinfo.hIcon).Clone();
						Win32.DestroyIcon(m_shinfo.hIcon);
					}
					// The shell gave us no icon for this extension
					else
					{
						myIcon = null;
					}
				}
				// No extension, so ask the shell about the file itself
				else
				{
					IntPtr hImgSmall =	Win32.SHGetFileInfo(szFilename, 0, ref m_shinfo, (uint)Marshal.SizeOf(m_shinfo), Win32.SHGFI_ICON  | Win32.SHGFI_SMALLICON);
					if (hImgSmall != IntPtr.Zero)
					{
						myIcon = (System.Drawing.Icon)System.Drawing.Icon.FromHandle(m_shinfo.hIcon).Clone();
						Win32.DestroyIcon(m_shinfo.hIcon);
					}
					else
					{
						myIcon = null;
					}
				}
			}

			return myIcon;
		}
		#endregion

		#region Icon Access by File Extension
		/// <summary>
		/// Checks to see if this IconManager has the icon for this file extension
		/// </summary>
		/// <param name="szExt">the file extension to check</param>
		/// <returns></returns>
		public int GetExistingIconIndex(string szExt)
		{
			// The lookup is case-insensitive only on the argument side; stored keys are already
			// lower-cased by AddIcon.
			string szLowerExt = szExt.ToLower();
			foreach ( SHELL_ICON si in m_iconArray )
			{
				if ( si.szExt == szLowerExt)
				{
					return si.iImageListIndex;
				}
			}
			return -1;
		}
        /// <summary>
        /// Subsequent icon requests detect an existing icon and associate with it
        /// </summary>
        /// <param name="szFilename"></param>
        /// <param name="iImageListIndex"></param>
        /// <param name="szTypeName"></param>
        /// <returns></returns>
		public bool GetIconForThisFile(string szFilename, ref int iImageListIndex, out string szTypeName)
		{
            szTypeName = "";
			String szExt = "unknownextension";

			if ( szFilename.LastIndexOf(".") != -1 )
			{
				// The key includes the dot, such as ".txt", to match AddIcon's keys. A name
				// without a dot is looked up under AddIcon's "unknownextension".
				szExt = szFilename.Substring( szFilename.LastIndexOf(".")).ToLower();
			}

			foreach ( SHELL_ICON shellIcon in m_iconArray )
			{
				if ( shellIcon.szExt == szExt )
				{
					iImageListIndex = shellIcon.iImageListIndex;
					szTypeName = shellIcon.szTypeName;
					return true;
				}
			}
			return false;
		}

		/// <summary>
		/// Adds a new entry into the shell iconmanager for the given file's extension
		/// </summary>
		/// <param name="szFilename">the file whose extension to add</param>
		/// <param name="imageList">the imagelist that will pick up the image</param>
		/// <param name="iImageListIndex">the index of this icon in the list</param>
		/// <param name="szTypeName">the type name for this icon</param>
		/// <returns></returns>
		public bool AddIcon(string szFilename, ImageList imageList, ref int iImageListIndex, out string szTypeName)
		{
			bool bSuccess= false;
            szTypeName = "";

			int iLastIndexOfDot = szFilename.LastIndexOf(".");

            string szExt;
			if (iLastIndexOfDot != -1)
			{
				szExt = szFilename.Substring(iLastIndexOfDot).ToLower();
			}
			else
			{
                szExt = "unknownextension";
			}
            if( (( iImageListIndex = GetExistingIconIndex( szExt )) == -1 ) )
            {

					IntPtr hSuccess =	Win32.SHGetFileInfo(szExt, Win32.FILE_ATTRIBUTE_NORMAL, ref m_shinfo, (uint)Marshal.SizeOf(m_shinfo), 
						Win32.SHGFI_ICON | 
						Win32.SHGFI_DISPLAYNAME |
						Win32.SHGFI_USEFILEATTRIBUTES |
						Win32.SHGFI_SHELLICONSIZE |
						Win32.SHGFI_SMALLICON | 
						Win32.SHGFI_TYPENAME );
					
					
					if (hSuccess != IntPtr.Zero)
					{
						// The new icon's index is the image list count before the Add below, so
						// the cache and the list stay aligned only if nothing else adds images in
						// between.
						iImageListIndex=imageList.Images.Count;

						// to convert image from shell into what .NET can handle
						System.Drawing.Icon myIcon = (System.Drawing.Icon) System.Drawing.Icon.FromHandle(m_shinfo.hIcon).Clone();
						Win32.DestroyIcon(m_shinfo.hIcon);

						// use this to populate the Shell_Icon struct so it can be associated with a file extension
						SHELL_ICON si = new SHELL_ICON();
						si.szExt = szExt; // Store ALL files of this extension as one type
						si.szDisplayName = m_shinfo.szDisplayName;
						si.szTypeName = m_shinfo.szTypeName;
						si.iImageListIndex = iImageListIndex;

						m_iconArray.Add(si);
						imageList.Images.Add(myIcon);
						szTypeName = si.szTypeName;
						bSuccess = true;
					}
					else
					{
						// If the shell gives no icon, this still reports success and points at
						// image 0, but nothing is cached, so the shell is asked again next time.
						bSuccess = true;
						iImageListIndex = 0;
					}
            }

			return bSuccess;
		}
		#endregion
		
		#region Public Members
        public void DoShellExecute(IntPtr hwnd, string szPathname)
		{
            Win32.ShellExecute( hwnd, "open", szPathname, "", "", Win32.SW_SHOWNORMAL);
		}
		#endregion
	
		#region Private Members
		#region SHFILEINFO Struct
		/// <summary>
		/// Shared buffer reused by every SHGetFileInfo call, so instances are not safe for
		/// concurrent use.
		/// </summary>
		private SHFILEINFO          m_shinfo = new SHFILEINFO();
		#endregion
	
		/// <summary>
		/// ShellIcon array
		/// </summary>
		private ArrayList m_iconArray = new ArrayList();
		#endregion
	}
}
