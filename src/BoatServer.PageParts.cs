using System.Globalization;
using System.Net;
using System.Text;

namespace SyneVan;

// Served pages of the boat's mini HTTP server: read-only web views of what the phone
// holds. Every user-supplied string is HTML-encoded on the way out.
public static partial class BoatServer
{
    // Non-watch crew whose presence needs recording — only people NOT already on the
    // watch chart, so nobody is listed twice. "Name (position)" per line.
    private static List<string> BuildNonWatchList(List<WatchShift> schedule,
                                                   List<CrewMember> raceCrew)
    {
        var names = CrewNames.Disambiguate(raceCrew);
        return WatchChart.NonColumnCrew(schedule, raceCrew)
            .OrderBy(c => c.DisplayName, StringComparer.OrdinalIgnoreCase)
            .Select(c =>
            {
                // Use the name that has been deduplicated against the rest of the crew when there
                // is one. Otherwise use the raw display name.
                string name = names.TryGetValue(c.Id, out string? deduped) ? deduped : c.DisplayName;
                // An em dash in the starting position is the placeholder for "none", so it falls
                // through to the roles instead.
                string pos = !string.IsNullOrWhiteSpace(c.StartingPosition)
                             && c.StartingPosition != "\u2014"
                    ? c.StartingPosition : c.RolesString;
                // When no position or role is known, the name is shown without empty parentheses.
                return string.IsNullOrWhiteSpace(pos) ? name : name + " (" + pos + ")";
            })
            .ToList();
    }

    private static string JoinNames(List<CrewMember> crew, Dictionary<Guid, string> names)
    {
        // An em dash marks an empty group, so the cell is never blank.
        if (crew.Count == 0) return "\u2014";
        return string.Join(", ", crew.Select(c => HtmlEncode(CrewNames.Display(c, names))));
    }

    // Every user-supplied string echoed into a page — boat name, crew names and the
    // like — is encoded on the way out. `"`/`'` encoded too, since these strings are
    // also written into attributes.
    private static string HtmlEncode(string? s) => WebUtility.HtmlEncode(s ?? "");

    private static void AppendRangeBar(StringBuilder sb, DateTime now)
    {
        var phase = MoonCalc.PhaseAt(now);
        // The clamp keeps the dot inside the track even if the position falls outside 0 to 1.
        double pos = Math.Clamp(MoonCalc.TideRangePosition(phase.Fraction), 0, 1);
        bool building = MoonCalc.TideRangeBuilding(phase.Fraction);
        // Invariant culture keeps a dot as the decimal separator, because the value lands in CSS.
        // For example, 0.634 becomes "63.4".
        string pct = (pos * 100).ToString("0.#", CultureInfo.InvariantCulture);
        // A dot on a neaps-to-springs track, with a marker showing which way the
        // range is heading.
        sb.Append("<div class=\"row\"><span class=\"ck tide\">RANGE</span>")
          .Append("<span class=\"rng\"><span class=\"rng-cap\">Neaps</span>")
          .Append("<span class=\"rng-track\">")
          .Append("<i class=\"rng-mark\" style=\"left:").Append(pct).Append("%;\"></i>");
        // The direction marker sits to the right of the dot while the range is building toward
        // springs, and to the left otherwise.
        if (building)
            sb.Append("<i class=\"rng-dir r\" style=\"left:").Append(pct)
              .Append("%;margin-left:6px;\"></i>");
        else
            sb.Append("<i class=\"rng-dir l\" style=\"left:").Append(pct)
              .Append("%;margin-left:-12px;\"></i>");
        sb.Append("</span><span class=\"rng-cap\">Springs</span></span></div>");
    }

