using System;
using System.Net;
using System.Net.Sockets;

namespace NICManagement
{
	/// <summary>A UdpClient bound to a local end point, with a multicast time-to-live.</summary>
	public class AdvUdpClient : UdpClient
	{
		/// <summary>iMulticastTTL below 0 keeps the system's default.</summary>
		public AdvUdpClient(IPEndPoint localEP, int iMulticastTTL)
			: base(localEP)
		{
			if (iMulticastTTL >= 0)
			{
				Client.SetSocketOption(SocketOptionLevel.IP, SocketOptionName.MulticastTimeToLive, iMulticastTTL);
			}
		}
	}
}
