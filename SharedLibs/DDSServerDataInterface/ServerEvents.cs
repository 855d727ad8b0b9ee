using System;

namespace DDSServerDataInterface
{
	/// <summary>The server's own events, written to the event file DDSObjectData keeps.</summary>
	public class ServerEvents
	{
		public enum Level
		{
			Information,
			Critical,
		}

		public void AddEvent(string szText)
		{
			AddEvent(Level.Information, szText);
		}

		public void AddEvent(Level level, string szText)
		{
			new DDSObjectData(Environment.MachineName).AddEvent(level.ToString(), szText);
		}
	}
}