    private static void AppendWeatherCard(StringBuilder sb, WatchSystemConfig config, DateTime now)
    {
        // Off the phone's cache, never the network. No forecast yet means no card.
        var forecast = FileManager.LoadWeather();
        if (forecast is null || forecast.Hourly.Count == 0) return;

        // Pick the hourly slot that contains now. Failing that, take the first future slot. If
        // every slot is in the past, take the first entry. The list was checked non-empty above,
        // so index 0 exists.
        var current = forecast.Hourly.FirstOrDefault(h => h.Time <= now && now < h.Time.AddHours(1))
                    ?? forecast.Hourly.FirstOrDefault(h => h.Time >= now)
                    ?? forecast.Hourly[0];

        // Temperatures follow the one unit setting used everywhere else.
        string u = AppSettings.TemperatureUnitLabel;
        var age = now - forecast.FetchedAt;
        // Whole units are truncated, not rounded. For example, 90 minutes shows "1h ago" and 59
        // minutes shows "59m ago". A fetch time later than the phone clock gives a negative age,
        // which shows "just now".
        string ago = age.TotalMinutes < 1 ? "just now"
                   : age.TotalHours < 1   ? $"{(int)age.TotalMinutes}m ago"
                   :                        $"{(int)age.TotalHours}h ago";

        sb.Append("<div class=\"card\"><div class=\"sec\">WEATHER</div>");
        // Which patch of water the numbers below actually describe.
        if (config.EffectiveLatitude != 0 || config.EffectiveLongitude != 0)
        {
            string where = $"{Math.Abs(config.EffectiveLatitude):0.00}\u00b0" +
                $"{(config.EffectiveLatitude >= 0 ? "N" : "S")}, " +
                $"{Math.Abs(config.EffectiveLongitude):0.00}\u00b0" +
                $"{(config.EffectiveLongitude >= 0 ? "E" : "W")}";
            sb.Append("<div class=\"cap\">For ").Append(where)
              .Append(" (").Append(HtmlEncode(config.EffectiveLocationSource)).Append(")</div>");
        }

        // The model the values below are actually for, linked to that model's own
        // public viewer.
        var served = WeatherModels.ForForecast(forecast);
        sb.Append("<div class=\"cap\"><a class=\"boatlink\" href=\"")
          .Append(HtmlEncode(served.Url)).Append("\" target=\"_blank\" rel=\"noopener\">")
          .Append(HtmlEncode(served.Name)).Append("</a></div>");

        sb.Append("<div class=\"med\">").Append(current.WindSpeedKts.ToString("0")).Append(" kt ")
          .Append(current.CompassDirection).Append(" \u00b7 ")
          .Append(AppSettings.CelsiusToDisplay(current.TempC).ToString("0")).Append(u)
          .Append(" \u00b7 ").Append(current.CodeSummary).Append("</div>");
        sb.Append("<div class=\"cap\">Gust ").Append(current.WindGustKts.ToString("0"))
          .Append(" kt \u00b7 ").Append(current.PressureHpa.ToString("0")).Append(" hPa")
          .Append(" \u00b7 updated ").Append(ago).Append("</div>");

        // The outlook line, labelled by whether the race has started.
        string outlook = WeatherOutlook.Summarise(forecast, config, now);
        if (outlook is not null)
        {
            // "Ahead" is used only once the gun time is set and has passed. Otherwise the outlook
            // is labelled as the race ahead.
            string label = config.GunAt is { } g && now > g ? "Ahead" : "Once racing";
            sb.Append("<div class=\"med\">").Append(label).Append(": ")
              .Append(HtmlEncode(outlook)).Append("</div>");
        }

        // The cockpit strip's steps, not "the next six hours"; the date goes on each
        // hour when the steps need it.
        var steps = WeatherSteps.Pick(forecast.Hourly, x => x.Time, now, config.GunAt);
        // A date is added to every row whenever the chosen steps need one, so the rows stay
        // uniform.
        bool dated = WeatherSteps.NeedsDay(steps.Select(x => x.Time), now);
        foreach (var f in steps)
        {
            sb.Append("<div class=\"row\"><div class=\"timecol\">")
              .Append(dated ? TimeFormat.WithDay(f.Time) : f.Time.ToString(TimeFormat.HMm))
              .Append("</div>")
              .Append("<div class=\"cap\">")
              .Append(AppSettings.CelsiusToDisplay(f.TempC).ToString("0")).Append(u)
              .Append(" \u00b7 ").Append(HtmlEncode(f.CodeSummary));
            // Rain is shown only when above zero, so dry hours carry no "0mm".
            if (f.PrecipitationMm > 0)
                sb.Append(" \u00b7 ").Append(f.PrecipitationMm.ToString("0.#")).Append("mm");
            sb.Append("</div>")
              .Append("<div class=\"countdown\">").Append(f.WindSpeedKts.ToString("0"))
              .Append("kt ").Append(f.CompassDirection).Append("</div></div>");
        }
        sb.Append("</div>");
    }

