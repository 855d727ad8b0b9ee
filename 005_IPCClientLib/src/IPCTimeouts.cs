using System;
using System.Linq;
using System.Configuration;

namespace IPCClientLib
{
    /// <summary>
    /// Scales the IPC timeout with the amount of data to transfer.
    /// </summary>
    public class IPCTimeouts
    {
        private static readonly int _defaultTimeout = 120000;  // 2 minutes
        private static readonly int _minTimeout = 60000;  // 1 minute min, in case we can't parse the file...
        private const int _millisecondsPerMinute = 60000;
        private const double _bytesPerMegabyte = 1048576.0; // 2^20
        /// <summary>
        /// For example, 10 MB with a factor of 1.0 gives 600000 ms; 100 KB would give about 5859
        /// ms, which is raised to the 60000 minimum.
        /// </summary>
        public static int CalculateTimeoutFromFileSize(Int64 fileSizeBytes)
        {
            int tm = _defaultTimeout;
            try
            {
                #region Get the time/size factor
                double IPCDataSizeTimeoutFactor = 1.0; // The default is one minute per megabyte;
                if (!double.TryParse(ConfigurationManager.AppSettings["IPCDataSizeTimeoutFactor"], out IPCDataSizeTimeoutFactor))
                    IPCDataSizeTimeoutFactor = 1.0;
                #endregion

                double dTm = fileSizeBytes;  // cast to double which conversion also takes the Int64/Int32 data size into account
                dTm /= _bytesPerMegabyte;  // Convert to megabytes
                dTm *= IPCDataSizeTimeoutFactor * _millisecondsPerMinute;  // Calculate the timeout in milliseconds (note that we use the IPCDataSizeTimeoutFactor time/data ratio)

                // Very large sizes get the largest timeout an int holds.
                tm = (int)Math.Min(dTm, int.MaxValue);

                // Ensure timeout >= _minTimeout
                tm = Math.Max(tm, _minTimeout);
            }
            catch (Exception)
            {
                tm = _defaultTimeout;
            }
            return tm;
        }
    }
}
