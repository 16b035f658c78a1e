using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Maui.ApplicationModel.DataTransfer;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Controls.Shapes;

namespace SyneVan;

public partial class SailingCvPage : ContentPage
{
    // ── Per-race actions ────────────────────────────────────────────────────
    async Task DeleteManualRace(Guid id)
    {
        // ManualRaces may be null; a missing race is treated as already removed.
        var race = member.ManualRaces?.FirstOrDefault(m => m.Id == id);
        if (race is null) return;                                    // already gone
        if (!await Dialogs.ShowAlert(this, "Delete race?",
            $"Remove {(string.IsNullOrWhiteSpace(race.Name) ? "this race" : race.Name)} from the CV?",
            "Delete", "Cancel")) return;
        member.ManualRaces.RemoveAll(m => m.Id == id);
        // If the race being deleted is open in the form, the form is cleared so a save can't bring
        // back a deleted id.
        if (editingId == id) ResetForm();
        Persist();
        Build();
    }
    async Task DeleteArchiveRace(Guid archiveId, string name)
    {
        if (!await Dialogs.ShowAlert(this, "Remove from CV?",
            $"Take {(string.IsNullOrWhiteSpace(name) ? "this race" : name)} off your Sailing CV?\n\nIt stays on the boat's race record and on everyone else's CV — this only changes yours.",
            "Remove", "Cancel")) return;
        // Stored members may have no list yet.
        member.HiddenArchiveRaceIds ??= new List<Guid>();
        // The check keeps the hidden list free of duplicates when the same race is hidden again.
        if (!member.HiddenArchiveRaceIds.Contains(archiveId))
            member.HiddenArchiveRaceIds.Add(archiveId);
        Persist();
        Build();
    }
    async Task EditArchiveRace(Guid archiveId)
    {
        // If the archive no longer holds the race, nothing happens and no dialog is shown.
        var entry = FileManager.LoadRaceArchive().FirstOrDefault(r => r.Id == archiveId);
        if (entry is null) return;
        if (!await Dialogs.ShowAlert(this, "Edit this race?",
            "This race came from the boat's race record, which is shared. Editing takes a personal copy onto your CV — the boat's record is unchanged.",
            "Edit my copy", "Cancel")) return;

        // Copy it across as a personal race, then hide the original so you see one.
        var copy = new ManualRace
        {
            Name = entry.Name,
            Year = entry.StartedAt == default ? 0 : entry.StartedAt.Year,
            LengthNm = (int)Math.Round(entry.RaceDistanceNm),
            ResultOverallPosition = entry.ResultOverallPosition,
            ResultOverallFleet = entry.ResultOverallFleet,
            ResultClassPosition = entry.ResultClassPosition,
            ResultClassFleet = entry.ResultClassFleet,
        };
        (member.ManualRaces ??= new List<ManualRace>()).Add(copy);
        // The original is hidden so the CV shows only the personal copy, not both.
        member.HiddenArchiveRaceIds ??= new List<Guid>();
        if (!member.HiddenArchiveRaceIds.Contains(archiveId))
            member.HiddenArchiveRaceIds.Add(archiveId);
        Persist();
        Build();
        // This runs after Persist and Build, so the copy is saved and listed before the editor
        // opens on it.
        EditManualRace(copy.Id);                 // jump straight into the editor
    }
    /// <summary>The summary lines joined one per line.</summary>
    static string BuildSummary(List<RaceArchiveEntry> races, List<ManualRace> manual)
        => string.Join("\n", BuildSummaryLines(races, manual).Select(l => l.label));

