/*
 * Listens on UDP port 1759 on a background thread for 24-byte packets that carry a MAC address and
 * IPv4 settings. It raises NetworkSettingsChanged on that thread when the IP is nonzero, the MAC
 * matches NetUtilVL.MACAddress and no service user is configured. Close clears the flag and closes
 * the socket, which interrupts the blocking Receive and ends the loop.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Britetec.Util;
using System.Management;
using System.Net.NetworkInformation;

namespace Britetec.VidosLite
{
public class UdpServer
{
	/// <summary>
	/// Static, so the port is bound once, when the type is first used, and every instance shares
	/// it.
	/// </summary>
	private static readonly UdpClient m_udpClient = new UdpClient(1759);
	private readonly Thread m_listenThread;
	private bool m_running = true;

	public delegate void NetworkSettingsChangedDelegate(uint ip, uint subnet, uint gateway);
	public event NetworkSettingsChangedDelegate NetworkSettingsChanged;

	public UdpServer()
	{
		m_listenThread = new Thread(ListenForClients);
		m_listenThread.Start();
	} // UdpServer()

	public void Close()
	{
		m_running = false;
		m_udpClient.Close();
	} // Close()
	
	private void ListenForClients()
	{
		try 
		{
		    IPEndPoint sender = new IPEndPoint(IPAddress.Any, 0);

		    while (m_running && m_udpClient != null && m_udpClient.Client != null) 
		    {
		    	byte[] receivedData = new byte[1];
		    	try
		    	{
		    		receivedData = m_udpClient.Receive(ref sender);
		    	}
		    	catch (SocketException e)
		    	{
		    		if (e.ErrorCode == 10004) continue; // interrupted by call to close, happens on a regular basis
		    	}

		    	// Bytes 0-5 hold the MAC, and the IP, subnet and gateway are read little-endian at
		    	// offsets 8, 12 and 16. A failed receive leaves the one-byte buffer, so that pass
		    	// is skipped.
		    	if (receivedData != null && receivedData.Length == 24)
			    {
			    	byte[] mac = new byte[6];
			    	ConvertArrayVL.Copy(ref mac, 0, 6, receivedData);
					uint ip      = (uint)ConvertArrayVL.ToInt32(receivedData,  8, 4, ByteOrderVL.LittleEndian);
					uint subnet  = (uint)ConvertArrayVL.ToInt32(receivedData, 12, 4, ByteOrderVL.LittleEndian);
					uint gateway = (uint)ConvertArrayVL.ToInt32(receivedData, 16, 4, ByteOrderVL.LittleEndian);

					if (ip != 0)
					{
						if (NetUtilVL.GetMacAddressString(mac, 0) == NetUtilVL.MACAddress)
						{
							string user = Config.GetString("users/service", "");
							if (user == "")
							{
								if (NetworkSettingsChanged != null)
									NetworkSettingsChanged(ip, subnet, gateway);
							}
						}
					}
				}
		    }
		}
		catch (Exception)
		{
		}
	} // ListenForClients()
} // UdpServer()
}
