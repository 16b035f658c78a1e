using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;

namespace SyneVan;

/// <summary>
/// Mark ping — an in-boat tool for the cockpit. Log the time each competitor rounds a
/// mark; the handicap maths works out whether we're ahead or behind them under the system.
///
/// Each round can be collapsed, and its boats are hidden until shown — a round opened from
/// finish timing, or one just created, shows its boats straight away.
/// </summary>
public partial class MarkPingPage : ContentPage
{
    /// <summary>
    /// Rounds the user has collapsed. Every round is open by default — only an explicit
    /// collapse hides one.
    /// </summary>
    private readonly HashSet<Guid> _collapsedRounds = new();

    /// <summary>
    /// Rounds whose boat list is showing. Boats are hidden unless the round is in here.
    /// </summary>
    private readonly HashSet<Guid> _boatsShownRounds = new();

    public MarkPingPage()
    {
        InitializeComponent();
        // Each round is a card built in code (CreateRoundCard).
        BindableLayout.SetItemTemplate(RoundsList, new DataTemplate(CreateRoundCard));
        // Route-style create: "Add round" pops a small name field down over the page.
        FloatingAdd.Attach(this, AddRoundButton, AddRoundCard);
    }

    protected override void OnAppearing()
    {
        base.OnAppearing();
        try
        {
            // A round to open with boats shown can be handed over from FinishTiming. It is read
            // once and cleared, so a later visit falls back to the page's own shown set.
            if (FinishTiming.ShowBoatsOnOpen is { } showId)
            {
                _boatsShownRounds.Add(showId);
                // Clearing it here keeps the request from forcing boats open again each time the
                // page appears.
                FinishTiming.ShowBoatsOnOpen = null;
            }
            Refresh();
        }
        catch (Exception ex)
        {
            CrashLog.Record("Mark ping refresh", ex);
            EmptyHint.Text = "Mark ping couldn't load — see Settings ▸ Sharing ▸ LAST ERROR.";
            EmptyHint.IsVisible = true;
        }
    }

    // ─── Share timing ──────────────────────────────────────────────────────────

    private async void OnShareTimingClicked(object sender, EventArgs e)
    {
        try
        {
            ShareTimingButton.IsEnabled = false;
            if (await BoatTimingService.ShareAsync())
                await Dialogs.ShowAlert(this, "Timing shared",
                    BoatTimingService.LastResult ?? "Sent.", "OK");
            else
                await Dialogs.ShowAlert(this, "Couldn't share",
                    BoatTimingService.LastError ?? "Something went wrong.", "OK");
        }
        catch (Exception ex) { CrashLog.Record("MarkPingPage.ShareTiming", ex); }
        finally { ShareTimingButton.IsEnabled = true; }
    }

    // ─── State → UI ────────────────────────────────────────────────────────────

    private void Refresh()
    {
        // Newest rounds are listed first.
        var rounds = FileManager.LoadMarkPings().OrderByDescending(r => r.CreatedAt).ToList();

        EmptyHint.IsVisible = rounds.Count == 0;
        // "Add round" is hidden while its own form is open.
        AddRoundButton.IsVisible = !AddRoundCard.IsVisible;

        // Share-timing block: only when there's something left to share.
        ShareTimingBlock.IsVisible = BoatTimingService.CanShare
            && rounds.Any(r => !r.SharedByCrewId.HasValue
                               && (r.OurTime.HasValue || r.Entries.Count > 0));

        var config = WatchSystemConfig.LoadFromPreferences();
        var rows = rounds.Select(r => BuildRoundRow(r, config)).ToList();

        BindableLayout.SetItemsSource(RoundsList, rows);
    }

    /// <summary>
    /// The fleet a round's competitors are drawn from — the boats marked <c>InThisRace</c>,
    /// or the whole fleet when nothing is marked yet.
    /// </summary>
    private static List<Competitor> InRaceFleet()
    {
        var all = FileManager.LoadCompetitors();
        var marked = all.Where(c => c.InThisRace).ToList();
        // With no boat marked InThisRace, the whole saved fleet is used instead, so a fresh setup
        // still lists boats.
        return marked.Count > 0 ? marked : all;
    }