    static List<(MenuIcon icon, string label)> BuildSummaryLines(List<RaceArchiveEntry> races, List<ManualRace> manual)
    {
        // Regattas are broken out as their own line; the headline count is the
        // non-regatta races plus your own entries.
        var regattas = races.Where(r => CourseTypes.IsRegatta(r.CourseType)).ToList();
        var voyages  = races.Where(r => !CourseTypes.IsRegatta(r.CourseType)).ToList();
        // Archive regattas are left out here because they get their own line. Manual entries add
        // EffectiveCount each, not a flat one.
        int count = voyages.Count + manual.Sum(EffectiveCount);
        // The placeholder shows only when there are neither races nor regattas.
        if (count == 0 && regattas.Count == 0)
            return new() { (MenuIcon.Sailboat, "No races logged yet.") };

        int podiums = races.Count(IsArchivePodium) + manual.Count(IsManualPodium);
        // Years include regatta races, because the span covers everything on the CV. A manual Year
        // of 0 or below means unknown and is skipped.
        var years = races.Select(r => r.StartedAt.Year)
                         .Concat(manual.Where(m => m.Year > 0).Select(m => m.Year))
                         .ToList();

        var parts = new List<(MenuIcon icon, string text)>();
        if (count > 0)
            parts.Add((MenuIcon.Sailboat, $"{count} race{(count == 1 ? "" : "s")}"));
        if (years.Count > 0)
        {
            int lo = years.Min(), hi = years.Max();
            parts.Add((MenuIcon.Calendar, lo == hi ? $"{lo}" : $"{lo} – {hi}"));
        }
        if (podiums > 0)
            parts.Add((MenuIcon.Medal, $"{podiums} podium finish{(podiums == 1 ? "" : "es")}"));

        // Long races are listed once any of them was sailed more than once
        // ("Round Australia, three times") — distance alone wouldn't tell it.
        var longRaces = RaceNameCounts(voyages, manual);
        // Once any name repeats, the whole list is shown, including names sailed only once. The
        // list is already sorted by count, then by name.
        if (longRaces.Any(x => x.count > 1))
            parts.Add((MenuIcon.Globe, string.Join(", ", longRaces.Select(x => $"{x.count}x {x.name}"))));

        // Regatta races are named "Series — Race N": count the distinct series
        // per year, not its races — three races of the same regatta is
        // one regatta on your CV, not three.
        int regattaEvents = regattas.Select(r =>
                                    {
                                        var name = (r.Name ?? "").Trim();
                                        // LastIndexOf keeps an earlier " — Race " inside the
                                        // series name, and cut > 0 stops a name that starts with
                                        // the marker from shrinking to empty. For example, "Winter
                                        // Series — Race 3" started in 2024 becomes ("Winter
                                        // Series", 2024), so its other races collapse into the
                                        // same tuple under Distinct.
                                        int cut = name.LastIndexOf(" — Race ", StringComparison.Ordinal);
                                        // The key is name plus year, so the same series sailed in
                                        // two different years counts as two regattas.
                                        return (cut > 0 ? name.Substring(0, cut) : name, r.StartedAt.Year);
                                    })
                                    .Distinct().Count();
        if (regattaEvents > 0)
            parts.Add((MenuIcon.Flag, $"{regattaEvents} regatta{(regattaEvents == 1 ? "" : "s")}"));
        return parts;
    }

    void BuildSummaryRows(List<RaceArchiveEntry> races, List<ManualRace> manual)
    {
        // Rows are rebuilt from scratch each time, so repeated Builds don't stack duplicates.
        SummaryList.Children.Clear();
        foreach (var (icon, label) in BuildSummaryLines(races, manual))
        {
            var text = new Label { Text = label, FontSize = AppFonts.Size("FontSizeBody"), LineBreakMode = LineBreakMode.WordWrap, VerticalOptions = LayoutOptions.Center };
            var row = new Grid { ColumnDefinitions = { new ColumnDefinition { Width = GridLength.Auto }, new ColumnDefinition { Width = GridLength.Star } }, ColumnSpacing = 8 };
            row.Add(IconDecor.Glyph(icon, 16), 0, 0);
            row.Add(text, 1, 0);
            SummaryList.Children.Add(row);
        }
    }

