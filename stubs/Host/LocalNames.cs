// Part of stubs/Host, which stands in for the platform (device + screen) that runs SyneVan.
// Stands in for a phone's own lookup of `NAME.local` names: Android and iOS ask the WiFi by mDNS
// (a query to 224.0.0.251:5353, answered by the device of that name), which this machine's resolver
// (DNS only) does not. On a phone (`--platform android`) Dns.GetHostAddressesAsync for a .local
// name, which every HttpClient connection goes through, asks the device's links with
// Makaretu.Dns.Multicast (the package the app's own MdnsResponder answers with) and gives the
// IPv4 addresses answered within 3 s (kept for the answer's time to live, as a phone's resolver
// keeps them), else "host not found"; every other name goes to the system's resolver as before.
// A Harmony prefix, as Dns has no hook.
using System.Net;
using System.Net.Sockets;
using HarmonyLib;
using Makaretu.Dns;

namespace SyneVan.Host;

static class LocalNames
{
    static bool applied;
    static MulticastService? link;
    static readonly Dictionary<string, (IPAddress[] Addresses, DateTime Until)> known = new(StringComparer.OrdinalIgnoreCase);

    public static void Apply()
    {
        if (applied) return;
        applied = true;
        new Harmony("synevan.host.localnames").Patch(
            typeof(Dns).GetMethod(nameof(Dns.GetHostAddressesAsync), [typeof(string), typeof(AddressFamily), typeof(CancellationToken)]),
            new HarmonyMethod(typeof(LocalNames), nameof(Lookup)));
    }

    static bool Lookup(string hostNameOrAddress, CancellationToken cancellationToken, ref Task<IPAddress[]> __result)
    {
        var name = (hostNameOrAddress ?? "").TrimEnd('.');
        if (!name.EndsWith(".local", StringComparison.OrdinalIgnoreCase)) return true;
        __result = AskAsync(name, cancellationToken);
        return false;
    }

    static async Task<IPAddress[]> AskAsync(string name, CancellationToken cancel)
    {
        lock (known)
        {
            if (known.TryGetValue(name, out var kept) && kept.Until > DateTime.UtcNow) return kept.Addresses;
            if (link is null) { link = new MulticastService { UseIpv6 = false, IgnoreDuplicateMessages = false }; link.Start(); }
        }
        var query = new Message();
        query.Questions.Add(new Question { Name = name, Type = DnsType.A });
        using var wait = CancellationTokenSource.CreateLinkedTokenSource(cancel);
        wait.CancelAfter(TimeSpan.FromSeconds(3));
        try
        {
            var answer = await link.ResolveAsync(query, wait.Token);
            var records = answer.Answers.OfType<ARecord>().Where(a => a.Name == new DomainName(name)).ToList();
            var found = records.Select(a => a.Address).Distinct().ToArray();
            if (found.Length > 0)
            {
                lock (known) known[name] = (found, DateTime.UtcNow + records.Min(a => a.TTL));
                return found;
            }
        }
        catch (OperationCanceledException) when (!cancel.IsCancellationRequested) { }
        throw new SocketException((int)SocketError.HostNotFound);
    }
}
