/*
 * Gives SocketListener a TCP socket bound to the loopback address on a chosen port, so only
 * connections from the same machine reach it.
 */
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;

namespace Shared.Ssl.Server
{
    public class TcpSocketListener : SocketListener
    {
        private int _port;
        private bool _reuseAddress;

        public TcpSocketListener(int port, string name, bool quitOnConnectionLost = true, bool reuseAddress = true) : base(name, quitOnConnectionLost)
        {
            _port = port;
            _reuseAddress = reuseAddress;
        }

        protected override Socket CreateListenerSocket()
        {
            var listener = new Socket(SocketType.Stream, ProtocolType.Tcp);

            // On MasOS and Android we need to set this option in order to enable multiple AVD
            if (_reuseAddress)
            {
                listener.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
            }
            else if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            {
                // Without address reuse, on Windows the port is claimed exclusively, so no other
                // socket can bind it at the same time.
                listener.ExclusiveAddressUse = true;
            }

            // With port 0 the system picks a free port.
            listener.Bind(new IPEndPoint(IPAddress.Loopback, _port));
            return listener;
        }
    }
}
