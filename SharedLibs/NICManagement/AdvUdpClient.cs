using System;
using System.Net;
using System.Net.Sockets;

namespace NICManagement
{
	/// <summary>A UdpClient bound to a local end point.</summary>
	public class AdvUdpClient : UdpClient
	{
		/// <summary>iMulticastTTL -1: the system's default time-to-live.</summary>
		public AdvUdpClient(IPEndPoint localEP, int iMulticastTTL)
			: base(localEP)
		{
		}
	}
}
