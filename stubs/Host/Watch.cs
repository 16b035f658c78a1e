// Part of stubs/Host. Stands in for the smartwatch link: the platform's Garmin Connect IQ transport
// (IWatchSyncTransport) and, at its far end, the SyneVan watch app on the wearer's wrist. The start
// registers it through WatchSyncBridge.UseTransport, as the platform bootstrap would. It takes the
// payloads the app pushes (answering TOO_LARGE past a size, as a watch short of memory does) and
// sends the watch's reports back the way the platform's return channel does:
// WatchReportBody.Build → BoatServer.ApplyWatchReport.
// Command: `watch` (what the watch holds) | `watch limit BYTES` | `watch json` (the last payload) |
// `watch REPORT...`, e.g. `watch battery 80`, `watch endRace fromRace=1 ago=30`, `watch apMin 10`.
using System.Runtime.CompilerServices;
using System.Text.Json;

namespace SyneVan.Host;

public sealed class WatchStandIn(AppHost host) : IWatchSyncTransport
{
    /// <summary>The watch that the latest start connected.</summary>
    public static WatchStandIn? Current { get; private set; }

    [ModuleInitializer]
    internal static void Register()
    {
        AppHost.Installing += h => WatchSyncBridge.UseTransport(Current = new WatchStandIn(h));
        AppHost.Commands["watch"] = (h, rest) => Current?.Command(rest) ?? "[watch] no watch is connected";
    }

    readonly object gate = new();
    /// <summary>A payload longer than this (characters of JSON) is refused with TOO_LARGE.</summary>
    public int Limit { get; set; } = 32_000;
    public int Pushes { get; private set; }
    public string? LastJson { get; private set; }

    public bool IsAvailable => true;

    public Task<WatchSyncResult> PushAsync(string json)
    {
        lock (gate)
        {
            if (json.Length > Limit)
            {
                host.Print($"[watch] refused a payload of {json.Length} characters: TOO_LARGE (limit {Limit})");
                return Task.FromResult(WatchSyncResult.Fail($"TOO_LARGE ({json.Length} > {Limit})"));
            }
            Pushes++;
            LastJson = json;
        }
        host.Print("[watch] received " + Summary(json));
        return Task.FromResult(WatchSyncResult.Success());
    }

    string? Command(string rest)
    {
        var words = rest.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (words.Length == 0)
            lock (gate) return LastJson is null ? "[watch] nothing received yet" : $"[watch] {Pushes} payload(s) received; holds {Summary(LastJson)}";
        if (words[0].Equals("limit", StringComparison.OrdinalIgnoreCase) && words.Length == 2 && int.TryParse(words[1], out var limit))
        {
            Limit = limit;
            return $"[watch] payloads over {limit} characters are refused (TOO_LARGE)";
        }
        if (words[0].Equals("json", StringComparison.OrdinalIgnoreCase))
            lock (gate) return "[watch] " + (LastJson ?? "nothing received yet");

        // A report: KEY VALUE, KEY=VALUE, or a bare KEY meaning true.
        var fields = new Dictionary<string, string>();
        for (var i = 0; i < words.Length; i++)
        {
            var cut = words[i].IndexOf('=');
            if (cut > 0) fields[words[i][..cut]] = words[i][(cut + 1)..];
            else if (i + 1 < words.Length && !words[i + 1].Contains('=') && double.TryParse(words[i + 1], System.Globalization.CultureInfo.InvariantCulture, out _))
                fields[words[i]] = words[++i];
            else fields[words[i]] = "true";
        }
        var body = WatchReportBody.Build(From(), fields);
        var applied = BoatServer.ApplyWatchReport(body);
        return $"[watch] sent {body} → {(applied ? "applied" : "not applied")}";
    }

    /// <summary>The watch app's wire name: the pairing id it was given in the last payload ("me"),
    /// else the phone owner's.</summary>
    string From()
    {
        lock (gate)
            if (LastJson is not null)
                using (var doc = JsonDocument.Parse(LastJson))
                    if (doc.RootElement.TryGetProperty("me", out var me) && me.ValueKind == JsonValueKind.String)
                        return me.GetString()!;
        return AppSettings.MyCrewId is Guid id ? WatchPairingId.Format(id, FileManager.LoadAllKnownCrew().Select(c => c.Id).ToList()) : "";
    }

    static string Summary(string json)
    {
        try
        {
            using var doc = JsonDocument.Parse(json);
            var r = doc.RootElement;
            int Count(string key) => r.TryGetProperty(key, out var a) && a.ValueKind == JsonValueKind.Array ? a.GetArrayLength() : 0;
            string Text(string key) => r.TryGetProperty(key, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString()! : "";
            return $"{Count("shifts")} shifts, {Count("crew")} crew, {Count("events")} events, boat \"{Text("boatName")}\", race \"{Text("raceName")}\" ({json.Length} characters)";
        }
        catch (JsonException) { return $"an unreadable payload ({json.Length} characters)"; }
    }
}
