using System.Net;

namespace NatTraversal
{
    public static class EndpointParser
    {
        // Splits "host[:port]" or "[v6-address][:port]"; without a port, port keeps its value.
        public static bool TryParse(ref string host, ref int port)
        {
            string name = host;
            string portText = null;
            if (name.StartsWith("["))
            {
                int end = name.IndexOf(']');
                if (end < 0 || (end + 1 < name.Length && name[end + 1] != ':')) return false;
                if (end + 1 < name.Length) portText = name.Substring(end + 2);
                name = name.Substring(1, end - 1);
            }
            else if (name.IndexOf(':') >= 0 && name.IndexOf(':') == name.LastIndexOf(':'))
            {
                portText = name.Substring(name.IndexOf(':') + 1);
                name = name.Substring(0, name.IndexOf(':'));
            }
            int value = port;
            if (portText != null && !(int.TryParse(portText, out value) && value > 0 && value <= 65535)) return false;
            host = name;
            port = value;
            return name.Length > 0;
        }

        // An IP address with an optional port ("a.b.c.d[:port]", "[v6][:port]").
        public static bool TryParse(string text, out IPEndPoint endpoint, int defaultPort)
        {
            endpoint = null;
            string host = text;
            int port = defaultPort;
            IPAddress address;
            if (!TryParse(ref host, ref port) || !IPAddress.TryParse(host, out address)) return false;
            endpoint = new IPEndPoint(address, port);
            return true;
        }
    }
}
