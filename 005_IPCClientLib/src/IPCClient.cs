/*
 * Wraps a generated service proxy so a caller can start an asynchronous send and then block for
 * its outcome. IPCSend begins the call. The completion callback EndIPCSend stores the reply in
 * _result and sets the done event. GetResult waits on the done and cancel events together and
 * returns a copy of the reply or a cancellation message, or throws on timeout or on a failed
 * completion. SignalCancel may be called from another thread to end that wait early.
 */
using System;
using System.Collections.Generic;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.Threading;
using System.Diagnostics;
using System.Configuration;
using IPCClientLib.IPCServiceReference;

namespace IPCClientLib
{
    class IPCClient : IDisposable
    {
        static readonly string _defaultWCFConfigName = "NetTCPBinding_ISendToClient";

        #region Member attributes
        private bool _disposed;
        /// <summary>
        /// Left at its default of 0, so the done event takes slot 0 of _waitHandles and wins in
        /// WaitAny over the cancel event in slot 1 when both are set.
        /// </summary>
        private readonly int _doneEventIndex;
        private AutoResetEvent _doneEvent = new AutoResetEvent(false);
        private readonly int _cancelledEventIndex = 1;
        private AutoResetEvent _cancelledEvent = new AutoResetEvent(false);
        private AutoResetEvent[] _waitHandles = new AutoResetEvent[2];
        private IPCServerServiceClient _client;
        /// <summary>
        /// Written by the completion callback and read and cleared by GetResult; a null value after
        /// completion means the call failed.
        /// </summary>
        private string[] _result;
        #endregion

        #region Error Messages
        public static string _internalErrorMsg = "Error - Internal error.";
        public static string _timeoutErrorMsg =  "Error - The operation timed out.";
        public static string _transportExceptionErrorMsg = "Error - An IPC transport exception occurred.  Consider increasing the IPCOperationTimeout value in the client '.config' file.";
        public static string _cancelledErrorMsg = "Error - The operation was cancelled.";
        public static string _serverNotFoundErrorMsg = "Error - Server not found.";
        #endregion

        #region Constructors
        public IPCClient()
        {
            _client = new IPCServerServiceClient(_defaultWCFConfigName);
            Init();
        }

        public IPCClient(string endpointConfigurationName)
        {
            _client = new IPCServerServiceClient(endpointConfigurationName);
            Init();
        }
        #endregion

        #region Initialization
        private void Init()
        {
            // Both events must be in the array before any GetResult call, because WaitAny rejects
            // null handles.
            _waitHandles[_doneEventIndex] = _doneEvent;
            _waitHandles[_cancelledEventIndex] = _cancelledEvent;
            _client.SetOpTimeout(GetConfiguredOperationTimeout());
        }

        private static TimeSpan GetConfiguredOperationTimeout()
        {
            try
            {
                // The setting is parsed as a TimeSpan, so "00:05:00" gives five minutes; a missing
                // setting gives one minute, and an unparsable one is traced and also gives one
                // minute.
                if (ConfigurationManager.AppSettings["IPCOperationTimeout"] != null)
                {
                    return TimeSpan.Parse(ConfigurationManager.AppSettings["IPCOperationTimeout"]);
                }
                else
                {
                    return new TimeSpan(0, 1, 0);  // One minute default
                }
            }
            catch (Exception exc)
            {
                Trace.WriteLine(exc.ToString());
                return new TimeSpan(0, 1, 0);  // One minute default
            }
        }
        #endregion

        #region Dispose methods
        protected virtual void Dispose(bool disposing)
        {
            if (!_disposed)
            {
                if (disposing)
                {
                    if (_doneEvent != null)
                    {
                        _doneEvent.Dispose();
                        _doneEvent = null;
                    }
                    if (_cancelledEvent != null)
                    {
                        _cancelledEvent.Dispose();
                        _cancelledEvent = null;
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

        #region Public methods
        /// <summary>
        /// A proxy that fails to close, such as one whose channel is faulted, is aborted, and
        /// disposal still runs.
        /// </summary>
        public void Close()
        {
            try
            {
                _client.Close();
            }
            catch(Exception)
            {
                _client.Abort();
            }

            try
            {
                Dispose(true);
            }
            catch (Exception)
            { }
        }

        public void IPCSend(string msg, int timeout)
        {
            IPCSend(IPCMessageTypesIPCMessageType.MessageType_OnDemandJob, msg, timeout);
        }

        public void IPCSend(IPCMessageTypesIPCMessageType msgType, string msg, int timeout)
        {
            try
            {
                object asyncState = new object();
                // Clears a cancel left over from an earlier call so it does not end this call's
                // wait at once.
                _cancelledEvent.Reset();

				// Returns at once; EndIPCSend runs as the callback when the reply or a failure
				// arrives, and the same timeout is sent with the request.
				_client.BeginIPCSend(msgType, msg.ToString(), timeout, EndIPCSend, asyncState);
            }
            catch (TimeoutException)
            {
                _client.Abort();
                throw;
            }
            catch (Exception exc)
            {
                Trace.WriteLine(exc.Message);
                // The proxy is aborted before rethrowing so the owning endpoint can discard it.
                _client.Abort();
                throw;
            }
        }

        public void EndIPCSend(IAsyncResult asyncResult)
        {
            try
            {
                try
                {
                    // A failing completion is swallowed, which leaves _result null so GetResult
                    // reports it as a transport exception.
                    _result = _client.EndIPCSend(asyncResult);
                }
                catch (Exception)
                { }
            }
            finally
            {
                try
                {
                    // Set even on failure so the waiting GetResult wakes; the null check covers an
                    // event already released by Dispose.
                    if (_doneEvent != null)
                        _doneEvent.Set();
                }
                catch (Exception)
                { }
            }
        }

        public string[] GetResult(int timeout)
        {
            string[] result = null;

            // With timeout 30000 and no completion or cancel within 30 seconds, WaitAny returns
            // WaitTimeout, the proxy is aborted and TimeoutException reaches the caller.
            int index = WaitHandle.WaitAny(_waitHandles, timeout);

            if (index == WaitHandle.WaitTimeout)
            {
                _client.Abort();
                throw new TimeoutException();
            }

            if (index == _doneEventIndex)
            {
                if (_result != null)
                {
                    // The reply is copied out and the field cleared, so a later call cannot return
                    // it again.
                    result = new string[_result.Length];
                    _result.CopyTo(result, 0);
                    _result = null;
                }
                else
                {
                    throw new IPCTransportException();
                }
            }
            else
            {
                // Only the cancel event was signalled; the call itself is still pending.
                result = new string[] { _cancelledErrorMsg, };
            }
            return result;
        }


        public void SignalCancel()
        {
            _cancelledEvent.Set();
        }
        #endregion
    }
}