    private static void AppendEyeSpyCard(StringBuilder sb, WatchSnapshot snap,
                                         WatchSystemConfig config, DateTime now)
    {
        double lat = config.EffectiveLatitude, lon = config.EffectiveLongitude;
        // A 0,0 position counts as no fix, the same test the weather card uses.
        bool haveFix = lat != 0 || lon != 0;

        var planets = WatchQueue.PlanetsVisibleTonight(now, lat, lon);
        // The card is left out only when there is neither a fix nor a planet to show. With a fix
        // but no planets, it still renders to say so.
        if (!haveFix && planets.Count == 0) return;

        sb.Append("<div class=\"card\"><div class=\"sec\">EYE SPY</div>");

        if (planets.Count == 0)
        {
            sb.Append("<div class=\"row\"><span class=\"ck planet\">PLANETS</span><span>")
              .Append(haveFix ? "None up tonight." : "needs location").Append("</span></div>");
        }
        else
        {
            for (int i = 0; i < planets.Count; i++)
            {
                var p = planets[i];
                sb.Append("<div class=\"row\"><span class=\"ck planet\">")
                  .Append(i == 0 ? "PLANETS" : "").Append("</span>")
                  .Append("<span style=\"flex:0 0 auto;color:#F6B53C;font-weight:600;")
                  .Append("margin-right:12px;\">").Append(HtmlEncode(p.Name)).Append("</span>")
                  .Append("<span style=\"flex:1;\">")
                  .Append(HtmlEncode(p.UpAllNight
                      ? p.UpLabel
                      : p.Arrow + " " + p.At!.Value.ToString(TimeFormat.HMm)))
                  .Append("</span>");
                if (!string.IsNullOrEmpty(p.LookHint))
                    sb.Append("<span class=\"countdown\">").Append(HtmlEncode(p.LookHint))
                      .Append("</span>");
                sb.Append("</div>");
            }
        }

        List<(NavLight Light, double Km)> lights = NavLights.Nearest(lat, lon, 4, 75);
        if (lights.Count == 0)
        {
            // "No lights" is stated only when there is a fix. Without one, an empty list says
            // nothing about the water.
            if (haveFix)
                sb.Append("<div class=\"cap\">No charted lights within range.</div>");
        }
        else
        {
            foreach (var (light, km) in lights)
                sb.Append("<div class=\"row\"><span style=\"flex:1;\">").Append(HtmlEncode(light.Name))
                  .Append("</span><span class=\"cap\" style=\"margin-right:12px;\">")
                  .Append(HtmlEncode(light.Light)).Append("</span>")
                  .Append("<span class=\"cap\">").Append(Math.Round(km)).Append(" km</span></div>");
        }
        sb.Append("</div>");
    }

    // The URL a phone on the boat's own Wi-Fi can actually open. Null when there is
    // no usable address to offer.
    private static string? ResolveLanUrl(int port)
    {
        try
        {
            var ip = LanAddress.Best();
            // With no usable LAN address, or if the lookup throws, the result is null rather than
            // an error.
            return ip is null ? null : $"http://{ip}:{port}";
        }
        catch { return null; }
    }

    // Coming-to-app-stores banner shown at the top of every served page, using the
    // brand marks from BrandLogos with an inline SVG fallback.
    internal static string AppDownloadBannerHtml
    {
        get
        {
            return "<div class=\"appbanner\">"
                + StoreBadge("appstore", "Coming soon to the App Store", "App Store", "appbanner-badge-appstore", AppleMarkSvg)
                + StoreBadge("googleplay", "Coming soon to Google Play", "Google Play", "", PlayMarkSvg)
                + "<span class=\"appbanner-note\">SyneVan app — coming soon. "
                + "More accurate than this browser view (live GPS, the camera Scope). "
                + "This served page is the free, always-available fallback.</span>"
                + "</div>";
        }
    }

