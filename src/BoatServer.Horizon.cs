using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace SyneVan;

public static partial class BoatServer
{
    /// <summary>
    /// Resolves the view's track-offset override. The out flag is false when no
    /// offset was asked for — the drawing then falls back to the Scope's
    /// own per-boat value.
    /// </summary>
    private static double ViewOffsetNm(string? offParam, Guid boatId, out bool overridden)
    {
        // TryParse fails on null, empty or unreadable text, which leaves the view not overridden.
        // The invariant culture keeps "1.5" readable whatever the device locale is.
        overridden = double.TryParse(offParam, System.Globalization.NumberStyles.Float,
            System.Globalization.CultureInfo.InvariantCulture, out var nm);
        // The clamp applies to both the view's value and the Scope's stored one, so an
        // out-of-range setting is also pulled into range.
        return HorizonSight.ClampOffsetNm(overridden ? nm : SightOffsets.For(boatId));
    }

    /// <summary>The off= value for step links: null when tracking follows the boat's own setting.</summary>
    private static string? OffsetParam(double nm, bool overridden)
        => overridden
            ? HorizonSight.ClampOffsetNm(nm).ToString("0.##",
                System.Globalization.CultureInfo.InvariantCulture)
            : null;

    /// <summary>Plain-English "where is this" for the view's track offset.</summary>
    private static string SideLabel(double nm)
        => nm > 0 ? HorizonSight.FormatDistanceNm(nm) + " to the side" : "none";

    /// <summary>
    /// Resolves the view's heel override. The out flag is false when no heel was
    /// asked for — the drawing then falls back to the boat's own heel setting.
    /// </summary>
    private static double ViewHeelDegrees(string? heelParam, out bool overridden)
    {
        // Same rule as the offset: a missing or unparsable value means the boat's heel setting,
        // clamped.
        overridden = double.TryParse(heelParam, System.Globalization.NumberStyles.Float,
            System.Globalization.CultureInfo.InvariantCulture, out var deg);
        return HorizonSight.ClampHeelDegrees(overridden ? deg : AppSettings.SightHeelDegrees);
    }

    /// <summary>
    /// Resolves the view's speed override. The out flag is false when no speed was
    /// asked for — the drawing then falls back to the boat's own speed pick
    /// (<see cref="RaceSpeed.Knots"/>).
    /// </summary>
    /// <returns>
    /// The speed to draw at, or null when no usable speed is available at all.
    /// An explicit "sog" always resolves to the live reading, which may itself be null.
    /// </returns>
    private static double? ViewSpeedKnots(string? spdParam, out bool overridden)
    {
        // Blank or missing input is not an override, so the boat's own speed pick is used.
        overridden = false;
        if (string.IsNullOrWhiteSpace(spdParam))
            return RaceSpeed.Knots;
        if (string.Equals(spdParam, "sog", StringComparison.OrdinalIgnoreCase))
        {
            overridden = true;
            return LocationService.SpeedKnots;
        }
        // Zero, negative or NaN speeds fail the kts > 0 test and fall back to the boat's pick
        // without counting as an override. Usable values are clamped into 0.5 kt up to
        // MaxViewSpeedKnots.
        if (double.TryParse(spdParam, System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture, out var kts) && kts > 0)
        {
            overridden = true;
            return Math.Clamp(kts, MinViewSpeedKnots, MaxViewSpeedKnots);
        }
        return RaceSpeed.Knots;
    }

    /// <summary>The spd= value for step links: null when speed follows the boat's own pick.</summary>
    private static string? SpeedParam(double? knots, bool overridden, bool forcedSog)
    {
        if (!overridden) return null;
        // A forced "sog" stays "sog" in step links even when no live reading exists, so the choice
        // survives the next click.
        if (forcedSog) return "sog";
        return knots is { } kts
            ? kts.ToString("0.#", System.Globalization.CultureInfo.InvariantCulture)
            : null;
    }

    /// <summary>Plain-English heel for the view's −/+ row; sternOn flips the direction names.</summary>
    private static string HeelLabel(double heel, bool sternOn)
    {
        // Anything under 0.5° rounds to 0°, so it is called upright rather than "0° port".
        if (!IsHeeled(heel)) return "upright";
        bool rightToPort = heel < 0;
        // Stern-on views see the boat from behind, so the side names swap. Negative heel reads as
        // port stern-on and starboard otherwise.
        bool atSternOn = sternOn ? rightToPort : !rightToPort;
        return $"{HorizonSight.HeelMagnitude(heel):0}° {(atSternOn ? "port" : "starboard")}";
    }

