using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;

namespace SyneVan;

/// <summary>
/// This device's addresses on the local network, and the one a phone on the same WiFi is most
/// likely to reach it on.
/// </summary>
internal static class LanAddress
{
    /// <summary>
    /// The IPv4 address to offer other devices: one on a connection with a way out (a default
    /// gateway), a real adapter ahead of a virtual one, a private address ahead of any other.
    /// Null when this device has no usable address.
    /// </summary>
    internal static IPAddress? Best()
    {
        return EnumerateWithGateway()
            .Where(a => a.Address.AddressFamily == AddressFamily.InterNetwork
                        && !IPAddress.IsLoopback(a.Address) && !IsLinkLocal(a.Address))
            .OrderByDescending(a => a.Gateway != null)
            .ThenBy(a => LooksVirtual(a.Name))
            .ThenByDescending(a => IsPrivate(a.Address))
            .Select(a => a.Address)
            .FirstOrDefault();
    }

    /// <summary>
    /// Every IPv4 address on a connection that is up, except loopback, with the connection's name
    /// (the name Windows calls its InterfaceAlias) and its IPv4 default gateway if it has one.
    /// </summary>
    internal static IEnumerable<(string Name, IPAddress Address, IPAddress? Gateway)> EnumerateWithGateway()
    {
        var found = new List<(string Name, IPAddress Address, IPAddress? Gateway)>();
        NetworkInterface[] interfaces;
        try { interfaces = NetworkInterface.GetAllNetworkInterfaces(); }
        catch { return found; }

        foreach (var n in interfaces)
        {
            try
            {
                if (n.OperationalStatus != OperationalStatus.Up
                    || n.NetworkInterfaceType == NetworkInterfaceType.Loopback)
                    continue;
                var props = n.GetIPProperties();
                IPAddress? gateway = null;
                try
                {
                    gateway = props.GatewayAddresses
                        .Select(g => g.Address)
                        .FirstOrDefault(g => g.AddressFamily == AddressFamily.InterNetwork
                                             && !g.Equals(IPAddress.Any));
                }
                catch { gateway = null; }
                foreach (var a in props.UnicastAddresses)
                    if (a.Address.AddressFamily == AddressFamily.InterNetwork)
                        found.Add((n.Name, a.Address, gateway));
            }
            catch
            {
                // An adapter that can't be read is passed over.
            }
        }
        return found;
    }

    private static bool IsLinkLocal(IPAddress a)
    {
        var b = a.GetAddressBytes();
        return b[0] == 169 && b[1] == 254;
    }

    private static bool IsPrivate(IPAddress a)
    {
        var b = a.GetAddressBytes();
        return b[0] == 10 || (b[0] == 172 && b[1] >= 16 && b[1] <= 31) || (b[0] == 192 && b[1] == 168);
    }

    /// <summary>Adapters made by virtual machines and containers, which phones can't reach.</summary>
    private static bool LooksVirtual(string name)
    {
        var n = (name ?? "").ToLowerInvariant();
        return n.Contains("vethernet") || n.Contains("virtual") || n.Contains("vmware") || n.Contains("vbox")
            || n.Contains("hyper-v") || n.Contains("wsl") || n.StartsWith("docker") || n.StartsWith("br-")
            || n.StartsWith("virbr") || n.StartsWith("utun") || n.StartsWith("tun") || n.StartsWith("tap");
    }
}
