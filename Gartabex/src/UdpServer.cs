/*
 * Runs a UDP request-reply loop. Start binds a UdpClient on the port and starts a background
 * thread that decodes each datagram as UTF-8 and passes it, with the sender, to the handler. A
 * non-null answer is sent back to that sender. Stop closes the socket, which makes the blocked
 * Receive throw; the loop then sees that its client is no longer _client and ends.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace Gartabex
{
    /// <summary>
    /// Receives text datagrams on a port and sends the handler's answer, when not null, back to the
    /// sender.
    /// </summary>
    public class UdpServer
    {
        private int _port;
        private bool _localOnly;
        private UdpClient _client;

        /// <param name="localOnly">Listens on the loopback address only, instead of every interface.</param>
        public UdpServer(int port, bool localOnly)
        {
            _port = port;
            _localOnly = localOnly;
        }

        public void Start(Func<string, IPEndPoint, string> handler)
        {
            // A second Start while running is ignored, handler included.
            if (_client != null)
                return;
            _client = new UdpClient(new IPEndPoint(_localOnly ? IPAddress.Loopback : IPAddress.Any, _port));
            // The thread keeps its own reference, so after Stop, or Stop followed by Start, it can
            // tell that its socket is no longer _client.
            var client = _client;
            new Thread(() => receive(client, handler)) { IsBackground = true }.Start();
        }

        public void Stop()
        {
            _client?.Close();
            _client = null;
        }

        private void receive(UdpClient client, Func<string, IPEndPoint, string> handler)
        {
            while (true)
            {
                IPEndPoint sender = null;
                try
                {
                    byte[] data = client.Receive(ref sender);
                    string answer = handler(Encoding.UTF8.GetString(data), sender);
                    if (answer != null)
                    {
                        byte[] reply = Encoding.UTF8.GetBytes(answer);
                        client.Send(reply, reply.Length, sender);
                    }
                }
                catch
                {
                    // Only a stopped or replaced client ends the loop; any other error, including
                    // one thrown by the handler, drops that datagram and receiving goes on.
                    if (client != _client)
                        return;
                }
            }
        }
    }
}