    /// <summary>True when a heel value reads as heeled after rounding.</summary>
    private static bool IsHeeled(double heel) => HorizonSight.HeelMagnitude(heel) >= 0.5;

    /// <summary>
    /// The heel picker: step the view's heel ±5°, and state whether the
    /// drawing below is this view's or the boat's own setting.
    /// </summary>
    private static void AppendHeelControl(StringBuilder body, string slug, double heel,
        bool overridden, string? spd, string? off, bool sternOn)
    {
        // Steps are clamped, so at a heel limit one button links to the same heel again.
        double minus = HorizonSight.ClampHeelDegrees(heel - HeelStepDegrees);
        double plus = HorizonSight.ClampHeelDegrees(heel + HeelStepDegrees);
        body.Append("<div class=\"heelrow\">")
            .Append("<span class=\"muted\">Heel</span>")
            .Append($"<a class=\"stepbtn\" href=\"{HorizonHref(slug, minus, spd, off)}\">−</a>")
            .Append("<span class=\"heelnow\">").Append(HtmlEncode(HeelLabel(heel, sternOn)))
            .Append("</span>")
            .Append($"<a class=\"stepbtn\" href=\"{HorizonHref(slug, plus, spd, off)}\">+</a>")
            .Append("</div>");
        body.Append("<div class=\"muted\">");
        if (overridden)
        {
            body.Append("This view only — the boat is set to ")
                .Append(HtmlEncode(HeelLabel(AppSettings.SightHeelDegrees, sternOn)))
                .Append($". <a class=\"boatlink\" href=\"{HorizonHref(slug, null, spd, off)}\">Use the boat's</a>");
        }
        else
        {
            body.Append("The boat's own setting. Stepping it here changes this view only.");
        }
        body.Append("</div>");
    }

    /// <summary>
    /// The speed picker: step the view's speed ±0.5 kt, and state whether
    /// the drawing below is this view's speed or the boat's own pick.
    /// </summary>
    private static void AppendSpeedControl(StringBuilder body, string slug, double? knots,
        bool overridden, bool forcedSog, double? heelParam, string? off)
    {
        string Step(double kt) => HorizonHref(slug, heelParam,
            kt.ToString("0.#", System.Globalization.CultureInfo.InvariantCulture), off);

        // With no speed available the steps start from 6 kt, giving 5.5 and 6.5.
        double now = knots ?? 6;
        double minus = Math.Clamp(now - SpeedStepKnots, MinViewSpeedKnots, MaxViewSpeedKnots);
        double plus = Math.Clamp(now + SpeedStepKnots, MinViewSpeedKnots, MaxViewSpeedKnots);
        body.Append("<div class=\"heelrow\">")
            .Append("<span class=\"muted\">Speed</span>")
            .Append($"<a class=\"stepbtn\" href=\"{Step(minus)}\">−</a>")
            .Append("<span class=\"heelnow\">").Append(
                knots is { } kt
                    ? HtmlEncode($"{kt:0.0} kt") + " <span class=\"muted\">"
                      + HtmlEncode(SpeedSource(overridden, forcedSog)) + "</span>"
                    : "<span class=\"muted\">no speed</span>")
            .Append("</span>")
            .Append($"<a class=\"stepbtn\" href=\"{Step(plus)}\">+</a>")
            .Append("</div>");
        body.Append("<div class=\"muted\">");
        if (overridden)
        {
            body.Append("This view only — the boat is using ")
                .Append(HtmlEncode(RaceSpeed.Describe())).Append(". ");
            // Offer live SOG only when it isn't already the choice and there is a reading to use.
            if (!forcedSog && LocationService.SpeedKnots is not null)
                body.Append($"<a class=\"boatlink\" href=\"{HorizonHref(slug, heelParam, "sog", off)}\">Use live SOG</a> · ");
            body.Append($"<a class=\"boatlink\" href=\"{HorizonHref(slug, heelParam, null, off)}\">Use the boat's</a>");
        }
        else
        {
            body.Append("The boat's own setting. Stepping it here changes this view only.");
            // Without an override, the live SOG link appears only while the boat is using its
            // finish speed. Otherwise the boat's pick is already SOG.
            if (RaceSpeed.UsingFinishSpeed && LocationService.SpeedKnots is not null)
                body.Append(" <a class=\"boatlink\" href=\"")
                    .Append(HorizonHref(slug, heelParam, "sog", off))
                    .Append("\">Use live SOG</a>");
        }
        body.Append("</div>");
    }