    private static string StoreBadge(string logo, string title, string label, string extraClass, string fallbackSvg)
    {
        string? uri = BrandLogos.DataUri(logo);
        // When BrandLogos has no data URI for the mark, the inline SVG is used instead.
        string mark = uri != null
            ? "<img class=\"appbanner-mark\" src=\"" + uri + "\" alt=\"\">"
            : fallbackSvg;
        string cls = string.IsNullOrEmpty(extraClass) ? "appbanner-badge" : "appbanner-badge " + extraClass;
        return "<span class=\"" + cls + "\" title=\"" + HtmlEncode(title) + "\">" + mark
            + "<span>" + HtmlEncode(label) + "</span></span>";
    }

    // The page reloads on its own every few seconds; no human action is needed on a
    // served view.
    internal static string AutoRefreshHtml(int seconds)
    {
        // Invariant culture is used so the same plain digits go into both the meta tag and the
        // script.
        string s = seconds.ToString(CultureInfo.InvariantCulture);
        // The <noscript> fallback covers a JS-off peer; the script reloads every
        // interval EXCEPT while the tab is hidden (don't poll a page nobody is
        // looking at), with a catch-up reload when the tab comes back into view.
        return "<noscript><meta http-equiv=\"refresh\" content=\"" + s + "\"></noscript>" +
               "<script>(function(s){var t=Date.now();" +
               "function go(){location.reload();}" +
               "setInterval(function(){if(!document.hidden)go();},s*1000);" +
               "document.addEventListener('visibilitychange',function(){" +
               "if(!document.hidden&&Date.now()-t>=s*1000)go();});})(" + s + ");</script>";
    }

    // Shared HTML page shell — branded title, dark theme, no external assets.
    // refreshSeconds > 0 adds the auto-refresh so crew screens update without any
    // interaction.
    private static string PageShell(string pageTitle, string navKey, string bodyHtml, int refreshSeconds = 0)
    {
        var boat = AppSettings.BoatName;
        // A blank boat name falls back to the bare page title, so the title never starts with a
        // stray separator.
        var title = string.IsNullOrWhiteSpace(boat) ? pageTitle : $"{boat} · {pageTitle}";

        var sb = new StringBuilder();
        sb.Append("<!DOCTYPE html><html lang=\"en\"><head>");
        sb.Append("<meta charset=\"utf-8\">");
        // Auto-refresh is added only for a positive interval. Zero or a negative value gives a
        // static page.
        if (refreshSeconds > 0)
            sb.Append(AutoRefreshHtml(refreshSeconds));
        sb.Append("<meta name=\"viewport\" content=\"width=device-width, initial-scale=1\">");
        sb.Append("<title>").Append(HtmlEncode(title)).Append(" — SyneVan</title>");
        sb.Append("<style>")
          .Append("body{margin:0;padding:20px;background:#0B2A43;color:#EAF2F7;")
          .Append("font-family:-apple-system,BlinkMacSystemFont,'Segoe UI',Roboto,sans-serif;}")
          .Append("h1{font-size:18px;margin:0 0 12px 0;letter-spacing:1.5px;color:#17BEB0;}")
          .Append("h2{font-size:14px;margin:22px 0 10px 0;letter-spacing:1.5px;color:#17BEB0;}")
          .Append(".card{background:#11314B;border:1px solid #1F4B6B;border-radius:14px;padding:16px;margin-bottom:16px;}")
          .Append(".muted{color:#93AEC2;font-size:13px;}")
          // Table rules so tables don't fall back to the browser's default borders.
          .Append("table{border-collapse:separate;border-spacing:0;font-size:13px;width:100%;")
          .Append("font-variant-numeric:tabular-nums;}")
          .Append("th,td{border-bottom:1px solid #1F4B6B;padding:6px 8px;text-align:left;vertical-align:top;}")
          .Append("th{color:#93AEC2;font-weight:600;font-size:12px;letter-spacing:0.5px;}")
          // Right-aligned numeric cells; th.num pairs the header with its column
          // of figures.
          .Append("td.num,th.num{text-align:right;font-weight:600;}")
          .Append("a.boatlink{color:#17BEB0;text-decoration:underline;font-weight:600;}")
          .Append(".heelrow{display:flex;align-items:center;gap:10px;margin-top:12px;}")
          .Append(".heelnow{font-weight:700;font-size:15px;flex:1;text-align:center;}")
          .Append("a.stepbtn{display:inline-block;min-width:44px;padding:8px 0;text-align:center;")
          .Append("background:#163A57;border:1px solid #1F4B6B;border-radius:8px;")
          .Append("color:#17BEB0;text-decoration:none;font-weight:700;font-size:18px;}")
          .Append(".pingname{font-weight:700;font-size:15px;margin-bottom:2px;}")
          .Append(".pinglabel{margin:14px 0 4px 0;font-size:11px;letter-spacing:1px;")
          .Append("color:#93AEC2;font-weight:600;}")
          .Append(".pingrounding{margin-top:6px;font-size:13px;color:#17BEB0;font-weight:600;}")
          .Append("span.ahead{color:#4FC28A;font-weight:700;}")
          .Append("span.behind{color:#FF6B6B;font-weight:700;}")
          .Append(NavCss)
          .Append(NavPrintCss)
          .Append(AppDownloadBannerCss)
          .Append("</style></head><body>");
        sb.Append(NavHtml(navKey));
        sb.Append(AppDownloadBannerHtml);
        sb.Append(bodyHtml);
        sb.Append("</body></html>");
        return sb.ToString();
    }

