// Stand-in for Steamworks (SteamId, NetIdentity, Connection). Other players are other running copies of the
// start on this machine: a connection sends over UDP on loopback to the peer's port, and Loopback receives.
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;

namespace Steamworks
{
    public struct SteamId { public ulong Value; }

    public static class Loopback
    {
        private static UdpClient socket;

        public static void Open(int port)
        {
            socket?.Dispose();
            socket = new UdpClient(new IPEndPoint(IPAddress.Loopback, port));
        }

        public static void Close() { socket?.Dispose(); socket = null; }

        internal static void Send(int port, byte[] data)
        {
            try { socket?.Send(data, data.Length, new IPEndPoint(IPAddress.Loopback, port)); }
            catch (SocketException) { } // nobody there: lost, as a datagram is
        }

        // Every datagram that has come in, with the port it came from.
        public static List<(int port, byte[] data)> Receive()
        {
            List<(int, byte[])> got = new List<(int, byte[])>();
            while (socket != null)
            {
                try
                {
                    if (socket.Available == 0) break;
                    IPEndPoint from = new IPEndPoint(IPAddress.Any, 0);
                    byte[] b = socket.Receive(ref from);
                    got.Add((from.Port, b));
                }
                catch (SocketException) { break; } // a refused earlier send is reported here on some systems
            }
            return got;
        }
    }
}

namespace Steamworks.Data
{
    public struct NetIdentity { public SteamId SteamId; }

    public struct Connection
    {
        public int Port;
        public void SendMessage(byte[] data) { Loopback.Send(Port, data); }
    }
}