    /// <summary>
    /// The track-offset picker: step how far to the side of our own track
    /// this view puts the boat, and say where tracking currently sits.
    /// </summary>
    private static void AppendOffsetControl(StringBuilder body, string slug, Guid boatId,
        double offsetNm, bool overridden, double? heelParam, string? spd)
    {
        // Offset step links always carry an explicit off= value, so stepping always makes this
        // view an override.
        string Step(double nm) => HorizonHref(slug, heelParam, spd, OffsetParam(nm, true));

        double minus = HorizonSight.SteppedOffsetNm(offsetNm, -1);
        double plus = HorizonSight.SteppedOffsetNm(offsetNm, 1);
        body.Append("<div class=\"heelrow\">")
            .Append("<span class=\"muted\">Track offset</span>")
            .Append($"<a class=\"stepbtn\" href=\"{Step(minus)}\">−</a>")
            .Append("<span class=\"heelnow\">").Append(HtmlEncode(SideLabel(offsetNm)))
            .Append("</span>")
            .Append($"<a class=\"stepbtn\" href=\"{Step(plus)}\">+</a>")
            .Append("</div>");
        // This is read separately from offsetNm, because offsetNm may be this view's override
        // rather than the boat's setting.
        double settingNm = SightOffsets.For(boatId);
        body.Append("<div class=\"muted\">");
        if (overridden)
        {
            body.Append("This view only — the boat's own Scope has ")
                .Append(HtmlEncode(settingNm > 0 ? SideLabel(settingNm) : "none set"))
                .Append(" for this rival. ")
                .Append($"<a class=\"boatlink\" href=\"{HorizonHref(slug, heelParam, spd, null)}\">Use the boat's</a>");
        }
        else
        {
            body.Append(settingNm > 0
                    ? "The boat's own setting for this rival."
                    : "None set on the boat's own Scope. It is how far to the side of our "
                      + "track this rival is, if you can judge it.")
                .Append(" Stepping it here changes this view only.");
        }
        body.Append("</div>");
    }

    /// <summary>Plain-English provenance for the horizon view's speed.</summary>
    private static string SpeedSource(bool overridden, bool forcedSog)
    {
        // A forced SOG takes precedence over the plain "set here" label.
        if (forcedSog) return "SOG";
        if (overridden) return "set here";
        return RaceSpeed.UsingFinishSpeed ? "to finish" : "SOG";
    }

