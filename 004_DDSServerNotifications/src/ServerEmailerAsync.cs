/*
 * Queues notification e‑mails and sends them later on a timer thread, so callers never wait on
 * SMTP. AddEmailJob places job items into a bounded blocking queue. Start arms a one-shot timer.
 * Each timer run drains the queue through the inherited SendEMail and then re-arms the timer for
 * the next period. Stop releases the timer but keeps the queued jobs, and Dispose stops the timer
 * before releasing the queue.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Threading;
using System.Net.Mail;
using System.Windows.Forms;
using DDSErrorLib;
using DDSProfileManagement;
using Microsoft.Win32;

namespace DDSServerNotifications
{
    public class ServerEmailerAsync : ServerEmailer, IDisposable
    {
        /// <summary>
        /// Callers wait up to 5 s for room in a full queue; the drain loop waits up to 2 s for
        /// another job before finishing a run.
        /// </summary>
        private static readonly int _defaultAddTimeout = 5000;
        private static readonly int _defaultTakeTimeout = 2000;
        private static readonly int _maxQueueLength = 100;
        private bool _disposed = false;

        public TimerCallback timerDelegate;

        /// <summary>
        /// Holds at most 100 pending jobs; further adds block for up to the add timeout and then
        /// fail.
        /// </summary>
        private BlockingCollection<ServerEmailerAsyncJobItem> _q = new BlockingCollection<ServerEmailerAsyncJobItem>(_maxQueueLength);
        private string _computerName = "";
        /// <summary>
        /// Delay between the end of one drain run and the start of the next.
        /// </summary>
        private int _emailSendPeriodMs = 60000;         // once a minute
        private System.Threading.Timer _timer = null;
        private LBLogger _log = new LBLogger("ServerEmailerAsync");

        public ServerEmailerAsync()
        {
            // Created here so that Start can hand it to each new timer.
            timerDelegate = new TimerCallback(TimerEventProcessor);
        }

        // Public implementation of IDisposable
        public void Dispose()
        {
            Dispose(true);
        }


        /// <summary>
        /// Stops the timer, then releases the queue.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            // Makes repeated Dispose or Close calls do nothing.
            if (!_disposed)
            {
                if (disposing)
                {
                    Stop();
                    if (_q != null)
                    {
                        _q.Dispose();
                    }
                    // Cleared after disposal, so later add or drain calls do not reach a disposed
                    // queue.
                    _q = null;
                }

                _disposed = true;
            }
        }

        /// <summary>
        /// Closes the emailer by calling Dispose(true)
        /// </summary>
        public void Close()
        {
            Dispose(true);
        }



        # region lifecycle

        /// <summary>
        /// Starts the emailer so that its timed callback starts processing the emails in queue
        /// <param name="computerName">Computer name</param>
        /// </summary>
        public void Start(string computerName)
        {
            if (_timer == null)
            {
                _computerName = computerName;
                // One-shot timer: it first fires after one period, and each later run is re-armed
                // by SendWaitingEmails. Calling Start again while the timer exists does nothing,
                // including keeping the first computer name.
                _timer = new System.Threading.Timer(timerDelegate, this, _emailSendPeriodMs, Timeout.Infinite);
            }
        }



        /// <summary>
        /// Stops the emailer from sending, entries remain in queue
        /// </summary>
        public void Stop()
        {
            // Queued jobs are kept, and a later Start creates a fresh timer that sends them.
            if (_timer != null)
            {
                try
                {
                    _timer.Dispose();
                }
                catch (Exception ex)
                {
                    _log.LogException(ex);
                }
                finally
                {
                    _timer = null;
                }
            }
        }



        /// <summary>
        /// The timer state argument is not used; any exception is logged so the timer thread does
        /// not fault.
        /// </summary>
        private void TimerEventProcessor(Object thisObject)
        {
            try
            {

                SendWaitingEmails();
            }
            catch (Exception e)
            {
                _log.LogException(e);
            }
        }



        private void SendWaitingEmails()
        {
            try
            {
                ServerEmailerAsyncJobItem job = null;
                // Keeps taking jobs until the queue stays empty for 2 s, so jobs added during a
                // run are sent in the same run.
                while (_q.TryTake(out job, _defaultTakeTimeout))
                {
                    if (job != null)
                    {
                        string emailBody = job.Body;
                        // Only plain-text bodies get the error trailer. A body "X" with a failing
                        // code becomes "X", a blank line, "Error code: " plus the code's string,
                        // and a blank line.
                        if (job.ErrorCode != DDSErrors.DDSERROR.DDSERROR_SUCCESS &&
                            !job.BodyIsHtml)
                        {
                            emailBody = job.Body +
                                        "\r\n\r\n" +
                                        "Error code: " + DDSErrors.GetErrorString(job.ErrorCode) + "\r\n\r\n";
                        }

                        // Uses the recipients and sender current at send time, so a ReloadConfig
                        // between queueing and sending takes effect. A job whose send fails is
                        // logged and not queued again.
                        if (!SendEMail(job.Subject,
                                       emailBody,
                                       this.PolicyToAddresses,
                                       this.PolicyFromAddress,
                                       job.BodyIsHtml))
                        {
                            LBLogger log = new LBLogger("ServerEmailerAsyncWorker");
                            log.Log(LBLogger.Level.Error, "Failed to send async notification email.");
                        }
                    }
                }
            }
            catch (Exception e)
            {
                LBLogger log = new LBLogger("ServerEmailerAsyncWorker");
                log.LogException(e);
            }
            finally
            {
                // schedule the next run
                _timer.Change(_emailSendPeriodMs, Timeout.Infinite);
            }
        }

        # endregion lifecycle

        # region work

        public bool AddEmailJob(string subject, string body, bool isHtml)
        {
            return AddEmailJob(_defaultAddTimeout, subject, body, isHtml);
        }



        public bool AddEmailJob(int addTimeoutMs, string subject, string body, bool isHtml)
        {
            ServerEmailerAsyncJobItem item = new ServerEmailerAsyncJobItem(subject, body, isHtml);

            // Returns false if the queue is still full after addTimeoutMs.
            return _q.TryAdd(item, addTimeoutMs);
        }

        /// <summary>
        /// Queues an email that also reports the given error code
        /// </summary>
        public bool AddEmailJob(string subject, string body, DDSErrors.DDSERROR errorCode, bool isHtml)
        {
            return AddEmailJob(_defaultAddTimeout, subject, body, errorCode, isHtml);
        }


        /// <summary>
        /// Queues an email that also reports the given error code
        /// </summary>
        public bool AddEmailJob(int addTimeoutMs, string subject, string body, DDSErrors.DDSERROR errorCode, bool isHtml)
        {
            ServerEmailerAsyncJobItem item = new ServerEmailerAsyncJobItem(subject, body, errorCode, isHtml);

            return _q.TryAdd(item, addTimeoutMs);
        }



        public bool AddEmailJob(ServerEmailerAsyncJobItem item)
        {
            return AddEmailJob(_defaultAddTimeout, item);
        }



        public bool AddEmailJob(int addTimeoutMs, ServerEmailerAsyncJobItem item)
        {
            return _q.TryAdd(item, addTimeoutMs);
        }



        /// <summary>
        /// Re-reads only the policy recipients, sender and host; the registry-based SMTP settings
        /// stay as the constructor loaded them.
        /// </summary>
        public void ReloadConfig()
        {
            LoadConfig();
        }
        # endregion work
    }



    /// <summary>
    /// One queued e‑mail; ErrorCode set to success means no error trailer is appended when it is
    /// sent.
    /// </summary>
    public class ServerEmailerAsyncJobItem
    {
        public string Subject { get; set; }
        public string Body { get; set; }
        public DDSErrors.DDSERROR ErrorCode { get; set; }
        public bool BodyIsHtml { get; set; }



        public ServerEmailerAsyncJobItem(string subject, string body, bool bodyIsHtml)
        {
            this.Subject = subject;
            this.Body = body;
            // Success here marks the job as carrying no error.
            this.ErrorCode = DDSErrors.DDSERROR.DDSERROR_SUCCESS;
            this.BodyIsHtml = bodyIsHtml;
        }



        public ServerEmailerAsyncJobItem(string subject, string body, DDSErrors.DDSERROR errorCode, bool bodyIsHtml)
        {
            this.Subject = subject;
            this.Body = body;
            this.ErrorCode = errorCode;
            this.BodyIsHtml = bodyIsHtml;
        }
    }
}
