/*
 * Keeps one TCP connection to a server and splits the incoming byte stream into messages, each
 * ended by a zero byte. Connect resolves the name, connects an IPv4 socket and starts an
 * asynchronous receive. WaitForData and OnDataReceived then take turns: each completed receive is
 * appended to _dataBuffer at _bufferPos, complete messages go to the IPObserver, and the receive
 * is started again. Outgoing text is ASCII-encoded and ends in CRLF, or in a zero byte when sent
 * through SendWithNull. Passing null to the observer signals that the connection was lost.
 */
using System;
using System.Net.Sockets;
using System.Text;
using System.Net;
using System.Windows;

using xCall;

namespace xCall
{
    public class IPLink
    {
        /// <summary>
        /// NoDNS is returned both when name resolution throws and when it returns no address.
        /// NoConnection is returned when a socket already exists or connecting fails.
        /// </summary>
        public enum ConnectResult { OK, NoConnection, NoDNS }

        static ASCIIEncoding _asciiEncoder = new ASCIIEncoding();
        /// <summary>
        /// Holds received bytes from index 0 up to _bufferPos. A receive is only ever offered the
        /// space left after that point.
        /// </summary>
        byte[] _dataBuffer = new byte[20000];
        byte[] _tmp = new byte[2000];

        Socket _socket = null;

        IPObserver _observer;

        public IPLink(IPObserver observer)
        {
            _observer = observer;
        }

        public ConnectResult Connect(string servername, int port)
        {
            // A connected socket returns OK at once. Note that name resolution below runs before
            // the check for an existing socket.
            if (_socket != null && _socket.Connected) return ConnectResult.OK;

            IPAddress[] ipaddr = null;

            try     // DNS, IP ?
            {
                ipaddr = System.Net.Dns.GetHostAddresses(servername);
            }
            catch (Exception e)     // IP ?
            {
                Log.W("Connect: {0}", e.Message);
                return ConnectResult.NoDNS;
            }

            // A socket that exists but is not connected is not replaced. The caller must call
            // Close first so that _socket is null again.
            if (_socket != null)
            {
                Log.W("socket already there");
                return ConnectResult.NoConnection;
            }

            _socket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);

            // The socket is created for IPv4 only, so the first IPv4 address returned by DNS is
            // tried, or the first address when there is none.
            if (ipaddr.Length > 0)
            {
                IPAddress addr = Array.Find(ipaddr, a => a.AddressFamily == AddressFamily.InterNetwork) ?? ipaddr[0];
                Log.W(String.Format("Opening IP {0} on port {1}", addr, port));
                IPEndPoint remoteEP = new IPEndPoint(addr, port);
                try
                {
                    _socket.Connect(remoteEP);
                }
                catch (Exception e)
                {
                    Log.W("Exception while connecting socket: {0}", e.ToString());
                    _socket.Close();
                    _socket = null;
                    return ConnectResult.NoConnection;
                }
                // The receive loop starts only after a successful connect. From then on
                // OnDataReceived starts each following receive.
                this.WaitForData();
                return ConnectResult.OK;
            }
            else
            {
                // _socket is cleared so that a later Connect can create a new socket.
                MessageBox.Show(String.Format("Cannot connect to {0}", servername));
                _socket = null;
                return ConnectResult.NoDNS;
            }
        }

        /// <summary>
        /// Once _socket is null, any receive callback that still arrives returns at once without
        /// notifying the observer.
        /// </summary>
        public void Close()
        {
            Log.W("Closing Link");
            if (_socket != null)
                _socket.Close();
            _socket = null;
        }

        /// <summary>
        /// Uses String.Format placeholders such as {0}, then sends the result as one
        /// CRLF-terminated line.
        /// </summary>
        public void Send(String s, params object[] args)
        {
            Send(String.Format(s, args));
        }

        /// <summary>
        /// Call this only after Connect has created the socket, because _socket is read directly.
        /// While the socket is not connected, the text is only logged and dropped.
        /// </summary>
        public void Send(string data)
        {
            data += "\r\n";     // appdend newline at end.
            if (_socket.Connected)
            {
                Byte[] byData = IPLink.StrToByteArray(data);
                _socket.Send(byData);
                Log.W("<- {0}", data);
            }
            else
                Log.W("not connected while trying to send {0}", data);
        }

        /// <summary>
        /// Ends the text with a zero byte, the same terminator the receive side splits on. Unlike
        /// Send, a successful send is not logged.
        /// </summary>
        public void SendWithNull(string data)
        {
            data += "\0";     // appdend NULL at end.
            if (_socket.Connected)
            {
                Byte[] byData = IPLink.StrToByteArray(data);
                _socket.Send(byData);
            }
            else
                Log.W("not connected while trying to send {0}", data);
        }