    private static void AppendHorizonSvg(StringBuilder body, double h,
        double heelDeg, bool sternOn, bool night)
    {
        // Heel as on the boats: the drawing uses the full length of the heeled mast.
        double clampedHeel = HorizonSight.ClampHeelDegrees(heelDeg);
        double heelRad = HorizonSight.HeelMagnitude(clampedHeel) * Math.PI / 180.0;
        double cosH = Math.Cos(heelRad);
        // The drawing keeps its apparent height h and stretches the mast to h / cos(heel). At 60°
        // heel, h = 40 gives full = 80. Below cos 0.05 (about 87°) the division would blow up, so
        // the unscaled h is used instead.
        double full = cosH > 0.05 ? h / cosH : h;
        // Width is 42% of the mast length, but never less than 4 px, so a tiny distant boat still
        // shows.
        double w = Math.Max(full * 0.42, MinBeamPx);
        // Negative heel mirrors the frame. FrameX multiplies by dir, so every shape flips to the
        // other side.
        double dir = clampedHeel < 0 ? -1 : 1;
        bool spinnakerUp = HorizonSight.ShowsSpinnaker(clampedHeel);
        string fill = night ? "#7A8A99" : "#0A1E33";
        string accent = night ? "#7A8A99" : "#FFFFFF";
        string spinFill = night ? "#7A8A99" : "#E03A3A";
        string spinStroke = night ? "#7A8A99" : "#FFFFFF";
        string rim = night ? "#0A1E33" : "#7A8A99";

        // Canvas margins grow with heel so the leaning boat stays in view.
        double margin = full * Math.Sin(heelRad) + w;
        // The canvas never shrinks below the normal horizon width. It widens only when the lean
        // needs more than 2 × margin + 8.
        double svgW = Math.Max(HorizonWidthPx, 2 * margin + 8);
        double pivotX = svgW / 2, pivotY = HorizonLinePx;

        // Boat-frame coordinates: x across the boat's width, y down from the
        // masthead, with the waterline (0.88) on the pivot.
        double FrameX(double fx) => (fx - 0.5) * 2 * w * dir;
        // Frame y runs from 0 at the masthead to 0.88 at the waterline. The waterline lands
        // exactly on the pivot (the horizon line), and the masthead sits at −0.88 × full above it.
        double FrameY(double fy) => (fy - 0.88) * full;
        string Points(params (double, double)[] pts)
            => string.Join(" ", pts.Select(p => Px(FrameX(p.Item1)) + "," + Px(FrameY(p.Item2))));

        body.Append("<div style=\"position:relative;overflow:hidden;border-radius:6px;")
            .Append("margin-top:8px;background:#0B2A43;height:").Append(Px(HorizonViewPx)).Append("px\">");
        body.Append("<div style=\"position:absolute;left:0;right:0;top:0;background:")
            .Append(night ? "#12395C" : "#2E6A98").Append(";height:").Append(Px(HorizonLinePx)).Append("px\"></div>");
        body.Append("<div style=\"position:absolute;left:0;right:0;height:1px;background:#7A8A99;top:")
            .Append(Px(HorizonLinePx)).Append("px\"></div>");
        body.Append("<svg width=\"").Append(Px(svgW)).Append("\" height=\"").Append(Px(HorizonViewPx))
            .Append("\" viewBox=\"0 0 ").Append(Px(svgW)).Append(' ').Append(Px(HorizonViewPx))
            .Append("\" style=\"position:absolute;top:0;left:50%;margin-left:-").Append(Px(svgW / 2))
            .Append("px\">");

        // Draw in the boat's own frame, turned by the heel about the waterline pivot.
        body.Append("<g transform=\"translate(").Append(Px(pivotX)).Append(',').Append(Px(pivotY))
            .Append(") rotate(").Append(clampedHeel.ToString("0.#", System.Globalization.CultureInfo.InvariantCulture))
            .Append(")\">");

        // Hull
        string hullPts = Points((0.30, 0), (0.67, 0.43), (0.86, 0.88), (0.30, 0.88));
        string hullSvg = "<polygon points=\"" + hullPts + "\" fill=\"" + fill + "\"/>";

        // Sail, or the spinnaker while it flies.
        string spinSvg = spinnakerUp ? "<polygon points=\"" + Points(
            (0.29, 0.02), (0.8525, 0.27), (1.12, 0.58), (0.915, 0.7825),
            (0.50, 0.83), (0.1575, 0.4375)) + "\" fill=\"" + spinStroke + "\"/>" : "";
        double peakY = sternOn ? 0.16 : 0.10, peakX = sternOn ? 0.89 : 0.585;
        double peakBaseX = sternOn ? 0.55 : 0.505, boomX = sternOn ? 1.02 : 0.72;
        string sailSvg = spinnakerUp ? spinSvg : "<polygon points=\"" + Points(
            (0.30, peakY), (peakX, peakBaseX), (boomX, 0.88), (0.30, 0.88)) + "\" fill=\""
            + spinFill + "\"/>";

        // Mast
        string mastPts = Points((0.28, 0), (0.32, 0), (0.32, 0.88), (0.28, 0.88));
        string mastSvg = "<polygon points=\"" + mastPts + "\" fill=\"" + fill + "\"/>";

        // Paint order sets what overlaps. Later SVG elements cover earlier ones, so the order of
        // these two branches decides whether the hull or the sail shows in front.
        if (sternOn)
        {
            // Stern-on the hull is drawn last, over the mast and sail
            body.Append(sailSvg).Append(mastSvg).Append(hullSvg);
        }
        else
        {
            body.Append(hullSvg).Append(mastSvg).Append(sailSvg);
        }

        // Spreaders
        double spTop = sternOn ? 0.08 : 0.10, spRootY = sternOn ? 0.56 : 0.54;
        double spRootX = sternOn ? 0.53 : 0.44, spTipX = sternOn ? 0.11 : 0.20;
        body.Append("<polygon points=\"")
            .Append(Points((spTop, 0.88), (spRootY, 0.88), (spRootX, 1), (spTipX, 1)))
            .Append("\" fill=\"").Append(accent).Append("\"/>");

        // Rudder blade (below waterline) – skipped when too small to read
        if (full >= HullDetailMinPx)
        {
            string rudderPts = sternOn
                ? Points((0.19, 0.88), (0.45, 0.88), (0.431, 0.955), (0.209, 0.955))
                : Points((0.307, 0.88), (0.333, 0.88), (0.333, 1), (0.307, 1));
            body.Append("<polygon points=\"").Append(rudderPts).Append("\" fill=\"").Append(rim).Append("\"/>");
        }

        // Masthead dot at the top of the mast
        if (h >= 8)
        {
            // Dot radius is 5% of the apparent height, kept within 1.5–4 px. h = 40 gives 2 px,
            // and h = 100 is capped at 4.
            double cr = Math.Clamp(h * 0.05, 1.5, 4);
            double cx = FrameX(0.30);
            double cy = FrameY(0);
            body.Append("<circle cx=\"").Append(Px(cx)).Append("\" cy=\"").Append(Px(cy))
                .Append("\" r=\"").Append(Px(cr)).Append("\" fill=\"")
                .Append(sternOn ? "#FFFFFF" : "#E03A3A").Append("\"/>");
        }

        body.Append("</g></svg></div>");
    }

