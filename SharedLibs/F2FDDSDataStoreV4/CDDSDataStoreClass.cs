using System;
using System.IO;

namespace F2FDDSDataStoreV4
{
	public class CDDSDataStoreClass
	{
		/// <summary>
		/// Free bytes for the caller on the volume holding szDrive (e.g. "d:\" or "\"), as high and low
		/// 32-bit words. False when no volume holds it.
		/// </summary>
		public bool GetFreeDiskSpace(string szDrive, out uint uiFreeBytesHigh, out uint uiFreeBytesLow)
		{
			uiFreeBytesHigh = 0;
			uiFreeBytesLow = 0;
			try
			{
				string szPath = Path.GetFullPath(szDrive.Length == 0 ? "." : szDrive.Replace('\\', Path.DirectorySeparatorChar));
				DriveInfo best = null;
				foreach (DriveInfo drive in DriveInfo.GetDrives())
				{
					string szRoot = drive.RootDirectory.FullName;
					if (szPath.StartsWith(szRoot, StringComparison.OrdinalIgnoreCase) && (best == null || szRoot.Length > best.RootDirectory.FullName.Length))
					{
						best = drive;
					}
				}
				if (best == null)
				{
					return false;
				}
				ulong ulFree = (ulong) best.AvailableFreeSpace;
				uiFreeBytesHigh = (uint) (ulFree >> 32);
				uiFreeBytesLow = (uint) ulFree;
				return true;
			}
			catch (Exception)
			{
				return false;
			}
		}
	}
}
