// Replacement for Lidgren.Network, written for Final Days from the game's calls: NetTime, NetUtility, NetException
// and the statistics counters.
using System;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Net.Sockets;

namespace Lidgren.Network
{
    public static class NetTime
    {
        private static readonly long StartTicks = Stopwatch.GetTimestamp();

        /// <summary>Seconds since the process first touched the network library; monotonic.</summary>
        public static double Now => (Stopwatch.GetTimestamp() - StartTicks) / (double)Stopwatch.Frequency;

    }

    public static class NetUtility
    {
        public static int BytesToHoldBits(int numberOfBits) => (numberOfBits + 7) / 8;

        public static string ToHexString(long data) => ((ulong)data).ToString("X16");

        public static string ToHexString(byte[] data) => Convert.ToHexString(data);

        /// <summary>Parses or looks up a host name, preferring IPv4. Throws SocketException when the name is unknown.</summary>
        public static IPAddress Resolve(string ipOrHost)
        {
            if (string.IsNullOrWhiteSpace(ipOrHost)) throw new ArgumentException("Supplied string must not be empty", nameof(ipOrHost));
            ipOrHost = ipOrHost.Trim();
            if (IPAddress.TryParse(ipOrHost, out IPAddress parsed)) return parsed;

            IPAddress[] addresses = Dns.GetHostAddresses(ipOrHost);
            return addresses.FirstOrDefault(a => a.AddressFamily == AddressFamily.InterNetwork)
                   ?? addresses.FirstOrDefault()
                   ?? throw new SocketException((int)SocketError.HostNotFound);
        }

        public static IPEndPoint Resolve(string ipOrHost, int port) => new IPEndPoint(Resolve(ipOrHost), port);
    }

    public class NetException : Exception
    {
        public NetException()
        {
        }

        public NetException(string message) : base(message)
        {
        }

        public NetException(string message, Exception inner) : base(message, inner)
        {
        }
    }

    /// <summary>Datagram, byte and resend counters for a whole peer.</summary>
    public class NetPeerStatistics
    {
        public long SentBytes { get; internal set; }
        public long ReceivedBytes { get; internal set; }
        public long SentPackets { get; internal set; }
        public long ReceivedPackets { get; internal set; }
        public long ResentMessages { get; internal set; }
    }

    /// <summary>The same counters for one connection.</summary>
    public class NetConnectionStatistics : NetPeerStatistics
    {
    }
}