    /// <summary>Locale-invariant pixel value for SVG attributes.</summary>
    private static string Px(double v) => v.ToString("0.#", System.Globalization.CultureInfo.InvariantCulture);

    private static string FormatDelta(HandicapCalc.Standing s, bool weAreIn, double? sogKnots)
    {
        if (!s.HasStarted) return "—";
        // Outside the race there is no "us" to compare against, so gaps are measured to the
        // leader. The leader itself shows a dash.
        if (weAreIn == false)
        {
            // We're not in the race: show each boat's time owed to the leader.
            return s.OwedToLeader == TimeSpan.Zero
                ? "—"
                : "+" + HandicapCalc.FormatTimeSpan(s.OwedToLeader)
                      + Gap(s.OwedToLeader, HorizonSight.RivalSogKnots(
                          sogKnots, AppSettings.OurBoatRatingType, AppSettings.OurBoatRating,
                          s.Type, s.Rating, s.OwedToLeader));
        }
        // Our own row has no delta against itself.
        if (s.IsSelf) return "—";
        if (s.DeltaVsUs == TimeSpan.Zero) return "0";
        // The magnitude is formatted without a sign, and the sign is added here, using a true
        // minus character for boats behind.
        var sign = s.DeltaVsUs > TimeSpan.Zero ? "+" : "−";
        return sign + HandicapCalc.FormatTimeSpan(s.DeltaVsUs > TimeSpan.Zero ? s.DeltaVsUs : -s.DeltaVsUs)
            + Gap(s.DeltaVsUs, HorizonSight.RivalSogKnots(
                sogKnots, AppSettings.OurBoatRatingType, AppSettings.OurBoatRating,
                s.Type, s.Rating, s.DeltaVsUs));
    }

    /// <summary>The time gap's distance estimate, appended in the same cell; empty when unavailable.</summary>
    private static string Gap(TimeSpan delta, double? sogKnots)
        => HorizonSight.DistanceNm(delta, sogKnots) is { } nm
            ? " · " + HorizonSight.FormatDistanceNm(nm) : "";

    // ── Pings: mark roundings + GPS-timed legs on the handicap calc ──
    // Read-only here: a ping has to be tapped on the phone or the watch,
    // and the GPS timing is the device that's doing the sailing's job.

