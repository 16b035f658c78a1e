using System.Text;

namespace SyneVan;

// The dashboard ("/"), the watch chart ("/chart") and the nav bar every served page wears.
public static partial class BoatServer
{
    // The dashboard's own rows: a label chip, a line, a countdown on the right; the tide
    // range track; the small caption and the larger value lines.
    private const string DashboardCss =
        ".sec{font-size:12px;letter-spacing:1.5px;color:#93AEC2;font-weight:700;margin-bottom:8px;}" +
        ".big{font-size:34px;font-weight:700;color:#EAF2F7;font-variant-numeric:tabular-nums;}" +
        ".med{font-size:15px;font-weight:600;margin:4px 0;}" +
        ".cap{color:#93AEC2;font-size:13px;margin:2px 0;}" +
        ".row{display:flex;align-items:center;gap:8px;padding:6px 0;border-bottom:1px solid #1F4B6B;font-size:14px;}" +
        ".row:last-child{border-bottom:none;}" +
        ".timecol{flex:0 0 auto;min-width:64px;font-weight:600;font-variant-numeric:tabular-nums;}" +
        ".countdown{margin-left:auto;color:#17BEB0;font-weight:700;white-space:nowrap;}" +
        ".ck{flex:0 0 auto;font-size:10px;font-weight:700;letter-spacing:1px;padding:3px 8px;border-radius:999px;min-width:56px;text-align:center;}" +
        ".ck.tide{background:#163A57;color:#17BEB0;}" +
        ".ck.sun{background:#3A3316;color:#F6B53C;}" +
        ".ck.planet{background:#2E2A44;color:#C9B8FF;}" +
        ".rng{display:flex;align-items:center;gap:8px;flex:1;}" +
        ".rng-cap{font-size:11px;color:#93AEC2;}" +
        ".rng-track{position:relative;flex:1;height:6px;background:#1F4B6B;border-radius:3px;}" +
        ".rng-mark{position:absolute;top:-4px;width:14px;height:14px;margin-left:-7px;border-radius:50%;background:#17BEB0;}" +
        ".rng-dir{position:absolute;top:-3px;width:0;height:0;border-top:6px solid transparent;border-bottom:6px solid transparent;}" +
        ".rng-dir.r{border-left:6px solid #17BEB0;}" +
        ".rng-dir.l{border-right:6px solid #17BEB0;}" +
        ".chart td.on{background:#17BEB0;color:#0B2A43;font-weight:700;text-align:center;}" +
        ".chart td.sb{background:#163A57;color:#17BEB0;text-align:center;}" +
        ".chart tr.now td{border-top:2px solid #F6B53C;border-bottom:2px solid #F6B53C;}" +
        ".chart tr.day td{color:#93AEC2;font-size:11px;letter-spacing:1px;font-weight:700;padding-top:14px;}";

    /// <summary>The pages in the nav bar, in order: key, address, label.</summary>
    private static readonly (string Key, string Href, string Label)[] NavPages =
    {
        ("dashboard", "/", "Dashboard"),
        ("chart", "/chart", "Watch chart"),
        ("handicap", "/handicap", "Handicap"),
        ("jobs", "/jobs", "Jobs"),
        ("snags", "/snags", "Snags"),
        ("helm", "/helm", "Helm"),
        ("sync", "/sync", "Sync"),
        ("share", "/share", "Share"),
    };

    /// <summary>The nav bar, with the page named by <paramref name="navKey"/> marked active ("" marks none).</summary>
    private static string NavHtml(string navKey)
    {
        var sb = new StringBuilder("<nav class=\"nav\">");
        foreach (var (key, href, label) in NavPages)
        {
            sb.Append("<a href=\"").Append(href).Append('"');
            // Case is ignored in the match. No key is empty, so passing "" leaves every link
            // unmarked.
            if (string.Equals(key, navKey, StringComparison.OrdinalIgnoreCase))
                sb.Append(" class=\"active\"");
            sb.Append('>').Append(HtmlEncode(label)).Append("</a>");
        }
        return sb.Append("</nav>").ToString();
    }

