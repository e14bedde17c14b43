using System;
using System.Globalization;

namespace FinalDays.Client.Models
{
    /// <summary>
    /// A server address typed or passed as "host", "host:port" or "[IPv6]:port"; the default port applies when
    /// none is given.
    /// </summary>
    internal class HostAddress
    {
        public string Address { get; }
        public int Port { get; }

        public HostAddress(string address, int defaultPort)
        {
            string text = (address ?? "").Trim();
            Port = defaultPort;

            int portSeparator = text.LastIndexOf(':');
            bool isBareIpv6 = text.IndexOf(':') != portSeparator && !text.StartsWith("[", StringComparison.Ordinal);
            if (portSeparator >= 0 && !isBareIpv6 && (!text.StartsWith("[", StringComparison.Ordinal) || text.IndexOf(']') < portSeparator))
            {
                if (int.TryParse(text.Substring(portSeparator + 1), NumberStyles.None, CultureInfo.InvariantCulture, out int port) && port > 0 && port <= 65535)
                {
                    Port = port;
                }
                text = text.Substring(0, portSeparator);
            }

            Address = text.Trim('[', ']');
        }

        public override string ToString()
        {
            return (Address.Contains(":") ? "[" + Address + "]" : Address) + ":" + Port;
        }
    }
}