    /// <summary>Races that count as "long races" — over 500nm — grouped by name,
    /// any year. Manual entries and logged voyages share the same tally, even if
    /// the user typed the name with different capitalisation.</summary>
    static List<(string name, int count)> RaceNameCounts(
        List<RaceArchiveEntry> races, List<ManualRace> manual)
    {
        // Manual races count regardless of year.
        var fromArchive = races.Where(r => r.RaceDistanceNm > LongRaceThresholdNm)
            .Select(r => (name: (r.Name ?? "").Trim(), count: 1));
        // Manual races whose name IsVarious are kept out of the tally, since they don't name one
        // race.
        var fromManual = manual.Where(m => m.LengthNm > LongRaceThresholdNm
                                           && !IsVarious(m.Name))
            .Select(m => (name: (m.Name ?? "").Trim(), count: 1));
        // Blank names are dropped after trimming. Matching ignores case, and the spelling shown is
        // the first in the group, so an archive spelling wins over a manual one.
        return fromArchive.Concat(fromManual)
            .Where(x => x.name.Length > 0)
            .GroupBy(x => x.name, StringComparer.OrdinalIgnoreCase)
            .Select(g => (name: g.First().name, count: g.Sum(x => x.count)))
            .OrderByDescending(x => x.count).ThenBy(x => x.name, StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    /// <summary>1st–3rd only count as a podium when the fleet was bigger than 5
    /// (or unknown), so a 2-boat "club race" 1st doesn't get promoted to a podium.</summary>
    static bool IsPodiumPlacing(int position, int fleet)
        => position is > 0 and <= 3 && (fleet <= 0 || fleet > 5);

    /// <summary>In class only a win counts, with the same fleet rule.</summary>
    static bool IsClassPodiumPlacing(int position, int fleet)
        => position == 1 && (fleet <= 0 || fleet > 5);

    /// <summary>
    /// Only a Finished status counts; a placing stored alongside another status is ignored.
    /// </summary>
    static bool IsArchivePodium(RaceArchiveEntry r)
        => r.ResultStatus == RaceResultStatus.Finished &&
           (IsPodiumPlacing(r.ResultOverallPosition, r.ResultOverallFleet)
            || IsClassPodiumPlacing(r.ResultClassPosition, r.ResultClassFleet));

    /// <summary>Uses the structured result fields when set, otherwise reads the
    /// free-text results.</summary>
    static bool IsManualPodium(ManualRace m)
    {
        // Once numeric results are set, the free-text fields are never consulted, even if they
        // would count.
        if (m.HasNumericResult)
            return IsPodiumPlacing(m.ResultOverallPosition, m.ResultOverallFleet)
                || IsClassPodiumPlacing(m.ResultClassPosition, m.ResultClassFleet);
        // Without numeric results the free text is tried field by field. Class text counts only
        // for a win, and the general Result field uses the overall rule.
        return IsPodiumText(m.ResultOverall)
            || IsPodiumText(m.ResultClass, classWinOnly: true)
            || IsPodiumText(m.Result);
    }

    /// <summary>True if the text starts with 1/2/3 followed by a non-digit (so "12th"
    /// doesn't count) and the implied placing clears the fleet bar — classWinOnly
    /// uses the class-win rule (1st only).</summary>
    static bool IsPodiumText(string? s, bool classWinOnly = false)
    {
        s = (s ?? "").TrimStart();
        if (s.Length == 0 || s[0] is not ('1' or '2' or '3')) return false;
        // This rejects multi-digit placings such as "12th" or "10". A bare "1" passes.
        if (s.Length > 1 && char.IsDigit(s[1])) return false;          // "12th"
        // The first character alone doesn't decide; the parsed place and fleet still go through
        // the fleet-size rule.
        int place = PositionFromText(s);
        int fleet = FleetFromText(s);
        return classWinOnly ? IsClassPodiumPlacing(place, fleet) : IsPodiumPlacing(place, fleet);
    }

    static string BuildWhen(RaceArchiveEntry r)
    {
        string when = TimeFormat.WithDateYear(r.StartedAt);
        // Regattas skip timing, because one entry spans several races.
        if (!CourseTypes.IsRegatta(r.CourseType))
        {
            // Prefer the elapsed time; fall back to whole hours.
            if (r.ElapsedMinutes > 0) when += $" · {FormatElapsed(r.ElapsedMinutes)} elapsed";
            else if (r.DurationHours > 0) when += $" · {r.DurationHours}h";
        }
        // Voyage course types say where from / to.
        if (CourseTypes.ShowsVoyage(r.CourseType)
            && (!string.IsNullOrWhiteSpace(r.FromPort) || !string.IsNullOrWhiteSpace(r.ToPort)))
            when += $" · {r.FromPort} → {r.ToPort}";
        // The course type is appended last, after any from/to ports.
        if (!string.IsNullOrWhiteSpace(r.CourseType)) when += $" · {r.CourseType}";
        return when;
    }

    /// <summary>"50m", "1h 07m", "2h 30m" — short, readable passage times.</summary>
    static string FormatElapsed(int minutes)
    {
        var t = TimeSpan.FromMinutes(minutes);
        // TotalHours doesn't wrap at a day. For example, 67 gives "1h 07m", 50 gives "50m", and
        // 1500 gives "25h 00m".
        return t.TotalHours >= 1 ? $"{(int)t.TotalHours}h {t.Minutes:00}m" : $"{t.Minutes}m";
    }

    /// <summary>What the boat posted for the result — empty when none was set.</summary>
    static string BuildResult(RaceArchiveEntry r)
    {
        // NotSet gives an empty string, so callers skip the result part entirely.
        if (r.ResultStatus == RaceResultStatus.NotSet) return "";
        // Any status other than Finished shows its label with no placings.
        if (r.ResultStatus != RaceResultStatus.Finished) return StatusLabel(r.ResultStatus);
        var parts = new List<string>();
        if (r.ResultOverallPosition > 0)
            parts.Add(Ordinal(r.ResultOverallPosition) + " overall"
                      + (r.ResultOverallFleet > 0 ? $" of {r.ResultOverallFleet}" : ""));
        if (r.ResultClassPosition > 0)
            parts.Add(Ordinal(r.ResultClassPosition) + " in class"
                      + (r.ResultClassFleet > 0 ? $" of {r.ResultClassFleet}" : ""));
        // The race count is shown only for regattas; elsewhere it is ignored.
        if (r.ResultRaceCount > 0 && CourseTypes.IsRegatta(r.CourseType))
            parts.Add(r.ResultRaceCount == 1 ? "1 race" : $"{r.ResultRaceCount} races");
        // Finished with no placings still shows a result.
        return parts.Count > 0 ? string.Join(" · ", parts) : "Finished";
    }

    static string StatusLabel(RaceResultStatus s) => s switch
    {
        RaceResultStatus.Retired => "Retired (RET)",
        RaceResultStatus.DidNotFinish => "Did not finish (DNF)",
        RaceResultStatus.DidNotStart => "Did not start (DNS)",
        RaceResultStatus.Disqualified => "Disqualified (DSQ)",
        _ => s.ToString()
    };

    static string Ordinal(int n)
    {
        // Zero or negative values are returned as the bare number with no suffix.
        if (n <= 0) return n.ToString();
        // 11, 12 and 13 (and 111, 212 …) take "th" despite ending in 1–3. For example, 21 gives
        // "21st" and 112 gives "112th".
        string suffix = (n % 100) is >= 11 and <= 13 ? "th" : (n % 10) switch { 1 => "st", 2 => "nd", 3 => "rd", _ => "th" };
        return $"{n}{suffix}";
    }

    async void OnShareClicked(object sender, EventArgs e)
    {
        var races = MyRaces();
        var manual = member.ManualRaces ?? new List<ManualRace>();
        var rows = CombinedRows();
        // With no races and no bio there is nothing worth sharing, so nothing happens.
        if (rows.Count == 0 && string.IsNullOrWhiteSpace(member.Bio)) return;

        var sb = new System.Text.StringBuilder();
        sb.Append(NameLabel.Text).Append(" — Sailing CV\n");
        if (!string.IsNullOrWhiteSpace(member.RolesString))
            sb.Append(member.RolesString).Append('\n');
        if (!string.IsNullOrWhiteSpace(member.Bio))
            sb.Append('\n').Append(member.Bio.Trim()).Append('\n');
        // The summary lines are flattened into one line separated by dots for plain text.
        sb.Append('\n').Append(BuildSummary(races, manual).Replace("\n", " · ")).Append("\n\n");
        foreach (var row in rows)
        {
            sb.Append("• ").Append(row.Name);
            if (!string.IsNullOrWhiteSpace(row.When)) sb.Append(" — ").Append(row.When);
            if (!string.IsNullOrWhiteSpace(row.Result)) sb.Append(" — ").Append(row.Result);
            sb.Append('\n');
        }
        sb.Append("\nvia SyneVan");

        try
        {
            await Share.Default.RequestAsync(new ShareTextRequest
            {
                Title = $"{NameLabel.Text} — Sailing CV",
                Subject = $"{NameLabel.Text} — Sailing CV",
                Text = sb.ToString()
            });
        }
        catch (Exception ex)
        {
            // A failure from the share sheet is reported rather than allowed to escape the async
            // void handler.
            await Dialogs.ShowAlert(this, "Couldn't share", ex.Message, "OK");
        }
    }
}
