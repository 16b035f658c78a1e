using System.Globalization;

namespace SyneVan;

/// <summary>
/// Other people's passport details are kept on this phone for three months after they last
/// arrived (or were typed here); then they are cleared, and a notice of whose were cleared is kept
/// for the crew manifest page. Your own record is never cleared.
/// </summary>
internal static class PassportRetention
{
    const int KeepMonths = 3;

    static string BoatPart() => AppSettings.BoatId?.ToString() ?? "local";
    static string ClearedAtKey() => $"PassportClearedAt::{BoatPart()}";
    static string ClearedNamesKey() => $"PassportClearedNames::{BoatPart()}";

    /// <summary>
    /// Clears the details that are due, then reports the last clearing: when, and whose.
    /// False when nothing has ever been cleared on this boat.
    /// </summary>
    internal static bool TryGetLastNotice(out DateTime cleared, out string names)
    {
        ClearDue(DateTime.Now);
        cleared = default;
        names = "";
        try
        {
            if (!DateTime.TryParse(Preferences.Get(ClearedAtKey(), ""), null, DateTimeStyles.RoundtripKind, out cleared))
                return false;
            names = Preferences.Get(ClearedNamesKey(), "");
            return true;
        }
        catch { return false; }
    }

    /// <summary>Clears other people's details stamped more than three months before now.</summary>
    static void ClearDue(DateTime now)
    {
        try
        {
            var me = AppSettings.MyCrewId;
            var crew = FileManager.LoadAllKnownCrew();
            var due = crew.Where(c => c.Id != me
                                      && c.PassportDetailsAt is { } at && at.AddMonths(KeepMonths) <= now
                                      && PassportDetails.HasAny(c)).ToList();
            if (due.Count == 0) return;

            var ids = due.Select(c => c.Id).ToHashSet();
            foreach (var c in due) PassportDetails.Clear(c);
            FileManager.SaveAllKnownCrew(crew);

            // The race crew holds copies of the same records.
            var raceCrew = FileManager.LoadRaceCrew();
            var raceDue = raceCrew.Where(c => ids.Contains(c.Id)).ToList();
            if (raceDue.Count > 0)
            {
                foreach (var c in raceDue) PassportDetails.Clear(c);
                FileManager.SaveRaceCrew(raceCrew);
            }

            Preferences.Set(ClearedAtKey(), now.ToString("o", CultureInfo.InvariantCulture));
            Preferences.Set(ClearedNamesKey(), string.Join(", ", due.Select(c => c.DisplayName)));
        }
        catch (Exception ex) { CrashLog.Record("Passport retention", ex); }
    }
}