    private static string BuildPingsHtml()
    {
        var config = WatchSystemConfig.LoadFromPreferences();
        var fleet = PingFleet();
        var ourType = AppSettings.OurBoatRatingType;
        double ourRating = AppSettings.OurBoatRating;
        // Our start time comes from our own class. Each rival's start is looked up from its own
        // class when the delta is worked out.
        var ourStart = config.StartForClass(AppSettings.BoatClass);
        string usLabel = PingOurBoatName() + " (us)";

        var body = new StringBuilder();
        body.Append("<h1>PINGS</h1>");
        body.Append("<div class=\"card muted\">Mark roundings and GPS passes, as logged on the host phone. ")
            .Append("Read-only here: a ping has to be tapped on the phone or the watch, and the GPS timing runs on the device that's doing the sailing.</div>");
        AppendMarkRounds(body, config, fleet, ourType, ourRating, ourStart, usLabel);
        AppendGpsLegs(body, config, fleet, ourType, ourRating, ourStart, usLabel);
        body.Append("<div class=\"card\"><a class=\"boatlink\" href=\"/handicap\">← Back to the handicap ladder</a></div>");
        return PageShell("Pings", "handicap", body.ToString(), 30);
    }

    /// <summary>
    /// The fleet a ping shows standings against: the boats sailing THIS race.
    /// Falls back to the whole ladder when no boat is marked as in this race.
    /// </summary>
    private static List<Competitor> PingFleet()
    {
        var all = FileManager.LoadCompetitors();
        var these = all.Where(c => c.InThisRace).ToList();
        // If no boat is flagged as in this race, the whole ladder is used, so the standings are
        // never empty just for lack of flags.
        return these.Count > 0 ? these : all;
    }

    /// <summary>Our own boat's display name for a ping table.</summary>
    private static string PingOurBoatName()
        => string.IsNullOrWhiteSpace(AppSettings.BoatName) ? "Us" : AppSettings.BoatName;

    /// <summary>A signed time delta, display-ready and HTML-encoded.</summary>
    private static string PingDelta(TimeSpan delta)
    {
        // An exact zero reads "level" and gets neither the ahead nor the behind class.
        if (delta == TimeSpan.Zero) return "level";
        bool ahead = delta > TimeSpan.Zero;
        var text = HandicapCalc.FormatTimeSpan(ahead ? delta : -delta);
        return "<span class=\"" + (ahead ? "ahead" : "behind") + "\">"
            + (ahead ? "+" : "−") + HtmlEncode(text) + "</span>";
    }

    /// <summary>A remaining distance, display-ready and HTML-encoded.</summary>
    private static string PingDistance(double? metres)
    {
        // A null distance shows a dash instead of a distance.
        if (metres is not { } m) return "—";
        return HtmlEncode(HorizonSight.FormatDistanceNm(Rangefinder.MetresToNm(m)));
    }

    /// <summary>
    /// A "vs Us" ranking table for one ping, with our own boat slotted in
    /// among the resolved boats.
    /// </summary>
    private static void AppendPingStandings(StringBuilder body,
        List<(string Name, TimeSpan Delta)> resolved, string usLabel)
    {
        if (resolved.Count == 0) return;
        var ordered = resolved.OrderBy(r => r.Delta).ToList();
        // The list is sorted by ascending delta, so our row goes before the first boat whose delta
        // is zero or positive. With deltas of −30 s and +10 s the rows read: the −30 s boat, us,
        // then the +10 s boat. If every delta is negative, no index is found and we go last.
        int usIndex = ordered.FindIndex(r => r.Delta >= TimeSpan.Zero);
        if (usIndex < 0) usIndex = ordered.Count;
        body.Append("<div class=\"pinglabel\">STANDINGS (VS US)</div>");
        body.Append("<table><tr><th class=\"num\">#</th><th>Boat</th><th>vs Us</th></tr>");
        int place = 1;
        // The loop runs one step past the last boat (i == Count). That extra step lets our row be
        // written after everyone else; the break below then stops before ordered[i] would run out
        // of range.
        for (int i = 0; i <= ordered.Count; i++)
        {
            if (i == usIndex)
            {
                body.Append("<tr><td class=\"num\">").Append(place).Append("</td><td>")
                    .Append(HtmlEncode(usLabel)).Append("</td><td></td></tr>");
                // Place numbers count our row too, so the boats after us move down one place.
                place++;
            }
            if (i == ordered.Count) break;
            body.Append("<tr><td class=\"num\">").Append(place).Append("</td><td>")
                .Append(HtmlEncode(ordered[i].Name)).Append("</td><td>")
                .Append(PingDelta(ordered[i].Delta)).Append("</td></tr>");
            place++;
        }
        body.Append("</table>");
    }