    /// <summary>The dashboard: who's on watch now and next, the start, tides, sky and weather.</summary>
    private static string BuildHtml()
    {
        var config = WatchSystemConfig.LoadFromPreferences();
        DateTime now = BoatClock.Now(config);
        DateTime raceStart = config.EffectiveRaceStart;
        DateTime raceEnd = raceStart.AddHours(config.DurationHours);
        var schedule = FileManager.LoadSchedule();
        var raceCrew = FileManager.LoadRaceCrew();

        var events = new List<WatchEvent>();
        // Sky events are expanded from now, but tide events only for the race window from start to
        // start plus DurationHours.
        events.AddRange(WatchQueue.ExpandSkyEvents(now, raceStart, config.EffectiveLatitude, config.EffectiveLongitude));
        events.AddRange(WatchQueue.ExpandTideEvents(FileManager.LoadTides(), raceStart, raceEnd));
        var snap = WatchQueue.Project(schedule, now, events, 3, 3);
        var names = CrewNames.ForSchedule(schedule);
        // When the course needs no watch keeping, the watch cards are skipped. The main card then
        // shows only the start countdown or the fallback message.
        bool watchKeeping = CourseTypes.RequiresWatchKeeping(config.CourseType);

        var body = new StringBuilder();
        body.Append("<style>").Append(DashboardCss).Append("</style>");
        var boatName = AppSettings.BoatName;
        // A blank or whitespace boat name falls back to the fixed title. Any other name is
        // upper-cased with invariant rules.
        body.Append("<h1>").Append(HtmlEncode(string.IsNullOrWhiteSpace(boatName) ? "SYNEVAN" : boatName.ToUpperInvariant())).Append("</h1>");
        // Without a race name the line gives only the crew count, or a setup prompt when there is
        // no crew.
        body.Append("<div class=\"muted\" style=\"margin-bottom:12px;\">")
            .Append(HtmlEncode(string.IsNullOrWhiteSpace(config.RaceName)
                ? (raceCrew.Count == 0 ? "No race set up yet" : $"{raceCrew.Count} crew")
                : $"{config.RaceName} · {raceCrew.Count} crew · {config.DurationHours}h"))
            .Append(" · ").Append(HtmlEncode(TimeFormat.WithDay(now))).Append("</div>");

        // The main card: the watch on now, or the countdown to the start or the next watch.
        body.Append("<div class=\"card\">");
        // Branch order sets priority. A watch in progress beats the start countdown, which beats
        // the next-watch countdown, so a watch running before the start still shows as on now.
        if (watchKeeping && snap.Current != null)
        {
            body.Append("<div class=\"sec\">ON WATCH NOW</div>")
                .Append("<div class=\"big\">").Append(HtmlEncode(WatchQueue.FormatCountdown(snap.UntilHandover))).Append("</div>")
                .Append("<div class=\"cap\">until handover")
                .Append(snap.UntilHandover is { } left ? " at " + HtmlEncode(TimeFormat.Short(now + left)) : "")
                .Append("</div>")
                .Append("<div class=\"med\">").Append(JoinNames(snap.Current.AssignedCrew, names)).Append("</div>");
            // The standby line is left out when nobody is on standby.
            if (snap.Current.StandbyCrew.Count > 0)
                body.Append("<div class=\"cap\">Standby: ").Append(JoinNames(snap.Current.StandbyCrew, names)).Append("</div>");
        }
        else if (config.HasRaceStart && now < raceStart)
        {
            // Regatta race numbers below 1 show as 1, so a stored 0 reads "RACE 1".
            body.Append("<div class=\"sec\">")
                .Append(CourseTypes.IsRegatta(config.CourseType) ? $"RACE {Math.Max(1, config.RegattaRaceNumber)} STARTS IN" : "RACE STARTS IN")
                .Append("</div>")
                .Append("<div class=\"big\">").Append(HtmlEncode(WatchQueue.FormatCountdown(raceStart - now))).Append("</div>")
                .Append("<div class=\"cap\">start at ").Append(HtmlEncode(TimeFormat.WithDay(raceStart))).Append("</div>");
        }
        else if (watchKeeping && snap.Next != null)
        {
            body.Append("<div class=\"sec\">NEXT WATCH IN</div>")
                .Append("<div class=\"big\">").Append(HtmlEncode(WatchQueue.FormatCountdown(snap.Next.StartTime - now))).Append("</div>")
                .Append("<div class=\"cap\">All hands until then</div>");
        }
        else
        {
            // The message checks run in order: no schedule, then race over, then a gap between
            // watches. Race over needs a start set and now at or after the end.
            body.Append("<div class=\"sec\">ON WATCH NOW</div>")
                .Append("<div class=\"med\">")
                .Append(schedule.Count == 0 ? "No schedule yet." : config.HasRaceStart && now >= raceEnd ? "Race complete." : "Nobody is on watch right now.")
                .Append("</div>");
        }
        body.Append("</div>");

        // This card also appears when the main card shows the next-watch countdown, so the next
        // watch is listed in both places.
        if (watchKeeping && snap.Next != null)
        {
            body.Append("<div class=\"card\"><div class=\"sec\">NEXT</div>")
                .Append("<div class=\"row\"><div class=\"timecol\">")
                .Append(HtmlEncode(TimeFormat.Short(snap.Next.StartTime) + "–" + TimeFormat.Short(snap.Next.EndTime)))
                .Append("</div><div>").Append(JoinNames(snap.Next.AssignedCrew, names)).Append("</div></div>");
            foreach (var s in snap.Later)
                body.Append("<div class=\"row\"><div class=\"timecol\">")
                    .Append(HtmlEncode(TimeFormat.Short(s.StartTime) + "–" + TimeFormat.Short(s.EndTime)))
                    .Append("</div><div>").Append(JoinNames(s.AssignedCrew, names)).Append("</div></div>");
            body.Append("<div class=\"cap\"><a class=\"boatlink\" href=\"/chart\">The whole watch chart →</a></div></div>");
        }

        // Crew aboard who aren't on the chart, so nobody is forgotten in the count.
        var others = schedule.Count > 0 ? BuildNonWatchList(schedule, raceCrew) : new List<string>();
        // The dashboard builds this list only when a schedule exists. The chart page has already
        // returned on an empty schedule, so it calls it directly.
        if (others.Count > 0)
        {
            body.Append("<div class=\"card\"><div class=\"sec\">ALSO ABOARD</div>");
            foreach (var line in others)
                body.Append("<div class=\"row\">").Append(HtmlEncode(line)).Append("</div>");
            body.Append("</div>");
        }

        // Tides: the next two, then where the range stands between neaps and springs.
        body.Append("<div class=\"card\"><div class=\"sec\">TIDES</div>");
        // The range bar below is still drawn when there are no tide times.
        if (snap.NextTideEvents.Count == 0)
            body.Append("<div class=\"cap\">No tide times on this phone for the race.</div>");
        foreach (var t in snap.NextTideEvents)
            body.Append("<div class=\"row\"><span class=\"ck tide\">")
                .Append(t.Kind == WatchEventKind.HighTide ? "HIGH" : "LOW").Append("</span><span>")
                .Append(HtmlEncode(TimeFormat.WithDay(t.At))).Append("</span><span class=\"countdown\">")
                .Append(HtmlEncode(WatchQueue.FormatCountdown(t.At - now))).Append("</span></div>");
        AppendRangeBar(body, now);
        body.Append("</div>");

        // The sky: the next sunrise or sunset and moonrise or moonset.
        if (snap.NextSunEvent != null || snap.NextMoonEvent != null)
        {
            body.Append("<div class=\"card\"><div class=\"sec\">SKY</div>");
            // The sun and moon events both use the sun chip style. Whichever one is null is
            // skipped.
            foreach (var e in new[] { snap.NextSunEvent, snap.NextMoonEvent })
            {
                if (e == null) continue;
                body.Append("<div class=\"row\"><span class=\"ck sun\">")
                    .Append(HtmlEncode(WatchQueue.TitleFor(e.Kind, e.Subject).ToUpperInvariant())).Append("</span><span>")
                    .Append(HtmlEncode(TimeFormat.WithDay(e.At))).Append("</span><span class=\"countdown\">")
                    .Append(HtmlEncode(WatchQueue.FormatCountdown(e.At - now))).Append("</span></div>");
            }
            body.Append("</div>");
        }

        AppendWeatherCard(body, config, now);
        AppendEyeSpyCard(body, snap, config, now);

        return PageShell("Dashboard", "dashboard", body.ToString(), 30);
    }

