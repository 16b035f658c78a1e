/*
 * Each time the page appears it rebuilds a list of text cards from the race settings held in
 * preferences. For a regatta, the first card is the race under way, if it has a start, followed by
 * archived races whose names carry the regatta prefix. Any other course type gets a single card
 * for the current race instead. Results and ping answers come from RaceCalendarPage's summary
 * builders, and Card wraps each title and body in a styled frame. Any exception during the rebuild
 * is recorded in the crash log and does not propagate.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using static SyneVan.FileManager;

namespace SyneVan;

/// <summary>
/// The results kept for a regatta — the race under way first, then each archived race of
/// the regatta, newest first — or, when the course is not a regatta, the single current
/// race.  This page only reads results; it writes nothing back.
/// </summary>
public partial class RegattaResultsPage : ContentPage
{
    public RegattaResultsPage()
    {
        InitializeComponent();
    }

    protected override void OnAppearing()
    {
        base.OnAppearing();
        try { Rebuild(); }
        catch (Exception ex) { CrashLog.Record("Regatta results", ex); }
    }

    void Rebuild()
    {
        // Clearing first matters because OnAppearing runs on every visit; without it, cards would
        // pile up on each return to the page.
        ListHost.Children.Clear();
        var config = WatchSystemConfig.LoadFromPreferences();
        // A null or whitespace-only race name becomes an empty string, so the later Length checks
        // can treat it as "no name".
        var regatta = string.IsNullOrWhiteSpace(config.RaceName) ? "" : config.RaceName.Trim();
        if (!CourseTypes.IsRegatta(config.CourseType))
        {
            RebuildSingleRace(config, regatta);
            return;
        }

        IntroLabel.Text = regatta.Length == 0
            ? "The results kept for each race of this regatta."
            : "The results kept for each race of " + regatta + ".";
        var shown = 0;

        // The race under way first, under its regatta race number.
        if (config.HasRaceStart)
        {
            var underWay = RaceCalendarPage.BuildPingSummary(PingArchive.Snapshot(config));
            // The race number is floored at 1, so a stored 0 or a negative number is shown as
            // "Race 1".
            ListHost.Children.Add(Card($"Race {Math.Max(1, config.RegattaRaceNumber)} (under way)",
                underWay.Length == 0 ? "Nothing timed yet. Mark ping and GPS ping answers show here as they come in." : underWay));
            shown++;
        }

        // Archived races match only when their name starts with "<regatta> — Race " (ordinal,
        // case-sensitive). With an empty regatta name the Length check excludes every archived
        // race.
        var prefix = regatta + " — Race ";
        foreach (var old in LoadRaceArchive()
                     .Where(r => CourseTypes.IsRegatta(r.CourseType) && regatta.Length > 0
                         && (r.Name ?? "").StartsWith(prefix, StringComparison.Ordinal))
                     .OrderByDescending(r => r.RegattaRaceNumber)
                     .ThenByDescending(r => r.EndedAt))
        {
            var parts = new List<string>();
            var summary = RaceCalendarPage.BuildResultSummary(old);
            if (summary.Length > 0) parts.Add(summary);
            var pings = RaceCalendarPage.BuildPingSummary(old.PingResults);
            if (pings.Length > 0) parts.Add(pings);
            ListHost.Children.Add(Card(old.Name ?? "Race",
                parts.Count == 0 ? "No results kept for this race." : string.Join("\n\n", parts)));
            shown++;
        }

        // The empty message shows only when neither the under-way card nor any archived card was
        // added.
        EmptyLabel.IsVisible = shown == 0;
        EmptyLabel.Text = "No race of this regatta has been sailed yet.";
    }

    void RebuildSingleRace(WatchSystemConfig config, string name)
    {
        IntroLabel.Text = name.Length == 0
            ? "The results kept for this race. Earlier races are under Past on the Race calendar."
            : "The results kept for " + name + ". Earlier races are under Past on the Race calendar.";

        if (!config.HasRaceStart)
        {
            EmptyLabel.IsVisible = true;
            EmptyLabel.Text = "This race has no start set yet, so there is nothing to show.";
            return;
        }

        var parts = new List<string>();
        // A throwaway archive entry is filled from the live settings so the same summary builder
        // serves current and archived races. Elapsed time is rounded to whole minutes, e.g. 90.6
        // becomes 91.
        var summary = RaceCalendarPage.BuildResultSummary(new RaceArchiveEntry
        {
            CourseType = config.CourseType,
            ResultStatus = config.ResultStatus,
            ResultOverallPosition = config.ResultOverallPosition,
            ResultOverallFleet = config.ResultOverallFleet,
            ResultClassPosition = config.ResultClassPosition,
            ResultClassFleet = config.ResultClassFleet,
            ElapsedMinutes = (int)Math.Round(config.EffectiveElapsed.TotalMinutes)
        });
        if (summary.Length > 0) parts.Add(summary);
        var pings = RaceCalendarPage.BuildPingSummary(PingArchive.Snapshot(config));
        if (pings.Length > 0) parts.Add(pings);

        var title = name.Length == 0 ? "This race" : name;
        // Whether RaceEndedAt has a value decides the suffix: "(finished)" or "(under way)".
        title += config.RaceEndedAt.HasValue ? " (finished)" : " (under way)";
        ListHost.Children.Add(Card(title,
            parts.Count == 0
                ? "Nothing kept yet. Mark ping and GPS ping answers show here as they come in, and so does the result once you record it."
                : string.Join("\n\n", parts)));
        EmptyLabel.IsVisible = false;
    }

    static View Card(string title, string body)
    {
        var frame = new Frame { Style = (Style)Application.Current.Resources["Card"] };
        var stack = new VerticalStackLayout { Spacing = 6 };
        stack.Children.Add(new Label
        {
            Text = title,
            FontFamily = "OpenSansSemibold",
            LineBreakMode = LineBreakMode.WordWrap
        });
        var detail = new Label
        {
            Text = body,
            LineBreakMode = LineBreakMode.WordWrap
        };
        // As a dynamic resource, the body colour tracks later changes to the BrandMuted resource.
        detail.SetDynamicResource(Label.TextColorProperty, "BrandMuted");
        stack.Children.Add(detail);
        frame.Content = stack;
        return frame;
    }
}