        /// <summary>
        /// Returns the local address this connection uses, or null while the socket is not
        /// connected.
        /// </summary>
        public string OwnIP     // IP used for connection
        {
            get
            {
                if (_socket.Connected)
                    return ((IPEndPoint)_socket.LocalEndPoint).Address.ToString();
                return null;
            }
        }

        /// <summary>
        /// Receives into the free tail of _dataBuffer starting at _bufferPos. An incomplete message
        /// left at the front by OnDataReceived is therefore extended rather than overwritten.
        /// </summary>
        private void WaitForData()      // wait for incoming data
        {
            if (_bufferPos > 0)
            {
                Log.W("reading into buffer: {0}", Encoding.ASCII.GetString(_dataBuffer, 0, _bufferPos - 1));
            }
            _socket.BeginReceive(
                _dataBuffer,
                _bufferPos,
                _dataBuffer.Length - _bufferPos,
                SocketFlags.None,
                new AsyncCallback(
                    OnDataReceived
                ),
                null
            );
        }

        /// <summary>
        /// The number of bytes at the front of _dataBuffer that were received but not yet delivered
        /// as a complete message.
        /// </summary>
        int _bufferPos = 0;

        /// <summary>
        /// Runs as the completion callback of BeginReceive on a thread the runtime picks, so the
        /// observer is called on that thread and not on the caller's. If the received data holds no
        /// zero byte, nothing is delivered and _bufferPos just grows until a terminator arrives.
        /// </summary>
        public void OnDataReceived(IAsyncResult asyn)
        {
            int nBytes = 0;

            if (_socket == null)
            {
                return;
            }

            try
            {
                SocketError err;
                nBytes = _socket.EndReceive(asyn, out err);

                // A receive error, or 0 bytes when the server closed the connection, reports null
                // to the observer, which marks the disconnect, and receiving stops.
                if (err != SocketError.Success || nBytes == 0)
                {
                    if (_observer != null)
                        _observer.OnData(null);
                    _socket.Close();
                    return;
                }

                Encoding asciiEncoding = Encoding.ASCII;

                // Example: with "abc" left over (_bufferPos 3), receiving "d\0ef\0" makes
                // _bufferPos 8. The loop delivers "abcd", then "ef", whose zero sits at _bufferPos
                // - 1, so _bufferPos is reset to 0.
                _bufferPos += nBytes;

                int start = 0;

                int pos = System.Array.IndexOf<byte>(_dataBuffer, 0, start);
                // The search runs over the whole array, so it can find zero bytes past the
                // received data; the bound on _bufferPos ignores those.
                while (pos != -1 && pos < _bufferPos)
                {
                    // The message excludes its zero terminator and is decoded as ASCII.
                    string data = asciiEncoding.GetString(_dataBuffer, start, pos - start);
                    Log.W("> {0}", data);
                    if (_observer != null)
                        _observer.OnData(data);

                    // The message ends the received data, so nothing is kept.
                    if (pos == _bufferPos - 1)
                    {
                        _bufferPos = 0;
                        break;
                    }

                    // Steps past the terminator to the first byte of the next message.
                    start = pos + 1;    // we nowstart here.

                    pos = System.Array.IndexOf<byte>(_dataBuffer, 0, start);

                    // handling overflow for next iteration
                    if (pos == -1 || pos >= _bufferPos)
                    {
                        // The unfinished tail is moved to the front of a fresh array of the same
                        // size, and _bufferPos becomes its length, which also ends the loop.
                        // Example: after "abcd" is delivered from "abcd\0ef", "ef" moves to index
                        // 0 and _bufferPos becomes 2.
                        byte[] tmp = new byte[_dataBuffer.Length];
                        int idx = 0;

                        for (int i = start; i < _bufferPos && idx < tmp.Length; i++)
                        {
                            tmp[idx++] = _dataBuffer[i];
                        }

                        _dataBuffer = tmp;
                        _bufferPos = idx;
                    }
                }

                // The next receive starts only after all complete messages in this chunk have been
                // handed on.
                WaitForData();
            }
            catch
            {
                // Any exception during processing, such as EndReceive on a closed socket, is
                // reported as null, just like a disconnect. No new receive is started.
                if (_observer != null)
                    _observer.OnData(null);
            }
        }

        // takes string and returns an array of bytes that can be sent
        // via ASCII
        public static Byte[] StrToByteArray(string str)
        {
            // ASCIIEncoding replaces characters outside ASCII with '?', so such text is not sent
            // unchanged.
            return _asciiEncoder.GetBytes(str);
        }
    }
}