    /// <summary>The watch chart: one row per watch, one column per crew member on it.</summary>
    private static string BuildChartHtml()
    {
        var config = WatchSystemConfig.LoadFromPreferences();
        DateTime now = BoatClock.Now(config);
        // The schedule is sorted by start so the day-header check below sees each date as one run.
        // Unsorted watches would repeat headers.
        var schedule = FileManager.LoadSchedule().OrderBy(s => s.StartTime).ToList();
        var raceCrew = FileManager.LoadRaceCrew();

        var body = new StringBuilder();
        body.Append("<style>").Append(DashboardCss).Append("</style>");
        body.Append("<h1>WATCH CHART</h1>");

        if (schedule.Count == 0)
        {
            body.Append("<div class=\"card muted\">No watch schedule yet. It appears here once the host phone has made one.</div>");
            return PageShell("Watch chart", "chart", body.ToString(), 60);
        }

        // The columns: race crew in their own order, then anyone on a watch who isn't on it.
        var onChart = schedule.SelectMany(s => s.AssignedCrewIds.Concat(s.StandbyCrewIds)).ToHashSet();
        var columns = raceCrew.Where(c => onChart.Contains(c.Id)).ToList();
        // Crew on a watch but missing from the race crew are added in order of first appearance.
        // The Id check keeps each person to one column.
        foreach (var c in schedule.SelectMany(s => s.AssignedCrew.Concat(s.StandbyCrew)))
            if (!columns.Any(k => k.Id == c.Id)) columns.Add(c);
        // Names are made distinct only among the chart's columns.
        var names = CrewNames.Disambiguate(columns);

        body.Append("<div class=\"card\" style=\"overflow-x:auto;\"><table class=\"chart\"><tr><th>Watch</th>");
        foreach (var c in columns)
            body.Append("<th>").Append(HtmlEncode(CrewNames.Display(c, names))).Append("</th>");
        body.Append("</tr>");

        // Starting at null makes the first watch always open with a day header.
        DateTime? day = null;
        foreach (var s in schedule)
        {
            if (day != s.StartTime.Date)
            {
                day = s.StartTime.Date;
                // The span is one more than the crew count to cover the Watch column. With 5 crew,
                // colspan is 6.
                body.Append("<tr class=\"day\"><td colspan=\"").Append(columns.Count + 1).Append("\">")
                    .Append(HtmlEncode(s.StartTime.ToString("dddd d MMMM").ToUpperInvariant())).Append("</td></tr>");
            }
            // Start is inclusive and end exclusive. With watches 08:00–12:00 and 12:00–16:00, at
            // 12:00 only the second row is outlined.
            bool current = s.StartTime <= now && now < s.EndTime;
            body.Append(current ? "<tr class=\"now\">" : "<tr>")
                .Append("<td style=\"white-space:nowrap\">")
                .Append(HtmlEncode(TimeFormat.Short(s.StartTime) + "–" + TimeFormat.Short(s.EndTime))).Append("</td>");
            foreach (var c in columns)
            {
                // Someone listed as both assigned and standby shows ON.
                if (s.AssignedCrewIds.Contains(c.Id)) body.Append("<td class=\"on\">ON</td>");
                else if (s.StandbyCrewIds.Contains(c.Id)) body.Append("<td class=\"sb\">SB</td>");
                else body.Append("<td></td>");
            }
            body.Append("</tr>");
        }
        body.Append("</table></div>");
        body.Append("<div class=\"muted\">ON: on watch. SB: on standby. The outlined row is the watch on now.</div>");

        var others = BuildNonWatchList(schedule, raceCrew);
        if (others.Count > 0)
        {
            body.Append("<h2>ALSO ABOARD</h2><div class=\"card\">");
            foreach (var line in others)
                body.Append("<div>").Append(HtmlEncode(line)).Append("</div>");
            body.Append("</div>");
        }

        return PageShell("Watch chart", "chart", body.ToString(), 60);
    }
}
