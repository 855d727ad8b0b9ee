using System;
using Microsoft.Win32;

namespace F2FNAS
{
	/// <summary>
	/// The server's NAS storage settings, from its registry key (under HKLM): NASMode (0 = local storage,
	/// above 0 = the data path's drive is replaced by NASDriveLetter), NASDriveLetter, and the share's
	/// NASShareUsername / NASSharePassword stored encrypted (F2FEncrypt.F2FStringEncrypt).
	/// </summary>
	public class NAS_Settings
	{
		public int iNASMode = 0;
		public string sNASDriveLetter = "";
		public string sEncryptedNASShareUsername = "";
		public string sEncryptedNASSharePassword = "";

		/// <summary>
		/// Reads the values present under szKey; missing ones keep their current value.
		/// The values are kept as stored, so nothing needs writing back: bWriteBackPassword is left as given.
		/// </summary>
		public void GetFromRegistry(string szKey, ref bool bWriteBackPassword)
		{
			// Not closed: the callers still hold the same key open, and under Mono closing one handle to a key
			// path closes them all.
			RegistryKey key = Registry.LocalMachine.OpenSubKey(szKey, false);
			if (key == null)
			{
				return;
			}
			iNASMode = Convert.ToInt32(key.GetValue("NASMode", iNASMode));
			sNASDriveLetter = Convert.ToString(key.GetValue("NASDriveLetter", sNASDriveLetter));
			sEncryptedNASShareUsername = Convert.ToString(key.GetValue("NASShareUsername", sEncryptedNASShareUsername));
			sEncryptedNASSharePassword = Convert.ToString(key.GetValue("NASSharePassword", sEncryptedNASSharePassword));
		}
	}
}