    // ── Mark roundings ──
    private static void AppendMarkRounds(StringBuilder body,
        WatchSystemConfig config,
        List<Competitor> fleet, HandicapType ourType, double ourRating, DateTime ourStart,
        string usLabel)
    {
        // Newest rounding first.
        var rounds = FileManager.LoadMarkPings()
            .OrderByDescending(r => r.CreatedAt).ToList();
        body.Append("<h2>MARK ROUNDINGS</h2>");
        if (rounds.Count == 0)
        {
            body.Append("<div class=\"card muted\">No mark roundings logged for this race yet.</div>");
            return;
        }
        foreach (var round in rounds)
        {
            // A rounding with no name shows as "Mark".
            var name = string.IsNullOrWhiteSpace(round.Name) ? "Mark" : round.Name;

            // Resolve every boat's calc delta against us first.
            var resolved = new List<(string Name, double Rating, DateTime? PingedAt,
                TimeSpan? DeltaVsUs, string Note)>();
            var standings = new List<(string Name, TimeSpan Delta)>();
            foreach (var c in fleet)
            {
                var entry = MarkPingRounds.EntryFor(round, c.Id);
                TimeSpan? delta = null;
                string note = "";
                // A boat has pinged, but we have not logged our own rounding, so no delta can be
                // worked out yet.
                if (entry is not null && round.OurTime is null)
                    note = "waiting for our own time";
                else if (entry is not null && round.OurTime is { } otherTime)
                {
                    delta = MarkPingCalc.DeltaVsUs(
                        ourType, ourRating, ourStart, otherTime,
                        c.Type, c.Rating, config.StartForClass(c.Class), entry.PingedAt);
                    // A null delta from the calc means the ping came before that boat's class
                    // start.
                    if (delta is null) note = "before their start, can't compare";
                }
                // Only boats with a computed delta enter the standings table. Boats not logged or
                // waiting are left out of it but still listed under BOATS.
                if (delta is { } d) standings.Add((c.Name, d));
                resolved.Add((c.Name, c.Rating, entry?.PingedAt, delta, note));
            }
            // Our row is added after the fleet, with no delta, so it sorts into the BOATS table by
            // rating like any other boat.
            resolved.Add((usLabel, ourRating, round.OurTime, null, ""));
            // BOATS is ordered by rating, highest first, not by time.
            resolved = resolved.OrderByDescending(r => r.Rating).ToList();
            // The logged count includes our own row, so "3 of 5 logged" counts us among the 5.
            var loggedCount = resolved.Count(r => r.PingedAt is not null);

            body.Append("<div class=\"card\">");
            body.Append("<div class=\"pingname\">").Append(HtmlEncode(name)).Append("</div>");
            body.Append("<div class=\"muted\">started ")
                .Append(HtmlEncode(TimeFormat.Short(round.CreatedAt))).Append(" · ")
                .Append(loggedCount).Append(" of ").Append(resolved.Count).Append(" logged</div>");

            AppendPingStandings(body, standings, usLabel);

            body.Append("<div class=\"pinglabel\">BOATS</div>");
            body.Append("<table><tr><th>Boat</th><th>Rounded</th><th>vs Us</th></tr>");
            foreach (var r in resolved)
            {
                var roundedCell = r.PingedAt is { } at
                    ? HtmlEncode(TimeFormat.Short(at))
                    : "<span class=\"muted\">not logged</span>";
                var deltaCell = r.DeltaVsUs is { } delta
                    ? PingDelta(delta)
                    : (r.Note.Length > 0
                        ? "<span class=\"muted\">" + HtmlEncode(r.Note) + "</span>"
                        : "");
                body.Append("<tr><td>").Append(HtmlEncode(r.Name)).Append("</td><td>")
                    .Append(roundedCell).Append("</td><td>").Append(deltaCell)
                    .Append("</td></tr>");
            }
            body.Append("</table></div>");
        }
    }
}
