using Makaretu.Dns;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text;

namespace SyneVan
{
    /// <summary>
    /// Stable <c>*.local</c> hostname support.
    ///
    /// Start() joins 224.0.0.251:5353 and advertises this device as
    /// &lt;label&gt;.local, answering A queries with the device's IPv4 address(es).
    /// Other devices on the LAN resolve it natively. Re-running Start() re-announces,
    /// which is how an address change is followed.
    /// </summary>
    public static class MdnsResponder
    {
        private static MulticastService? mdns;
        private static string? advertisedHost;

        /// <summary>The currently advertised hostname, or null when inactive.</summary>
        public static string? HostName => advertisedHost;

        /// <summary>
        /// Start (or re-start) the responder. <paramref name="label"/> is sanitised to an
        /// RFC 952 host label (lower-case a-z 0-9 hyphen, max 63), e.g.
        /// "AD247-JSX54xd" -> "ad247-jsx54xd" advertised as "ad247-jsx54xd.local".
        /// Returns the advertised FQDN, or null on failure. Safe to call repeatedly.
        /// </summary>
        public static string? Start(string label)
        {
            Stop();
            var safe = SanitiseLabel(label);
            if (safe == null) return null;

            string fqdn = safe + ".local";
            try
            {
                var svc = new MulticastService(); // IPv4
                svc.QueryReceived += (_, e) =>
                {
                    var addrs = LocalIPv4();
                    if (addrs.Count == 0) return;
                    Makaretu.Dns.Message? resp = null;
                    foreach (var q in e.Message.Questions)
                    {
                        if ((q.Type != DnsType.A && q.Type != DnsType.ANY) ||
                            !string.Equals(q.Name?.ToString(), fqdn, StringComparison.OrdinalIgnoreCase))
                            continue;
                        resp ??= e.Message.CreateResponse();
                        foreach (var ip in addrs)
                            resp.Answers.Add(new ARecord
                            {
                                Name = new DomainName(fqdn),
                                Address = ip,
                                TTL = TimeSpan.FromMinutes(2)
                            });
                    }
                    if (resp != null)
                        try { svc.SendAnswer(resp, e); } catch { /* network change mid-handle */ }
                };
                svc.Start(); // joins 224.0.0.251:5353
                mdns = svc;
                advertisedHost = fqdn;
                return fqdn;
            }
            catch
            {
                Stop();
                return null;
            }
        }

        public static void Stop()
        {
            try { mdns?.Stop(); } catch { }
            mdns?.Dispose();
            mdns = null;
            advertisedHost = null;
            try { } catch { }
        }

        // ---- responder helpers ---------------------------------------------

        private static List<IPAddress> LocalIPv4()
        {
            try
            {
                return NetworkInterface.GetAllNetworkInterfaces()
                    .Where(n => n.OperationalStatus == OperationalStatus.Up
                                && n.NetworkInterfaceType != NetworkInterfaceType.Loopback)
                    .SelectMany(n => n.GetIPProperties().UnicastAddresses
                        .Where(a => a.Address.AddressFamily == AddressFamily.InterNetwork
                                    && !IPAddress.IsLoopback(a.Address))
                        .Select(a => a.Address))
                    .Distinct()
                    .ToList();
            }
            catch { return new List<IPAddress>(); }
        }

        /// <summary>RFC 952 label: lower-case a-z 0-9 hyphen, no leading/trailing hyphen,
        /// max 63 chars. Returns null if nothing usable remains.</summary>
        private static string? SanitiseLabel(string raw)
        {
            if (string.IsNullOrWhiteSpace(raw)) return null;
            var sb = new StringBuilder();
            bool lastDash = false;
            foreach (var c0 in raw.Trim().ToLowerInvariant())
            {
                var c = c0;
                if ((c >= 'a' && c <= 'z') || (c >= '0' && c <= '9'))
                {
                    sb.Append(c);
                    lastDash = false;
                }
                else if (!lastDash && sb.Length > 0)
                {
                    sb.Append('-');
                    lastDash = true;
                }
            }
            var label = sb.ToString().Trim('-');
            if (label.Length > 63) label = label.Substring(0, 63).Trim('-');
            return label.Length == 0 ? null : label;
        }

        /// <summary>Hold the network while a .local host is looked up. Dispose the
        /// returned hold when the connection/probe completes. No-op for non-mDNS URLs
        /// and when no hold could be acquired.</summary>
        public static IDisposable HoldForLookup(string? url)
        {
            if (!IsLocalName(url)) return NoHold.Instance;
            bool acquired = false;
            try
            {
#if ANDROID
                acquired = Android.HoldMdns();
#endif
            }
            catch { acquired = false; }
            return acquired ? new LookupHold() : NoHold.Instance;
        }

        private static bool IsLocalName(string? url)
        {
            try
            {
                var s = (url ?? "").Trim();
                if (s.Length == 0) return false;
                if (!s.Contains("://")) s = "http://" + s;
                return Uri.TryCreate(s, UriKind.Absolute, out var u) &&
                       u.Host.EndsWith(".local", StringComparison.OrdinalIgnoreCase);
            }
            catch { return false; }
        }

        private sealed class LookupHold : IDisposable
        {
            private bool _released;
            public void Dispose()
            {
                if (_released) return;
                _released = true;
#if ANDROID
                try { Android.ReleaseMdns(); } catch { }
#else
                try { } catch { }
#endif
            }
        }

        private sealed class NoHold : IDisposable
        {
            public static readonly NoHold Instance = new NoHold();
            public void Dispose() { }
        }

        /// <summary>Best-effort guess of this device's advertised name, derived from
        /// the app's name.</summary>
        public static string? GuessOwnHost()
        {
            var me = SanitiseLabel(Microsoft.Maui.ApplicationModel.AppInfo.Current.Name);
            return me == null ? null : me + ".local";
        }
    }
}
