using System.Globalization;

namespace SyneVan
{
    /// <summary>
    /// Whether a watch's when-first-opened date should replace the record of the same name.
    /// Pure, so the rule can be exercised without a device.
    /// </summary>
    /// <remarks>
    /// The earliest plausible date wins. A missing value, a value before
    /// <see cref="EarliestPlausibleUtc"/> or one in the future never replaces what is held.
    /// </remarks>
    internal static class FirstOpened
    {
        /// <summary>
        /// The earliest sane value. Anything before it comes from a wrong or unreadable clock
        /// and would otherwise beat every real date on the box forever.
        /// </summary>
        public static readonly DateTime EarliestPlausibleUtc = new(2020, 1, 1, 0, 0, 0, DateTimeKind.Utc);

        /// <summary>
        /// Normalises a value to UTC. Local values are converted; a value whose Kind is
        /// <c>Unspecified</c> — as one read back from the database is — is taken to be UTC already.
        /// </summary>
        public static DateTime AsUtc(DateTime d)
            => d.Kind switch
            {
                DateTimeKind.Utc => d,
                DateTimeKind.Local => d.ToUniversalTime(),
                _ => DateTime.SpecifyKind(d, DateTimeKind.Utc),
            };

        /// <summary>
        /// Writes the value as a round-trip UTC timestamp, independent of the machine's culture.
        /// </summary>
        public static string Format(DateTime at)
            => AsUtc(at).ToString("o", CultureInfo.InvariantCulture);

        /// <summary>
        /// Reads a value the peer wrote with <see cref="Format"/>. Returns <c>null</c> for
        /// a blank or unreadable value.
        /// </summary>
        public static DateTime? Parse(string? raw)
        {
            if (string.IsNullOrWhiteSpace(raw)) return null;
            // Parsing uses RoundtripKind, so a trailing Z or offset sets the Kind. A value without
            // either comes back Unspecified and is then taken as UTC.
            return DateTime.TryParse(raw, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var at) ? AsUtc(at) : null;
        }

        /// <summary>
        /// Whether the watch's value replaces what is held. Both dates are normalised to UTC
        /// before comparing, and an equal instant does not replace.
        /// </summary>
        public static bool Replaces(DateTime? held, DateTime? offered, DateTime nowUtc)
        {
            // A missing offer never replaces, even when nothing is held.
            if (offered is not { } raw) return false;
            var o = AsUtc(raw);
            // nowUtc is compared without normalising, so callers must pass a UTC value. An offered
            // 2019-12-31 or a date after now is rejected.
            if (o < EarliestPlausibleUtc || o > nowUtc) return false;
            // With nothing held, any plausible offer wins. Otherwise it must be strictly earlier,
            // so 09:00Z beats a held 10:00Z.
            return held is not { } raw2 || o < AsUtc(raw2);
        }
    }
}
