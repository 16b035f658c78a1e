namespace SyneVan
{
    /// <summary>
    /// Port matching for the Windows Firewall exception list.
    /// </summary>
    /// <remarks>
    /// A Local Ports value of <b>Any</b> means no port restriction, so it covers every port.
    /// </remarks>
    internal static class FirewallPortList
    {
        /// <summary>
        /// Whether a Local Ports value — a comma list of Any, numbers, or START-END ranges —
        /// includes the port.
        /// </summary>
        internal static bool Covers(string localPorts, int port)
        {
            // Blank entries from doubled or trailing commas are dropped. An empty string covers no
            // port.
            foreach (string raw in localPorts.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
            {
                if (raw.Equals("Any", StringComparison.OrdinalIgnoreCase)) return true;
                // The dash must not be at position 0. So "-5" parses as the number -5 rather than
                // an open range.
                int dash = raw.IndexOf('-');
                if (dash > 0)
                {
                    // A reversed range such as "90-80" covers nothing. An unparsable entry is
                    // skipped, not treated as a failure.
                    if (int.TryParse(raw[..dash], out int lo) && int.TryParse(raw[(dash + 1)..], out int hi) && port >= lo && port <= hi) return true;
                }
                else if (int.TryParse(raw, out int single) && single == port) return true;
            }
            return false;
        }

        /// <summary>
        /// Whether a rule's protocol allows TCP. Empty, TCP, Any and 6 all count.
        /// </summary>
        internal static bool IsTcp(string protocol)
        {
            string p = protocol.Trim();
            // "6" is the IP protocol number for TCP. A blank protocol counts as unrestricted.
            return p.Length == 0 || p.Equals("TCP", StringComparison.OrdinalIgnoreCase) || p.Equals("Any", StringComparison.OrdinalIgnoreCase) || p == "6";
        }
    }
}
