using System;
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
			object value = rk.GetValue("PasswordHash");
			rk.Close();
			return (value == null) ? "" : value.ToString();
		}

		public static DDSErrors.DDSERROR SetServerProperty(string szName, string szValue)
		{
			try
			{
				RegistryKey rk = Registry.LocalMachine.OpenSubKey(ServerInstanceInfo.InstanceRegistryKey, true);
				rk.SetValue(szName, szValue);
				rk.Close();
			}
			catch (Exception e)
			{
				new LBLogger("ServerProperties").LogException(e);
				return DDSErrors.DDSERROR.DDSERROR_EXCEPTION;
			}
			return DDSErrors.DDSERROR.DDSERROR_NO_ERROR;
		}
	}
}
