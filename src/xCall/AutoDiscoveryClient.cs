/*
 * Finds a server by sending a fixed UDP probe to a port and reading one reply. The constructor
 * sets up the shared UdpClient with broadcast on and a receive timeout. FindServer returns the
 * second space-separated word of a reply that starts with ACK, or an empty string.
 */
using System;
using System.Text;
using System.Net.Sockets;
using System.Net;

namespace xCall
{
    public class AutoDiscoveryClient
    {
        /// <summary>
        /// This is in milliseconds, so Receive in FindServer blocks for at most ten seconds before
        /// it throws a SocketException.
        /// </summary>
        private int AutoDiscoveryTimeout = 10000;
        UdpClient _udp;
        byte[] packetBytes = new byte[] { 0x41, 0x42, 0x43 };

        public AutoDiscoveryClient()
        {
            _udp = new UdpClient();
            _udp.EnableBroadcast = true;
            _udp.Client.ReceiveTimeout = AutoDiscoveryTimeout;
        }

        ~AutoDiscoveryClient()
        {
            _udp.Close();
        }

        public string FindServer(int port)
        {
            String answer = "";
            try
            {
                // The named property DiscoveryAddress sends the probe to one address instead of the broadcast.
                string address;
                if (!SettingsDlg.S.GetNamedProperty("DiscoveryAddress", out address)) address = "255.255.255.255";
                IPEndPoint endPoint = new IPEndPoint(IPAddress.Parse(address), port);
                _udp.Send(packetBytes, packetBytes.Length, endPoint);
                // Receive overwrites endPoint with the sender's address. A timeout lands in the
                // catch below and leaves the answer empty.
                byte[] buf = _udp.Receive(ref endPoint);

                string s = UTF8Encoding.ASCII.GetString(buf, 0, buf.Length);
                if (s.StartsWith("ACK", StringComparison.Ordinal))
                {
                    string[] split = s.Split(' ');
                    if (split.Length > 1)
                        answer = split[1];
                }
            }
            catch (SocketException e)
            {
                Log.W("AutoDiscovery::Exception " + e.Message);
            }
            return answer;
        }
    }
}
