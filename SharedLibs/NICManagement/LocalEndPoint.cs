using System;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;

namespace NICManagement
{
	/// <summary>Finds the local address to bind to from a NIC affinity setting.</summary>
	public class LocalEndPoint
	{
		/// <summary>szOwner names the part asking.</summary>
		public LocalEndPoint(string szOwner)
		{
		}

		/// <summary>
		/// "Any": the first IPv4 address of an interface that is up and not loopback. Otherwise the
		/// first IPv4 address of the interface with that name (e.g. "lo" gives 127.0.0.1). Null when none.
		/// </summary>
		public IPAddress GetLocalIPAddress(string szNicAffinity)
		{
			bool bAny = string.Compare(szNicAffinity, "Any", true) == 0;
			foreach (NetworkInterface nic in NetworkInterface.GetAllNetworkInterfaces())
			{
				bool bPick = bAny
					? (nic.OperationalStatus == OperationalStatus.Up && nic.NetworkInterfaceType != NetworkInterfaceType.Loopback)
					: string.Compare(nic.Name, szNicAffinity, true) == 0;
				if (!bPick)
				{
					continue;
				}
				foreach (UnicastIPAddressInformation address in nic.GetIPProperties().UnicastAddresses)
				{
					if (address.Address.AddressFamily == AddressFamily.InterNetwork && !(bAny && IPAddress.IsLoopback(address.Address)))
					{
						return address.Address;
					}
				}
			}
			return null;
		}
	}
}
