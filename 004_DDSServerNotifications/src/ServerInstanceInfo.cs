/*
 * Derives per-instance identifiers from the "InstanceName" application setting, so several server
 * instances on one machine keep separate registry settings.
 */
using System;
using System.Configuration;

namespace DDSServerNotifications
{
    public class ServerInstanceInfo
    {
        public static string InstanceRegistryKey
        {
            get
            {
                string serverInfoKey = @"Software\TelroLin Software\RestoreSure\RestoreSure Server";
                // A blank or whitespace-only setting counts as unset; otherwise the trimmed name
                // is appended, so "  Second " gives the base path plus " - Second".
                if (ConfigurationManager.AppSettings["InstanceName"] != null
                     && ConfigurationManager.AppSettings["InstanceName"].Trim().Length > 0)
                {
                    serverInfoKey += " - " + ConfigurationManager.AppSettings["InstanceName"].Trim();
                }

                return serverInfoKey;
            }
        }

        public static string InstanceName
        {
            get
            {
                // Empty when no instance name is configured.
                string instanceName = "";
                if (ConfigurationManager.AppSettings["InstanceName"] != null
                     && ConfigurationManager.AppSettings["InstanceName"].Trim().Length > 0)
                {
                    instanceName = ConfigurationManager.AppSettings["InstanceName"].Trim();
                }

                return instanceName;
            }
        }
    }
}
