/*
 * Offers a blocking send that returns the server's reply lines, or a one-line error message
 * instead of an exception. The underlying IPCClient is created on the first send, with the named
 * endpoint configuration when one was given. It is reused until a cancel, a timeout or any
 * exception closes it through CloseSession. The shorter IPCSend overloads default the message type
 * to on-demand job and drop the timeout flag, and the byte overload turns a successful first line
 * into bytes.
 */
using System;
using IPCClientLib.IPCServiceReference;
using System.ServiceModel;
using System.Runtime.Remoting;

namespace IPCClientLib
{
    #region IPCClientEndpoint
    public class IPCClientEndPoint : IDisposable
    {
        #region Member variables
        private bool _disposed;
        private IPCClient _ipcClient = null;
        private string _endpointConfigurationName;
        #endregion

        #region Constructors
        public IPCClientEndPoint() { }

        public IPCClientEndPoint(string endpointConfigurationName)
        {
            _endpointConfigurationName = endpointConfigurationName;
        }
        #endregion

        #region Public methods
        #region Dispose methods
        protected virtual void Dispose(bool disposing)
        {
            if (!_disposed)
            {
                if (disposing)
                {
                    if (_ipcClient != null)
                    {
                        _ipcClient.Dispose();
                        _ipcClient = null;
                    }
                }
                _disposed = true;
            }
        }

        public void Dispose()
        {
            Dispose(true);
        }
        #endregion

        public void Close()
        {
            CloseSession();
            // CloseSession closes the proxy and releases its events first, so Dispose then finds
            // _ipcClient already null.
            Dispose(true);
        }

		public string[] IPCSend(string msg, int timeout)
		{
			bool timeoutOccurred = false;
			return IPCSend(msg, timeout, out timeoutOccurred);
		}

		public string[] IPCSend(string msg, int timeout, out bool timedOut)
		{
			return IPCSend(IPCMessageTypesIPCMessageType.MessageType_OnDemandJob, msg, timeout, out timedOut);
		}

		public string[] IPCSend(IPCMessageTypesIPCMessageType msgType, string msg, int timeout)
		{
			bool timeoutOccured = false;
			return IPCSend(msgType, msg, timeout, out timeoutOccured);
		}

		public string[] IPCSend(IPCMessageTypesIPCMessageType msgType, string msg, int timeout, out bool timedOut)
        {
            // For some reason, turning off *all* custom errors at once, in other words: "RemotingConfiguration.CustomErrorsEnabled = false;" isn't all that it takes to 
            // avoid exceptions due to mismatching server/client '.cs' files when the server throws an IndexOutOfRange etc...
            if (RemotingConfiguration.CustomErrorsMode != CustomErrorsModes.Off)
                RemotingConfiguration.CustomErrorsMode = CustomErrorsModes.Off;

            string[] result = null;
			timedOut = false;
			try
            {
                // Created on demand, so a session dropped by CloseSession is replaced on the next
                // send.
                if (_ipcClient == null)
                {
                    if (_endpointConfigurationName != null)
                        _ipcClient = new IPCClient(_endpointConfigurationName);
                    else
                        _ipcClient = new IPCClient();
                }

                _ipcClient.IPCSend(msgType, msg, timeout);
                // The same timeout bounds both the server-side handling and this local wait.
                result = _ipcClient.GetResult(timeout);
                // A cancelled call is still pending, so its client is dropped and the next send
                // starts a new one.
                if (result.Length == 1 && result[0] == IPCClient._cancelledErrorMsg)
                    CloseSession();
            }
            catch (TimeoutException)
            {
                CloseSession();
                result = new string[1] { IPCClient._timeoutErrorMsg };
                // Only timeouts and transport failures set timedOut; a missing server or any other
                // error returns an error string with timedOut left false.
                timedOut = true;
			}
            catch (IPCTransportException)
            {
                CloseSession();
                result = new string[1] { IPCClient._transportExceptionErrorMsg };
                timedOut = true;
            }
            catch (EndpointNotFoundException)
            {
                CloseSession();
                result = new string[1] { IPCClient._serverNotFoundErrorMsg };
            }
            catch (RemotingException)
            {
                CloseSession();
                result = new string[1] { IPCClient._internalErrorMsg };
            }
            catch (Exception)
            {
                CloseSession();
                result = new string[1] { IPCClient._internalErrorMsg };
            }

            return result;
        }
        #endregion

        #region Private methods
        private void CloseSession()
        {
            // Close errors are swallowed and the field is cleared either way, so the next send
            // builds a fresh client.
            try
            {
                if (_ipcClient != null)
                {
                    _ipcClient.Close();
                    _ipcClient = null;
                }
            }
            catch (Exception)
            { }

            _ipcClient = null;
        }
        #endregion

        public bool IPCSend(string msg, int timeout, out byte[] byteSDData)
        {
            bool success = false;
            byteSDData = null;

            string[] result = IPCSend(msg, timeout);
            if (result != null && result.Length > 0)
            {
                // Only the first reply line is checked and converted; a reply starting "Error - "
                // counts as a failure and leaves byteSDData null.
                success = !IsError(result[0]);

                if (success)
                    byteSDData = System.Text.Encoding.Default.GetBytes(result[0]);
            }
            else
            {
                success = false;
            }
            return success;
        }

        private bool IsError(string sz)
        {
            // Matches null, empty, and every message defined in IPCClient, since each begins with
            // "Error - " at index 0.
            return (sz == null || sz == "" || sz.IndexOf("Error - ") == 0);
        }

        /// <summary>
        /// Has no effect when no send is in progress: the next send clears it.
        /// </summary>
        public void SignalCancel()
        {
            // read once: a failing send on another thread may clear the field
            IPCClient ipcClient = _ipcClient;
            if (ipcClient != null)
                ipcClient.SignalCancel();
        }
    }
    #endregion
}
