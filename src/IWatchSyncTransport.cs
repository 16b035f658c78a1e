namespace SyneVan;

/// <summary>
/// Result of a Garmin-watch sync attempt.
/// </summary>
public readonly struct WatchSyncResult
{
    /// <summary>
    /// Reason recorded when a send timed out without the watch answering.
    /// A later confirmation clears the marker.
    /// </summary>
    public const string SendTimeoutMessage = "Send timed out — watch not reachable.";

    /// <summary>
    /// True only for Success; Fail and NotSupported both leave it false.
    /// </summary>
    public bool Ok { get; }
    /// <summary>
    /// False only from NotSupported; callers use it to tell a missing channel from a failed send.
    /// </summary>
    public bool Supported { get; }
    public string? Message { get; }

    private WatchSyncResult(bool ok, bool supported, string? message)
    {
        Ok = ok;
        Supported = supported;
        Message = message;
    }

    public static WatchSyncResult Success() => new(true, true, null);

    /// <summary>A supported channel that failed to deliver.</summary>
    public static WatchSyncResult Fail(string message) => new(false, true, message);

    /// <summary>No Garmin channel on this platform — the caller falls back.</summary>
    public static WatchSyncResult NotSupported(string message) => new(false, false, message);
}

/// <summary>
/// Transport for pushing the sail schedule + watch settings to the
/// SyneVan Garmin Connect IQ watch app. Platforms without a Garmin channel
/// keep the defaults, which report unsupported.
/// </summary>
public interface IWatchSyncTransport
{
    /// <summary>
    /// Checked by WatchSyncBridge.IsAvailable to gate UI; PushAsync is still callable when this is
    /// false.
    /// </summary>
    bool IsAvailable { get; }

    /// <summary>
    /// A result message containing TOO_LARGE makes the bridge trim the shift list and resend.
    /// </summary>
    Task<WatchSyncResult> PushAsync(string json);

    /// <summary>
    /// Open the watch→phone return channel now, so it is ready before the
    /// watch pushes. Default is a no-op.
    /// </summary>
    Task OpenAsync() => Task.CompletedTask;

    /// <summary>The detailed reason the last <see cref="OpenAsync"/> failed.
    /// Null by default / when open succeeded.</summary>
    string? LastChannelError => null;

    /// <summary>True when the platform transport supports a manual device
    /// selection. Default false.</summary>
    bool CanChooseDevice => false;

    /// <summary>The persisted manually-selected device summary, or null when
    /// none is chosen. Default null.</summary>
    string? DeviceSummary => null;

    /// <summary>
    /// Show the device-picker and persist the chosen device.
    /// Returns the chosen device summary, or null on cancel.
    /// Default no-op returning null.
    /// </summary>
    Task<string?> ChooseDeviceAsync() => Task.FromResult<string?>(null);
}