    // The handicap ladder, computed against the phone's clock on each page load.
    private static string BuildHandicapHtml()
    {
        var cfg = WatchSystemConfig.LoadFromPreferences();
        DateTime start = cfg.EffectiveRaceStart;
        DateTime now = BoatClock.Now(cfg);

        var body = new StringBuilder();
        body.Append("<h1>HANDICAP</h1>");

        var competitors = FileManager.LoadCompetitors();
        var racing = competitors.Where(c => c.InThisRace).ToList();
        // When no competitor is flagged for this race, the whole list is used instead.
        if (racing.Count == 0) racing = competitors;   // racing everybody is the common case

        var standings = HandicapCalc.Compute(racing, start, now, cfg.RaceDistanceNm,
                                             AppSettings.BoatName, AppSettings.OurBoatRatingType,
                                             AppSettings.OurBoatRating, cfg.StartForClass);
        // An empty result is explained by the clock: before the start there is nothing to rank
        // yet. After the start, it means nobody is entered.
        if (standings.Count == 0)
        {
            body.Append(now < start
                ? "<div class=\"card muted\">Standings appear once the race has started.</div>"
                : "<div class=\"card muted\">No competitors entered for this race yet.</div>");
            return PageShell("Handicap", "handicap", body.ToString());
        }

        bool weAreIn = standings.Any(s => s.IsSelf);
        // Ranks are the corrected-time positions, numbered from 1 in the calculator's order (as
        // the app's Handicap page does) before the rows are ordered by rating, highest first.
        for (int i = 0; i < standings.Count; i++) standings[i].Rank = i + 1;
        standings = standings.OrderByDescending(s => s.Rating).ToList();

        double? speed = RaceSpeed.Knots;
        // Which rows are actually sightable, so a name is a link exactly when tapping
        // it will show that boat.
        var sightable = HorizonRivals(standings, weAreIn, speed)
            .Select(r => r.Standing.Name)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);

        body.Append("<div class=\"card\"><table>");
        body.Append("<tr><th class=\"num\">#</th><th>Boat</th><th>Rating</th>")
            .Append("<th>Corrected</th><th>").Append(weAreIn ? "vs Us" : "Owed").Append("</th></tr>");
        foreach (var s in standings)
        {
            string nameCell = HtmlEncode(s.Name + (s.IsSelf ? " (us)" : ""));
            // A name becomes a link only when the Scope can show that boat. Other names stay plain
            // text.
            string nameLink = sightable.Contains(s.Name)
                ? $"<a class=\"boatlink\" href=\"/horizon?b={HtmlEncode(Slug(s.Name))}\">{nameCell}</a>"
                : nameCell;
            body.Append("<tr>")
                .Append("<td class=\"num\">").Append(s.Rank).Append("</td>")
                .Append("<td>").Append(nameLink).Append("</td>")
                .Append("<td>").Append(s.Type == HandicapType.IRC
                    ? "IRC " + s.Rating.ToString("0.000")
                    : s.Rating.ToString("0.#")).Append("</td>")
                .Append("<td>").Append(HtmlEncode(s.HasStarted
                    ? HandicapCalc.FormatTimeSpan(s.Corrected)
                    : "starts " + TimeFormat.Short(s.Start))).Append("</td>")
                .Append("<td>").Append(HtmlEncode(FormatDelta(s, weAreIn, speed))).Append("</td>")
                .Append("</tr>");
        }
        body.Append("</table></div>");
        body.Append("<div class=\"muted\">Corrected time and the signed delta against our boat, ")
            .Append("updated live as the race runs.")
            .Append(sightable.Count > 0
                ? " Tap a boat's name for the Scope — how big it should look from here."
                : speed is not > 0
                    ? " No speed over the ground on the host phone yet, so a time " +
                      "gap can't be turned into a distance — the Scope needs one."
                    : " No rival is close enough to scope yet.")
            .Append("</div>");
        body.Append("<div class=\"card\"><a class=\"boatlink\" href=\"/horizon\">")
            .Append("Scope \u2014 nearest rival \u2192</a></div>");
        body.Append("<div class=\"card\"><a class=\"boatlink\" href=\"/pings\">")
            .Append("Pings \u2014 mark roundings and GPS passes \u2192</a></div>");

