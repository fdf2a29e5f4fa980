using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading;
using Xunit;

namespace xCall.Tests
{
	public class IPLinkTests : IPObserver
	{
		readonly List<string> _got = new List<string>();

		void IPObserver.OnData(string data)
		{
			lock (_got) { _got.Add(data); Monitor.PulseAll(_got); }
		}

		void Until(int count)
		{
			lock (_got)
				while (_got.Count < count && Monitor.Wait(_got, 2000)) { }
		}

		[Fact]
		public void MessagesSplitAcrossReadsArriveWholeAndNoneIsLost()
		{
			TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
			listener.Start();
			Socket client = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
			client.Connect(IPAddress.Loopback, ((IPEndPoint)listener.LocalEndpoint).Port);
			Socket server = listener.AcceptSocket();

			// Connect names WPF's MessageBox, so the connected socket is handed to the link directly.
			IPLink link = new IPLink(this);
			typeof(IPLink).GetField("_socket", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(link, client);
			typeof(IPLink).GetMethod("WaitForData", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(link, null);

			// "tw" is kept; in the next read (4 bytes) a NUL falls at index 3, mid-buffer
			server.Send(Encoding.ASCII.GetBytes("one\0tw"));
			Until(1);
			server.Send(Encoding.ASCII.GetBytes("o\0x\0"));
			Until(3);

			// a fragment followed by a zero left in the buffer is not yet a message
			server.Send(Encoding.ASCII.GetBytes("<pa"));
			Thread.Sleep(300);
			server.Send(Encoding.ASCII.GetBytes("rtial/>\0"));
			Until(4);

			lock (_got)
				Assert.Equal(new[] { "one", "two", "x", "<partial/>" }, _got);
			link.Close();
			server.Close();
			listener.Stop();
		}
	}
}
