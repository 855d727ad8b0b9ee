namespace DDSClientServices
{
	/// <summary>
	/// What a client needs to reach the backup server: its address and port, and the product key it logs in with.
	/// </summary>
	public class DDSClientPeerRemotingServices
	{
		public string m_szServerAddress;
		public int m_iServerPort;
		public string m_szProductKey;

		public DDSClientPeerRemotingServices(string szServerAddress, int iServerPort, string szProductKey)
		{
			m_szServerAddress = szServerAddress;
			m_iServerPort = iServerPort;
			m_szProductKey = szProductKey;
		}
	}
}
