namespace SyneVan;

/// <summary>
/// Pure rounding math — their corrected time minus ours, so
/// negative = ahead of us, positive = behind.
/// </summary>
public static class MarkPingCalc
{
    public static TimeSpan? DeltaVsUs(
        HandicapType ourType, double ourRating, DateTime ourStart, DateTime ourPing,
        HandicapType theirType, double theirRating, DateTime theirStart, DateTime theirPing)
    {
        var ourElapsed = ourPing - ourStart;
        var theirElapsed = theirPing - theirStart;
        // An elapsed time of exactly zero is allowed. Only a ping earlier than its own start gives
        // null.
        if (ourElapsed < TimeSpan.Zero || theirElapsed < TimeSpan.Zero) // ping before start
            return null;
        var ourCorrected = HandicapCalc.ComputeCorrected(ourType, ourRating, ourElapsed, 0);
        var theirCorrected = HandicapCalc.ComputeCorrected(theirType, theirRating, theirElapsed, 0);
        // For example, their corrected time of 1:05:00 minus our 1:02:00 gives +3 minutes, meaning
        // they are behind us.
        return theirCorrected - ourCorrected;
    }
}
