using System;
using System.IO;
using Microsoft.Win32;

namespace DDSErrorLib
{
	/// <summary>
	/// Writes "<category>.log" in OutputFolder. What is written follows the registry value
	/// HKLM\Software\TelroLin Software\RestoreSure\Logging\LoggingMode, read when the logger is made:
	/// Off = nothing, Normal = exceptions and errors, Verbose = also operations and warnings,
	/// Full = also debug. A missing or unknown value means Normal.
	/// </summary>
	public class LBLogger
	{
		public enum Level
		{
			Error = 0,
			Warning = 1,
			Info = 2,
			Debug = 3
		}

		private const string LoggingKey = "Software\\TelroLin Software\\RestoreSure\\Logging";
		private static readonly object s_Lock = new object();

		private string m_szCategory;
		private int m_iMaxLevel;

		public LBLogger(string szCategory)
		{
			m_szCategory = szCategory;
			m_iMaxLevel = ReadMaxLevel();
		}

		public string OutputFolder
		{
			get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "TelroLin", "RestoreSure Logs"); }
		}

		/// <summary>An operation message.</summary>
		public void Log(string szMessage)
		{
			Log(Level.Info, szMessage);
		}

		public void Log(Level level, string szMessage)
		{
			if ((int) level > m_iMaxLevel)
			{
				return;
			}
			try
			{
				lock (s_Lock)
				{
					Directory.CreateDirectory(OutputFolder);
					File.AppendAllText(Path.Combine(OutputFolder, m_szCategory + ".log"),
						DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + " " + level.ToString().ToUpper() + " " + szMessage + Environment.NewLine);
				}
			}
			catch (Exception)
			{
				// A log that cannot be written is not allowed to stop the caller.
			}
		}

		public void LogException(Exception ex)
		{
			Log(Level.Error, "EXCEPTION: " + ex.ToString());
		}

		private static int ReadMaxLevel()
		{
			string szMode = "Normal";
			try
			{
				using (RegistryKey key = Registry.LocalMachine.OpenSubKey(LoggingKey, false))
				{
					object value = (key != null) ? key.GetValue("LoggingMode") : null;
					if (value != null)
					{
						szMode = value.ToString();
					}
				}
			}
			catch (Exception)
			{
			}

			switch (szMode.ToLower())
			{
				case "off":
					return -1;
				case "verbose":
					return (int) Level.Info;
				case "full":
					return (int) Level.Debug;
				default:
					return (int) Level.Error;
			}
		}
	}
}
