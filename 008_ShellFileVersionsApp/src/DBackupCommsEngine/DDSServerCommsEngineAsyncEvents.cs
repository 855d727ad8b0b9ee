/*
 * Declares the events a server comms engine raises and their argument types. Resync and
 * policy-change events carry no data, a closed connection reports the remote end point, and an
 * alert carries what the emailer needs to queue a message. Argument properties have private
 * setters, so they are fixed once the constructor runs. The DDSServer program maps alerts to email
 * jobs, resyncs to a broadcaster flag and policy changes to reloads.
 */
using System;
using System.Net;
using DDSErrorLib;

namespace DBackupCommsEngine.DDSServerCommsEngineAsyncEvents
{
	public delegate void ClientResyncEventHandler(object sender, EventArgs e);

	public delegate void ServerPolicyChangedEventHandler(object sender, EventArgs e);

	public delegate void DDSServerCommsEngineAsync_ConnectionClosedEventHandler(object sender, DDSServerCommsEngineAsyncEvents_ConnectionClosedEventArgs e);

	public delegate void DDSServerCommsEngineAsyncEvents_AsyncAlertEventHandler(object sender, DDSServerCommsEngineAsyncEvents_AsyncAlertArgs e);

	public class DDSServerCommsEngineAsyncEvents_ConnectionClosedEventArgs : EventArgs
	{
		public IPEndPoint RemoteEndPoint { get; private set; }

		public DDSServerCommsEngineAsyncEvents_ConnectionClosedEventArgs(IPEndPoint remoteEndPoint)
		{
			this.RemoteEndPoint = remoteEndPoint;
		}
	}

	/// <summary>
	/// An alert to be mailed: subject, body, the error it reports and whether the body is HTML.
	/// </summary>
	public class DDSServerCommsEngineAsyncEvents_AsyncAlertArgs : EventArgs
	{
		public string Title { get; private set; }
		public string Message { get; private set; }
		public DDSErrors.DDSERROR ErrorCode { get; private set; }
		public bool IsHtml { get; private set; }

		public DDSServerCommsEngineAsyncEvents_AsyncAlertArgs(string title, string message, DDSErrors.DDSERROR errorCode, bool isHtml)
		{
			this.Title = title;
			this.Message = message;
			this.ErrorCode = errorCode;
			this.IsHtml = isHtml;
		}
	}
}