    private RoundRow BuildRoundRow(MarkPingRound round, WatchSystemConfig config)
    {
        var fleet = InRaceFleet();
        var ourType = AppSettings.OurBoatRatingType;
        var ourRating = AppSettings.OurBoatRating;
        var ourStart = config.StartForClass(AppSettings.BoatClass);

        var boats = fleet.Select(c => BuildBoatRow(round, c, config, ourType, ourRating, ourStart)).ToList();
        // Our row is always added, even when the fleet is empty; NoCompetitors tells that case
        // apart.
        boats.Add(BuildOurRow(round, ourRating));
        // Sorting happens after our row is added, so our boat sits among the competitors by
        // rating. Ties keep fleet order, with our row after them.
        boats = boats.OrderByDescending(b => b.Rating).ToList(); // highest rating first

        // The count includes our own row, so a round with three competitors reads "of 4".
        int logged = boats.Count(b => b.IsPinged);

        return new RoundRow
        {
            Id = round.Id,
            Name = string.IsNullOrWhiteSpace(round.Name) ? "Mark" : round.Name,
            CreatedLabel = $"started {TimeFormat.Short(round.CreatedAt)} · {logged} of {boats.Count} logged",
            NoCompetitors = fleet.Count == 0,
            Boats = boats,
            IsFinish = IsFinishRound(round),
            Standings = IsFinishRound(round)
                ? BuildFinishResults(round, fleet, config, ourType, ourRating, ourStart)
                : BuildStandings(boats),
            IsCollapsed = _collapsedRounds.Contains(round.Id),
            BoatsHidden = !_boatsShownRounds.Contains(round.Id),
        };
    }

    /// <summary>
    /// Our own name in the round list — the boat named in Settings, or "Us" when none is
    /// set yet.
    /// </summary>
    private static string OurBoatName()
        => string.IsNullOrWhiteSpace(AppSettings.BoatName) ? "Us" : AppSettings.BoatName;

    /// <summary>
    /// Our own boat, as a row in the round list. Tapping it logs this moment as our time,
    /// exactly the same gesture as logging a competitor's. Gives no estimate against
    /// ourselves, so carries no time delta.
    /// </summary>
    private static BoatRow BuildOurRow(MarkPingRound round, double ourRating)
    {
        var (rowBg, ink) = RowColors(null);
        var atWord = AtWord(round);
        return new BoatRow
        {
            RoundId = round.Id,
            IsUs = true,
            Name = OurBoatName() + " (us)",
            StatusText = round.OurTime is not { } ours
                ? $"tap to log our time"
                : $"{atWord} {TimeFormat.Short(ours)} — tap to re-ping",
            DeltaText = "",
            RowBg = rowBg,
            InkColor = ink,
            IsPinged = round.OurTime.HasValue,
            Rating = ourRating,
        };
    }

