using System;
using System.Collections.Generic;

namespace DDSErrorLib
{
	/// <summary>
	/// The server's status and error codes. A reply header's lDataSize is either a length (0 or more)
	/// or one of these codes (all below 0): success statuses from -1 down, errors from -100 down.
	/// </summary>
	public class DDSErrors
	{
		public enum DDSERROR
		{
			DDSERROR_NO_ERROR = 0,
			DDSERROR_SUCCESS = 0,

			// Statuses that are not errors
			DDSERROR_FILE_EXISTS_OK = -1,
			DDSERROR_NEEDS_FILE_ACTIONS = -2,
			DDSERROR_STORE_VOLUME_CAPACITY_HIGH = -3,

			// Errors
			DDSERROR_UNKNOWN_ERROR = -100,
			DDSERROR_EXCEPTION = -101,
			DDSERROR_NO_MEMORY = -102,
			DDSERROR_NOT_LICENSED = -103,
			DDSERROR_ACCESS_DENIED = -104,
			DDSERROR_BAD_DATA_TO_PARSE_ERROR = -105,
			DDSERROR_BD_UNKNOWN_ERROR = -106,
			DDSERROR_INVALID_DATABASE = -107,
			DDSERROR_FILE_NOT_FOUND = -108,
			DDSERROR_FILE_ACCESS_DENIED = -109,
			DDSERROR_INI_ERROR = -110,
			DDSERROR_INVALID_BACKUP_SET_NAME = -111,
			DDSERROR_INVALID_GET_PROPERTY = -112,
			DDSERROR_INVALID_PASSWORD_ENCRYPTION_KEY = -113,
			DDSERROR_INVALID_SERVER_PRODUCT_KEY = -114,
			DDSERROR_VOLUME_STORAGE_CRITICAL = -115
		}

		private static readonly Dictionary<DDSERROR, string> s_Texts = new Dictionary<DDSERROR, string>
		{
			{ DDSERROR.DDSERROR_NO_ERROR, "No error" },
			{ DDSERROR.DDSERROR_FILE_EXISTS_OK, "The file is already stored unchanged" },
			{ DDSERROR.DDSERROR_NEEDS_FILE_ACTIONS, "The stored file needs its change actions" },
			{ DDSERROR.DDSERROR_STORE_VOLUME_CAPACITY_HIGH, "The storage volume is nearly full" },
			{ DDSERROR.DDSERROR_UNKNOWN_ERROR, "Unknown error" },
			{ DDSERROR.DDSERROR_EXCEPTION, "An unexpected exception occurred" },
			{ DDSERROR.DDSERROR_NO_MEMORY, "Not enough memory or resource not available" },
			{ DDSERROR.DDSERROR_NOT_LICENSED, "The server is not licensed" },
			{ DDSERROR.DDSERROR_ACCESS_DENIED, "Access denied" },
			{ DDSERROR.DDSERROR_BAD_DATA_TO_PARSE_ERROR, "The request data could not be parsed" },
			{ DDSERROR.DDSERROR_BD_UNKNOWN_ERROR, "Unknown backup data error" },
			{ DDSERROR.DDSERROR_INVALID_DATABASE, "The backup database is invalid" },
			{ DDSERROR.DDSERROR_FILE_NOT_FOUND, "File not found" },
			{ DDSERROR.DDSERROR_FILE_ACCESS_DENIED, "File access denied" },
			{ DDSERROR.DDSERROR_INI_ERROR, "The settings could not be read" },
			{ DDSERROR.DDSERROR_INVALID_BACKUP_SET_NAME, "Invalid backup set name" },
			{ DDSERROR.DDSERROR_INVALID_GET_PROPERTY, "Invalid property request" },
			{ DDSERROR.DDSERROR_INVALID_PASSWORD_ENCRYPTION_KEY, "Invalid password" },
			{ DDSERROR.DDSERROR_INVALID_SERVER_PRODUCT_KEY, "Invalid server product key" },
			{ DDSERROR.DDSERROR_VOLUME_STORAGE_CRITICAL, "The storage volume is full" }
		};

		public static string GetErrorString(DDSERROR error)
		{
			string szText;
			if (s_Texts.TryGetValue(error, out szText))
			{
				return szText + " (" + (int) error + ")";
			}
			return "Unknown error code (" + (int) error + ")";
		}

		/// <summary>True when the value is one of the error codes.</summary>
		public static bool IsError(long lValue)
		{
			return lValue <= (long) DDSERROR.DDSERROR_UNKNOWN_ERROR;
		}

		/// <summary>True when the value is a status or error code rather than a length.</summary>
		public static bool IsDDSStatusCode(long lValue)
		{
			return lValue < 0;
		}
	}
}