        return PageShell("Handicap", "handicap", body.ToString());
    }

    // Stable per-boat URL token: the name's letters and digits, hyphen-joined and
    // lowercased, with a fixed "b-" prefix so a name that begins with a digit is
    // still a valid URL segment. Never a zero-length token.
    private static string Slug(string? name)
    {
        // The fixed "b-" prefix means the token is never zero-length, and its trailing hyphen also
        // stops a name that starts with punctuation from gaining a second leading hyphen. A null
        // or empty name gives "b" once the trailing hyphen is trimmed.
        var sb = new StringBuilder("b-");
        string n = name ?? "";
        for (int i = 0; i < n.Length; i++)
        {
            char ch = n[i];
            // Each run of spaces or punctuation collapses to one hyphen, because a hyphen is added
            // only when the last character isn't one already. For example, "Sea  Breeze 2!"
            // becomes "b-sea-breeze-2" after the trailing hyphen is trimmed. Two names that differ
            // only in punctuation or case give the same slug.
            if (char.IsLetterOrDigit(ch)) sb.Append(char.ToLowerInvariant(ch));
            else if (sb[^1] != '-') sb.Append('-');
        }
        return sb.ToString().TrimEnd('-');
    }

    private static List<(HandicapCalc.Standing Standing, TimeSpan Gap, double? Sog)> HorizonRivals(
        List<HandicapCalc.Standing> standings, bool weAreIn, double? sog)
        => HorizonSight.SightableRivals(standings, weAreIn, sog);

    private static string BuildHorizonHtml(string boatSlug, string? heelParam, string? spdParam,
                                           string? offParam)
    {
        var cfg = WatchSystemConfig.LoadFromPreferences();
        DateTime start = cfg.EffectiveRaceStart;
        DateTime now = BoatClock.Now(cfg);

        var body = new StringBuilder();
        body.Append("<h1>SCOPE</h1>");

        var competitors = FileManager.LoadCompetitors();
        var racing = competitors.Where(c => c.InThisRace).ToList();
        if (racing.Count == 0) racing = competitors;

        var standings = HandicapCalc.Compute(racing, start, now, cfg.RaceDistanceNm,
                                             AppSettings.BoatName, AppSettings.OurBoatRatingType,
                                             AppSettings.OurBoatRating, cfg.StartForClass);
        bool weAreIn = standings.Any(s => s.IsSelf);
        // "sog" is the only non-number spd value: use the host's own speed over the
        // ground.
        bool sog = string.Equals(spdParam, "sog", StringComparison.OrdinalIgnoreCase);
        // spdLive reports whether the speed came from the request. The token built from it is what
        // the links on this page carry forward.
        double? viewSpd = ViewSpeedKnots(spdParam, out bool spdLive);
        string spdToken = SpeedParam(viewSpd, spdLive, sog);
        // Who is actually sightable, so a boat a tap cannot reach is never offered.
        var rivals = HorizonRivals(standings, weAreIn, viewSpd);

        string detail = HullDetailMinPx.ToString("0");
        body.Append("<div class=\"card muted\">")
            .Append($"Hold the device about {detail} cm from your eye and look past it at ")
            .Append("the real boat: it is drawn the size it should appear to the eye at ")
            .Append("that range, if the corrected times are telling the truth. ")
            .Append("<a class=\"boatlink\" href=\"/handicap\">Back to the ladder</a></div>");

        // With nothing to sight, the speed control is still offered, because setting a speed is
        // what can make a rival sightable.
        if (rivals.Count == 0)
        {
            body.Append("<div class=\"card\"><div class=\"muted\">")
                .Append(viewSpd is not > 0
                    ? "No speed over the ground on the host phone, so a time gap " +
                      "can't be turned into a distance."
                    : "No rival close enough to scope yet.")
                .Append("</div>");
            AppendSpeedControl(body, "", viewSpd, spdLive, sog, null, null);
            body.Append("</div>");
            body.Append(KeepScrollScript);
            return PageShell("Scope", "handicap", body.ToString());
        }

        double viewHeel = ViewHeelDegrees(heelParam, out bool heelLive);
        bool night = cfg.IsNightAt(now);
        var bandsAll = FileManager.LoadClassBands();

        // Slugs are compared case-insensitively, so a hand-typed or differently cased b= value
        // still finds its boat.
        var picked = rivals.FirstOrDefault(r =>
            string.Equals(Slug(r.Standing.Name), boatSlug, StringComparison.OrdinalIgnoreCase));
        // No slug matched, so the tuple is still default and its Standing is null. The page then
        // falls back to the first sightable rival instead of failing. This also covers a bare
        // /horizon link.
        if (picked.Standing is null) picked = rivals[0];
        var (rival, gap, sog2) = picked;
        double viewOffsetNm = ViewOffsetNm(offParam, rival.Id, out bool offsetLive);
        string offToken = OffsetParam(viewOffsetNm, offsetLive);

        if (sog2 is not null)
        {
            var rmast = MastHeight.Of(rival.MastHeightM, rival.Class, bandsAll, rival.Type, rival.Rating);
            double hHoriz = HorizonSight.EffectiveMastM(rmast.Metres, viewHeel);
            // With no sight distance from the offset helper, the along-course distance alone is
            // used as the range.
            double sightNm = HorizonSight.SightDistanceNm(sog2, viewOffsetNm) ?? sog2.Value;
            double onScreen = HorizonSight.OnScreenHeightDips(hHoriz, sightNm);
            // The drawing is held between 3 DIPs and the sky height. The two notes below fire on
            // the unclamped value, so the reader is told when the drawing is not to scale.
            double drawDips = Math.Clamp(onScreen, 3, HorizonSkyPx);
            string meanwhile = weAreIn
                ? (gap > TimeSpan.Zero ? "ahead of us" : "behind us")
                : "off the leader";
            // The arrow points forward for a rival ahead of us. When our boat isn't in the
            // standings, it points forward for every rival.
            bool arrow = !weAreIn || gap > TimeSpan.Zero;

            body.Append("<div class=\"card\">")
                .Append("<div><strong>").Append(HtmlEncode(rival.Name)).Append("</strong> should be about ");
            if (viewOffsetNm > 0)
            {
                // How far away it is, then how far round the course it is, then how
                // far off the track it sits.
                string course = sog2.Value > 0
                    ? HorizonSight.FormatDistanceNm(sog2.Value) + " " + meanwhile + " along the course"
                    : weAreIn ? "level with us along the course" : "level with the leader along the course";
                body.Append(HtmlEncode(HorizonSight.FormatDistanceNm(sightNm)))
                    .Append(" away — ").Append(HtmlEncode(course))
                    .Append(" and ").Append(HtmlEncode(HorizonSight.FormatDistanceNm(viewOffsetNm)))
                    .Append(" off track");
            }
            else
                body.Append(HtmlEncode(HorizonSight.FormatDistanceNm(sog2.Value))).Append(' ').Append(meanwhile);
            body.Append("</div>")
                .Append("<div class=\"muted\">")
                .Append(HtmlEncode(MastHeight.Format(rmast)))
                .Append(" rig")
                .Append(IsHeeled(viewHeel) ? " · drawn at " + HtmlEncode(HeelLabel(viewHeel, arrow)) : "")
                .Append(onScreen < 3
                    ? " · too far to scope — drawn at the smallest size that shows" : "")
                .Append(onScreen > HorizonSkyPx
                    ? " · too close to draw — it fills the sky at that range" : "")
                .Append("</div>");

            AppendHorizonSvg(body, drawDips, viewHeel, arrow, night);

            body.Append("<div class=\"muted\">")
                .Append(!weAreIn
                    ? "Bigger on the water than in the drawing = closer than expected."
                    : gap > TimeSpan.Zero
                        ? "Bigger on the water than in the drawing = we're beating them on handicap. "
                          + "Smaller = they're beating us."
                        : "Bigger on the water than in the drawing = they're beating us on handicap. "
                          + "Smaller = we're beating them.")
                .Append("</div>");
            // Each control carries the other controls' current state in its links, so changing one
            // setting keeps the others. Heel is passed on only when it came from the URL.
            AppendHeelControl(body, Slug(rival.Name), viewHeel, heelLive, spdToken, offToken, arrow);
            AppendSpeedControl(body, Slug(rival.Name), viewSpd, spdLive, sog,
                heelLive ? viewHeel : null, offToken);
            AppendOffsetControl(body, Slug(rival.Name), rival.Id, viewOffsetNm, offsetLive,
                heelLive ? viewHeel : null, spdToken);
            body.Append("</div>");
        }

        // Direct links to the other nearby boats, current heel and speed carried across.
        AppendOtherBoats(body, rivals, rival.Name, heelLive ? viewHeel : null, spdToken);

        body.Append("<div class=\"card\"><a class=\"boatlink\" href=\"/handicap\">")
            .Append("← Back to the ladder</a></div>");
        body.Append(KeepScrollScript);
        return PageShell("Scope", "handicap", body.ToString());
    }

    // Every other sightable boat as a link, current heel carried. Hidden when there is
    // only one boat: a strip of a single one moves nothing.
    private static void AppendOtherBoats(StringBuilder body,
        List<(HandicapCalc.Standing Standing, TimeSpan Gap, double? Sog)> rivals,
        string currentName, double? viewHeel, string viewSpeed)
    {
        // The list includes the boat being viewed, so fewer than two entries means there is no
        // other boat to link to.
        if (rivals.Count < 2) return;
        body.Append("<div class=\"card\"><div class=\"muted\">Nearest first</div><div>");
        bool first = true;
        foreach (var (s, _, sog) in rivals)
        {
            if (!first) body.Append(" · ");
            first = false;
            string name = HtmlEncode(s.Name);
            string label = sog is { } v
                ? name + " <span class=\"muted\">" + HtmlEncode(HorizonSight.FormatDistanceNm(v)) + "</span>"
                : name;
            // The boat on screen is shown in bold and not linked, so the page never links to
            // itself.
            body.Append(string.Equals(s.Name, currentName, StringComparison.OrdinalIgnoreCase)
                ? "<strong>" + label + "</strong>"
                : $"<a class=\"boatlink\" href=\"{HorizonHref(Slug(s.Name), viewHeel, viewSpeed)}\">{label}</a>");
        }
        body.Append("</div></div>");
    }

    // A Scope link that preserves the page state it is taken from.
    private static string HorizonHref(string? slug, double? heel, string? spd, string? off = null)
    {
        var bits = new List<string>();
        if (!string.IsNullOrEmpty(slug)) bits.Add("b=" + HtmlEncode(slug));
        // Invariant culture keeps the decimal point a dot, so the value parses back the same way
        // whatever locale the phone uses. For example, 12.34 becomes "heel=12.3".
        if (heel is { } h) bits.Add("heel=" + h.ToString("0.#", CultureInfo.InvariantCulture));
        if (!string.IsNullOrEmpty(spd)) bits.Add("spd=" + HtmlEncode(spd));
        if (!string.IsNullOrEmpty(off)) bits.Add("off=" + HtmlEncode(off));
        // The pieces are joined with "&amp;" rather than "&" because this string is written
        // straight into an href attribute. The browser decodes it back to "&" when the link is
        // followed. With no pieces, the plain path is returned.
        return bits.Count == 0 ? "/horizon" : "/horizon?" + string.Join("&amp;", bits);
    }
}