    /// <summary>
    /// True for a round named "Finish" — its times are finishes, and its standings rank
    /// every timed boat by corrected time.
    /// </summary>
    internal static bool IsFinishRound(MarkPingRound round)
        => string.Equals(round.Name?.Trim(), "Finish", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// The status wording depends on the round: a Finish round says "Finished at", any other says
    /// "Rounded at".
    /// </summary>
    private static string AtWord(MarkPingRound round)
        => IsFinishRound(round) ? "Finished at" : "Rounded at";

    /// <summary>
    /// Corrected time for every boat with a time logged after its start, sorted best
    /// (lowest) first — the standings of a Finish round.
    /// </summary>
    internal static List<StandingRow> BuildFinishResults(MarkPingRound round, List<Competitor> fleet,
        WatchSystemConfig config, HandicapType ourType, double ourRating, DateTime ourStart)
    {
        var results = new List<(string Name, TimeSpan Time)>();
        foreach (var c in fleet)
        {
            var entry = MarkPingRounds.EntryFor(round, c.Id);
            if (entry is null) continue;
            // Elapsed time runs from this competitor's own class start, so boats in different
            // classes are measured from their own gun.
            var elapsed = entry.PingedAt - config.StartForClass(c.Class);
            // A time logged before its class start would give a negative elapsed, so that boat is
            // left out of the results instead of ranked.
            if (elapsed < TimeSpan.Zero) continue;
            results.Add((c.Name, HandicapCalc.ComputeCorrected(c.Type, c.Rating, elapsed, config.RaceDistanceNm)));
        }
        // Our finish follows the same rule as a competitor's: it is ranked only when it falls at
        // or after our class start.
        if (round.OurTime is { } ours && ours - ourStart >= TimeSpan.Zero)
            results.Add((OurBoatName() + " (us)",
                HandicapCalc.ComputeCorrected(ourType, ourRating, ours - ourStart, config.RaceDistanceNm)));

        // Lower corrected time ranks higher; position comes from the sorted index, so boats with
        // equal times still get separate numbers.
        return results.OrderBy(r => r.Time).Select((r, i) => new StandingRow
        {
            Text = $"{i + 1}. {r.Name}",
            DeltaText = HandicapCalc.FormatTimeSpan(r.Time),
        }).ToList();
    }

    /// <summary>
    /// Our boat slotted in among the competitors at the position our handicapped
    /// time would put it — "who are we leading, who's leading us, and by how much".
    /// Ranked only against boats whose gap is actually known; a competitor with no
    /// time logged yet isn't on this list at all.
    /// </summary>
    internal static List<StandingRow> BuildStandings(List<BoatRow> boats)
    {
        // Only competitors with a time logged and our time logged carry a Delta, so "known" never
        // includes an untimed boat; ascending order puts the most negative gap, the boat furthest
        // ahead of us, first.
        var known = boats
            .Where(b => !b.IsUs && b.Delta is TimeSpan)
            .OrderBy(b => b.Delta!.Value)
            .ToList();
        // With no known gaps the standings stay empty, even if our own time is logged, rather than
        // showing us alone in first.
        if (known.Count == 0) return new List<StandingRow>();

        // First boat that our handicapped time beats (non-negative delta = we lead them).
        // If every boat beats us, our own boat goes at the bottom.
        int ourIndex = known.FindIndex(b => b.Delta!.Value >= TimeSpan.Zero);
        // No boat is beaten, so index Count marks the bottom; the loop never reaches it, and the
        // step after the loop adds our line.
        if (ourIndex < 0) ourIndex = known.Count;

        var standings = new List<StandingRow>();
        int position = 1;
        string name = OurBoatName() + " (us)";
        for (int i = 0; i < known.Count; i++)
        {
            // Our line goes in before the competitor at ourIndex, and position moves on for both
            // lines so the numbers stay consecutive.
            if (i == ourIndex)
            {
                standings.Add(new StandingRow { Text = $"{position}. {name}" });
                position++;
            }
            standings.Add(new StandingRow
            {
                Text = $"{position}. {known[i].Name}",
                DeltaText = DeltaText(known[i].Delta!.Value),
            });
            position++;
        }
        // This covers only the bottom slot; any other slot was already filled inside the loop, so
        // our line is never added twice.
        if (ourIndex == known.Count)
            standings.Add(new StandingRow { Text = $"{position}. {name}" });

        return standings;
    }

    private BoatRow BuildBoatRow(MarkPingRound round, Competitor c, WatchSystemConfig config,
        HandicapType ourType, double ourRating, DateTime ourStart)
    {
        var entry = MarkPingRounds.EntryFor(round, c.Id);
        bool pinged = entry is not null;

        TimeSpan? delta = null;
        // The gap needs both times; until our own is logged every competitor row stays without a
        // delta. A null result from DeltaVsUs is shown as "before their start" in the status.
        if (pinged && round.OurTime is { } ours)
            delta = MarkPingCalc.DeltaVsUs(ourType, ourRating, ourStart, ours,
                c.Type, c.Rating, config.StartForClass(c.Class), entry!.PingedAt);

        var atWord = AtWord(round);
        // Order matters: untimed comes first, then our missing time, then a null delta. That way
        // "can't compare" only appears when both times exist.
        string status = !pinged ? "tap to log their time"
                      : round.OurTime is null ? $"{atWord} {TimeFormat.Short(entry!.PingedAt)} — waiting for our own time"
                      : delta is null ? $"{atWord} {TimeFormat.Short(entry!.PingedAt)} — before their start, can't compare"
                      : $"{atWord} {TimeFormat.Short(entry!.PingedAt)} — tap to re-ping";

        // Colour follows the gap only once both times exist; otherwise the row takes the neutral
        // surface.
        var (rowBg, ink) = RowColors(pinged && round.OurTime is not null ? delta : null);

        return new BoatRow
        {
            RoundId = round.Id,
            CompetitorId = c.Id,
            Name = c.Name,
            StatusText = status,
            DeltaText = delta is TimeSpan td ? DeltaText(td) : "",
            RowBg = rowBg,
            InkColor = ink,
            IsPinged = pinged,
            Rating = c.Rating,
            Delta = pinged && round.OurTime is not null ? delta : null,
        };
    }

    /// <summary>Signed gap: "+" when we're ahead of them, "−" when they're ahead, "level" when even.</summary>
    private static string DeltaText(TimeSpan delta)
        => delta == TimeSpan.Zero ? "level"
         : (delta > TimeSpan.Zero ? "+" : "−") + HandicapCalc.FormatTimeSpan(delta < TimeSpan.Zero ? -delta : delta);

    /// <summary>
    /// Green when our handicapped time beats theirs; red when theirs beats ours; the neutral
    /// surface when we've no comparison to show (nothing logged yet, or our time not logged).
    /// </summary>
    private static (Color Bg, Color Ink) RowColors(TimeSpan? delta)
    {
        if (delta is null)
            return ((Color)Application.Current!.Resources["BrandSurfaceAlt"],
                    (Color)Application.Current!.Resources["BrandOffWhite"]);

        // Zero counts as green; a level gap is not shown as behind.
        return delta.Value >= TimeSpan.Zero
            ? ((Color)Application.Current!.Resources["BrandDoneBg"],
               (Color)Application.Current!.Resources["BrandDoneInk"])
            : (Color.FromArgb("#F7D9D9"), Color.FromArgb("#0A1E33"));
    }

    // ─── Rounds ────────────────────────────────────────────────────────────────

    private void OnShowAddFormClicked(object? sender, EventArgs e)
    {
        // The suggested name counts the saved rounds, so after a deletion the number can repeat an
        // existing name.
        int n = FileManager.LoadMarkPings().Count;
        NewRoundNameEntry.Text = $"Mark {n + 1}";
        SetAddFormOpen(true);
    }

    private void OnCancelAddClicked(object? sender, EventArgs e)
    {
        NewRoundNameEntry.Text = "";
        SetAddFormOpen(false);
    }

    private void SetAddFormOpen(bool open)
    {
        AddRoundCard.IsVisible = open;
        AddRoundButton.IsVisible = !open;
    }

    private void OnAddRoundClicked(object? sender, EventArgs e)
    {
        string name = (NewRoundNameEntry.Text ?? "").Trim();
        // A blank name falls back to "Mark", matching the label used for an unnamed round in the
        // list.
        if (name.Length == 0) name = "Mark";

        var round = new MarkPingRound { Name = name };
        var all = FileManager.LoadMarkPings();
        all.Add(round);
        FileManager.SaveMarkPings(all);
        // Marked before Refresh so the new round opens with its boats showing.
        _boatsShownRounds.Add(round.Id);

        NewRoundNameEntry.Text = "";
        SetAddFormOpen(false);
        Refresh(); // a brand-new round shows its boats straight away
    }

    private async void OnDeleteRoundClicked(object? sender, EventArgs e)
    {
        if ((sender as Button)?.BindingContext is not RoundRow row) return;
        if (!await Dialogs.ShowAlert(this, "Delete round?",
                $"Remove \"{row.Name}\" and every time logged against it?", "Delete", "Cancel"))
            return;

        var all = FileManager.LoadMarkPings();
        all.RemoveAll(r => r.Id == row.Id);
        FileManager.SaveMarkPings(all);
        // Dropping the id from both sets keeps them from holding rounds that no longer exist.
        _collapsedRounds.Remove(row.Id);
        _boatsShownRounds.Remove(row.Id);
        Refresh();
    }

    /// <summary>Collapses an open round, or re-opens a collapsed one.</summary>
    private void OnToggleCollapseClicked(object? sender, EventArgs e)
    {
        if ((sender as Button)?.BindingContext is not RoundRow row) return;

        // Remove returns false when the id wasn't in the set, so one call either opens the round
        // or, failing that, lets the Add collapse it.
        if (!_collapsedRounds.Remove(row.Id))
            _collapsedRounds.Add(row.Id);

        Refresh();
    }

    /// <summary>Shows or hides a round's boat list.</summary>
    private void OnToggleBoatsClicked(object? sender, EventArgs e)
    {
        if ((sender as Button)?.BindingContext is not RoundRow row) return;

        if (!_boatsShownRounds.Remove(row.Id))
            _boatsShownRounds.Add(row.Id);

        Refresh();
    }

    // ─── Boats ─────────────────────────────────────────────────────────────────

    private async void OnPingBoatTapped(object? sender, EventArgs e)
    {
        try
        {
            if ((sender as Border)?.BindingContext is not BoatRow row) return;

            // A tap on an untimed row logs a time straight away; a row that already has a
            // time asks first — log a new time or clear it — so a tap doesn't silently
            // overwrite what was already there.
            bool clearing = false;
            if (row.IsPinged)
            {
                string choice = await Dialogs.ShowSheet(this, row.Name, "Cancel",
                    null, new[] { "Log new time", "Clear this time" })!;
                // Any other answer, Cancel or a dismissed sheet, leaves the stored time untouched.
                if (choice == "Clear this time") clearing = true;
                else if (choice != "Log new time") return;
            }

            // Rounds are reloaded from disk at tap time; a round deleted meanwhile is just
            // ignored.
            var all = FileManager.LoadMarkPings();
            var round = all.FirstOrDefault(r => r.Id == row.RoundId);
            if (round is null) return;

            if (clearing)
            {
                if (row.IsUs)
                    round.OurTime = null;
                else
                    MarkPingRounds.ClearEntry(round, row.CompetitorId);
            }
            else if (row.IsUs)
            {
                // Our time is always the moment of the tap, and re-pinging replaces the earlier
                // one.
                round.OurTime = DateTime.Now;
            }
            else
            {
                MarkPingRounds.Ping(round, row.CompetitorId, DateTime.Now);
            }

            FileManager.SaveMarkPings(all);
            Refresh();
            // Not awaited, so the tap handler returns once the save and the refresh are done.
            WatchSyncBridge.PushFromDiskAsync();
        }
        catch (Exception ex)
        {
            // Don't let a failed tap take the page down — record it and show what
            // actually failed, in full.
            CrashLog.Record("Mark ping — log a time", ex);
            // The alert gives the exception type and message so the crew can report what failed.
            await Dialogs.ShowAlert(this, "Mark ping",
                "Couldn't log that.\n\n" + ex.GetType().Name + ": " + ex.Message, "OK");
        }
    }
}
