using Microsoft.Win32;
using DDSErrorLib;
using DDSServerNotifications;

namespace DDSDataInterface
{
	/// <summary>
	/// Server properties are values under the server instance's registry key; the admin password is kept there as
	/// its hash (PasswordHash).
	/// </summary>
	public class ServerProperties
	{
		public static string GetCurrentPasswordHash()
		{
			RegistryKey rk = Registry.LocalMachine.OpenSubKey(ServerInstanceInfo.InstanceRegistryKey, false);
			string szHash = rk.GetValue("PasswordHash", "").ToString();
			rk.Close();
			return szHash;
		}

		public static DDSErrors.DDSERROR SetServerProperty(string szName, string szValue)
		{
			RegistryKey rk = Registry.LocalMachine.OpenSubKey(ServerInstanceInfo.InstanceRegistryKey, true);
			rk.SetValue(szName, szValue);
			rk.Close();
			return DDSErrors.DDSERROR.DDSERROR_NO_ERROR;
		}
	}
}
