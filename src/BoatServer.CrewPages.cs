/*
 * Renders the boat dashboard's HTML pages: a GPS pass section for each logged leg, the jobs
 * checklist, the helm log, the snag list, and the share, join and sync pages. It also holds shared
 * lock objects, a cached JSON reply and the JSON request and response shapes. Each Build method
 * loads its data through FileManager (or builds static text) and writes markup into a
 * StringBuilder, passing user-entered text through HtmlEncode. It then returns PageShell with a
 * title, a nav key and a number. AppendGpsLegs instead appends into the caller's builder, calling
 * GpsPassState and AppendPingStandings once per leg.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Linq;
using System.Net.NetworkInformation;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text;
using QRCoder;
using Makaretu.Dns;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace SyneVan
{
    public static partial class BoatServer
    {
        // -----------------------------------------------------------------
        // GPS passes
        // -----------------------------------------------------------------

        private static void AppendGpsLegs(
            StringBuilder body,
            WatchSystemConfig config,
            List<Competitor> fleet,
            HandicapType ourType,
            double ourRating,
            DateTime ourStart,
            string usLabel)
        {
            // Legs are listed newest first by CreatedAt, so the most recent pass section sits at
            // the top.
            List<GpsPingLeg> legs = FileManager.LoadGpsPingLegs()
                .OrderByDescending(l => l.CreatedAt)
                .ToList();

            body.Append("<h2>GPS PASSES</h2>");

            // The heading has already been written, so an empty list still shows the GPS PASSES
            // title, followed by a placeholder card.
            if (legs.Count == 0)
            {
                body.Append("<div class=\"card muted\">No GPS passes logged for this race yet.</div>");
                return;
            }

            foreach (GpsPingLeg leg in legs)
            {
                string legName = string.IsNullOrWhiteSpace(leg.Name) ? "Leg" : leg.Name;

                // rows keeps every competitor for the BOATS table, while timed keeps only boats
                // with a computed delta and feeds AppendPingStandings.
                List<(string Name, double Rating, string State, TimeSpan? Delta, bool Pinged)> rows =
                    new List<(string, double, string, TimeSpan?, bool)>();
                List<(string Name, TimeSpan Delta)> timed = new List<(string, TimeSpan)>();

                // Highest rating comes first. OrderByDescending is a stable sort, so boats with
                // equal ratings keep their order from fleet.
                foreach (Competitor c in fleet.OrderByDescending(b => b.Rating))
                {
                    // A null pass is treated as "this boat was not pinged on this leg". It gives
                    // Pinged = false and the "not pinged" state.
                    GpsPingPass pass = GpsPingLegs.PassFor(leg, c.Id);
                    TimeSpan? delta = null;

                    // A delta is attempted only once the pass is resolved and has a
                    // closest-approach time. The other boat's start comes from
                    // config.StartForClass for its class, and our own start is ourStart.
                    if (pass != null && pass.IsResolved && pass.ClosestAt.HasValue)
                    {
                        delta = MarkPingCalc.DeltaVsUs(
                            ourType,
                            ourRating,
                            ourStart,
                            pass.ClosestAt.Value,
                            c.Type,
                            c.Rating,
                            config.StartForClass(c.Class),
                            pass.PingedAt);
                    }

                    // DeltaVsUs returns a nullable value. A null result leaves the boat out of the
                    // standings and blank in the "vs Us" column, even though its pass is resolved.
                    if (delta.HasValue)
                        timed.Add((c.Name, delta.Value));

                    // Pinged depends only on a pass existing, so a boat can count as pinged
                    // without being timed.
                    rows.Add((c.Name, c.Rating, GpsPassState(pass, delta), delta, pass != null));
                }

                // Example: a fleet of 8 with 5 passes, 3 of them timed, gives "5 of 8 pinged · 3
                // timed". With 0 timed, the timed suffix is left off.
                int pingedCount = rows.Count(r => r.Pinged);
                int timedCount = rows.Count(r => r.Delta.HasValue);

                body.Append("<div class=\"card\">");
                body.Append("<div class=\"pingname\">").Append(HtmlEncode(legName)).Append("</div>");
                body.Append("<div class=\"muted\">started ")
                    .Append(HtmlEncode(TimeFormat.Short(leg.CreatedAt)))
                    .Append(" · ").Append(pingedCount)
                    .Append(" of ").Append(rows.Count).Append(" pinged");
                if (timedCount > 0)
                    body.Append(" · ").Append(timedCount).Append(" timed");
                body.Append("</div>");

                // This checks every pass stored on the leg, not just boats in the current fleet. A
                // Returning pass for a boat no longer in fleet still shows the notice.
                if (leg.Passes.Any(p => p.Phase == GpsPingPhase.Returning))
                    body.Append("<div class=\"pingrounding\">Mark rounding detected — timing our return.</div>");

                // Standings come before the per-boat table and are built only from the timed list.
                AppendPingStandings(body, timed, usLabel);

                body.Append("<div class=\"pinglabel\">BOATS</div>");
                body.Append("<table><tr><th>Boat</th><th>Pass</th><th>vs Us</th></tr>");

                foreach (var row in rows)
                {
                    // Untimed rows get an empty cell instead of a placeholder.
                    string vsUs = row.Delta.HasValue ? PingDelta(row.Delta.Value) : "";
                    // The name is encoded here. row.State is appended as is because GpsPassState
                    // builds markup and encodes its own time values.
                    body.Append("<tr><td>").Append(HtmlEncode(row.Name))
                        .Append("</td><td>").Append(row.State)
                        .Append("</td><td>").Append(vsUs)
                        .Append("</td></tr>");
                }

                body.Append("</table></div>");
            }
        }

        private static string GpsPassState(GpsPingPass pass, TimeSpan? delta)
        {
            // The checks run in a fixed order: no pass, resolved with an elapsed time, returning,
            // has a last distance, then waiting for a fix. A resolved pass without Elapsed falls
            // through to the later phase checks.
            if (pass == null)
                return "<span class=\"muted\">not pinged</span>";

            // Every non-null state begins with the encoded ping time, and the rest of the text is
            // added after it.
            string pinged = HtmlEncode(TimeFormat.Short(pass.PingedAt));

            if (pass.IsResolved && pass.Elapsed.HasValue)
            {
                string state = pinged + " · back there "
                    + HtmlEncode(HandicapCalc.FormatTimeSpan(pass.Elapsed.Value))
                    + " later, within " + PingDistance(pass.ClosestDistanceM);
                // The caller passes a null delta when DeltaVsUs produced none. The row then still
                // shows how long the boat took to get back, plus a note that it cannot be
                // compared.
                if (!delta.HasValue)
                    state += " · <span class=\"muted\">before their start, can't compare</span>";
                return state;
            }

            if (pass.Phase == GpsPingPhase.Returning)
            {
                // While returning, the row shows the closest approach so far next to the
                // ReturnRadiusM the pass needs. This lets the crew see how far off resolution it
                // is.
                return pinged + " · <span class=\"muted\">closing on their spot, closest "
                    + PingDistance(pass.ClosestDistanceM)
                    + " (needs " + PingDistance(pass.ReturnRadiusM) + ")</span>";
            }

            // A known last distance with no return phase yet means the boat is still moving away
            // from its ping spot.
            if (pass.LastDistanceM.HasValue)
            {
                return pinged + " · <span class=\"muted\">sailing away, now "
                    + PingDistance(pass.LastDistanceM.Value) + "</span>";
            }

            return pinged + " · <span class=\"muted\">waiting for a GPS fix</span>";
        }

        // -----------------------------------------------------------------
        // Pages
        // -----------------------------------------------------------------

        private static string WhoLine(string added, string done)
        {
            // Joins the added-by and done-by lines with a <br>, each in a small grey span with
            // encoded text. Two blank inputs return an empty string.
            StringBuilder sb = new StringBuilder();
            foreach (string line in new[] { added, done })
            {
                // Blank lines are skipped, and the separator is added only after a line already
                // exists, so no leading or doubled <br> appears.
                if (string.IsNullOrWhiteSpace(line)) continue;
                if (sb.Length > 0) sb.Append("<br>");
                sb.Append("<span style=\"color:#6E8AA3;font-size:11px;\">")
                    .Append(HtmlEncode(line)).Append("</span>");
            }
            return sb.ToString();
        }

        private static string BuildJobsHtml()
        {
            // Hidden jobs are dropped before anything else, so they count neither in the "x of y
            // done" line nor in the table.
            List<RaceJob> jobs = FileManager.LoadRaceJobs().Where(j => !j.Hidden).ToList();
            StringBuilder body = new StringBuilder();
            body.Append("<h1>JOBS TO DO</h1>");

            if (jobs.Count == 0)
            {
                body.Append("<div class=\"card muted\">No pre-race jobs on the checklist yet.</div>");
                return PageShell("Jobs to do", "jobs", body.ToString(), 0);
            }

            int done = jobs.Count(j => j.IsDone);
            body.Append("<div class=\"card muted\">").Append(done)
                .Append(" of ").Append(jobs.Count).Append(" done.</div>");
            body.Append("<div class=\"card\"><table>");

            // OrderBy on a bool puts false first, so open jobs come before done ones. Because the
            // sort is stable, each group keeps its saved order.
            foreach (RaceJob job in jobs.OrderBy(j => j.IsDone))
            {
                string box = job.IsDone ? "☑" : "☐";
                // Done jobs are struck through and greyed, but they stay in the list.
                string style = job.IsDone ? " style=\"color:#6E8AA3;text-decoration:line-through;\"" : "";
                body.Append("<tr><td style=\"width:24px\">").Append(box).Append("</td>")
                    .Append("<td").Append(style).Append(">").Append(HtmlEncode(job.Text)).Append("</td>")
                    .Append("<td style=\"text-align:right;white-space:nowrap\">")
                    .Append(WhoLine(job.AddedByText, job.DoneByText)).Append("</td></tr>");
            }

            body.Append("</table></div>");
            return PageShell("Jobs to do", "jobs", body.ToString(), 0);
        }

        private static string BuildHelmHtml()
        {
            // Clamps negative spans to zero. One hour or more shows truncated hours and
            // zero-padded minutes, such as 1h 5m as "1h 05m" or 2.99h as "2h 59m". Under an hour,
            // seconds are dropped, so 59m 59s shows as "59 min".
            static string Dur(TimeSpan t)
            {
                if (t < TimeSpan.Zero) t = TimeSpan.Zero;
                return t.TotalHours >= 1
                    ? $"{(int)t.TotalHours}h {t.Minutes:00}m"
                    : $"{t.Minutes} min";
            }

            // The config supplies both the boat clock used for every duration on this page and the
            // MaxHelmMinutes swap limit.
            WatchSystemConfig config = WatchSystemConfig.LoadFromPreferences();
            DateTime now = BoatClock.Now(config);
            List<HelmStint> log = FileManager.LoadHelmLog();
            StringBuilder body = new StringBuilder();
            body.Append("<h1>HELM LOG</h1>");

            if (log.Count == 0)
            {
                body.Append("<div class=\"card muted\">Nobody has been logged on the helm yet.</div>");
                return PageShell("Helm log", "helm", body.ToString(), 30);
            }

            // HelmLog.Current can return null. The else branch below then reports that nobody is
            // on the helm.
            HelmStint current = HelmLog.Current(log);
            body.Append("<div class=\"card\">");
            if (current != null)
            {
                TimeSpan onHelm = current.Duration(now);
                body.Append("<strong>").Append(HtmlEncode(current.CrewName)).Append("</strong> on the helm ")
                    .Append(HtmlEncode(Dur(onHelm)))
                    .Append(" (since ").Append(HtmlEncode(TimeFormat.Short(current.StartedAt))).Append(")");
                // A limit of zero or less turns the warning off. With a limit of 60, a helmsman on
                // for 62 minutes gets "Time to swap".
                if (config.MaxHelmMinutes > 0 && onHelm.TotalMinutes >= config.MaxHelmMinutes)
                    body.Append("<br><span style=\"color:#FF6B6B;font-weight:600;\">Time to swap.</span>");
            }
            else
            {
                body.Append("<span class=\"muted\">Nobody on the helm right now.</span>");
            }
            body.Append("</div>");

            body.Append("<h2>TIME ON THE HELM</h2><div class=\"card\"><table>");
            foreach (var (crewId, crewName, total) in HelmLog.TotalsByCrew(log, now))
            {
                // The current helmsman is matched by CrewId, not by name, so two crew with the
                // same name are not both marked "(now)".
                bool isCurrent = current != null && crewId == current.CrewId;
                body.Append("<tr><td>").Append(HtmlEncode(crewName))
                    .Append(isCurrent ? " <span class=\"muted\">(now)</span>" : "")
                    .Append("</td><td style=\"text-align:right\">").Append(HtmlEncode(Dur(total)))
                    .Append("</td></tr>");
            }
            body.Append("</table></div>");

            body.Append("<h2>LOG</h2><div class=\"card\"><table>");
            // Enumerable.Reverse is called explicitly because log.Reverse() on a List would bind
            // to the in-place void method and reorder the loaded list. This way the log is only
            // read in reverse, last entry first.
            foreach (HelmStint stint in Enumerable.Reverse(log))
            {
                // An open stint shows "– now", and its duration below is measured against the boat
                // clock's now.
                string span = stint.IsOpen
                    ? TimeFormat.Short(stint.StartedAt) + " – now"
                    : TimeFormat.Short(stint.StartedAt) + " – " + TimeFormat.Short(stint.EndedAt.Value);
                body.Append("<tr><td>").Append(HtmlEncode(stint.CrewName)).Append("<br>")
                    .Append(WhoLine(stint.AddedByText, ""))
                    .Append("</td><td style=\"text-align:right;white-space:nowrap\">").Append(HtmlEncode(span))
                    .Append("<br><span class=\"muted\">").Append(HtmlEncode(Dur(stint.Duration(now))))
                    .Append("</span></td></tr>");
            }
            body.Append("</table></div>");

            return PageShell("Helm log", "helm", body.ToString(), 30);
        }

        private static string BuildSnagsHtml()
        {
            List<SnagItem> snags = FileManager.LoadSnags();
            StringBuilder body = new StringBuilder();
            body.Append("<h1>SNAGGING</h1>");

            if (snags.Count == 0)
            {
                body.Append("<div class=\"card muted\">No snags logged.</div>");
                return PageShell("Snagging", "snags", body.ToString(), 0);
            }

            // Outstanding counts snags not yet done. The total includes done ones, because snags,
            // unlike jobs, are not filtered.
            int outstanding = snags.Count(s => !s.IsDone);
            body.Append("<div class=\"card muted\">").Append(outstanding)
                .Append(" outstanding of ").Append(snags.Count).Append(".</div>");

            // Open snags come first, and each group keeps its saved order because the sort is
            // stable.
            List<SnagItem> ordered = snags.OrderBy(s => s.IsDone).ToList();
            body.Append("<div class=\"card\"><table>");
            body.Append("<tr><th style=\"width:56px\">Priority</th><th>Item</th><th></th></tr>");

            foreach (SnagItem snag in ordered)
            {
                // High is red and Medium is amber. Any other priority value falls to the default
                // grey-blue.
                string color = snag.Priority switch
                {
                    SnagPriority.High => "#FF6B6B",
                    SnagPriority.Medium => "#F6B53C",
                    _ => "#93AEC2"
                };
                string style = snag.IsDone ? " style=\"color:#6E8AA3;text-decoration:line-through;\"" : "";
                body.Append("<tr>")
                    .Append("<td><span style=\"color:").Append(color)
                    .Append(";font-weight:600;font-size:11px;\">").Append(snag.PriorityLabel).Append("</span></td>")
                    .Append("<td").Append(style).Append(">").Append(HtmlEncode(snag.Description)).Append("</td>")
                    .Append("<td style=\"text-align:right\">").Append(WhoLine(snag.AddedByText, snag.DoneByText)).Append("</td>")
                    .Append("</tr>");
            }

            body.Append("</table></div>");
            return PageShell("Snagging", "snags", body.ToString(), 0);
        }

        private static string BuildShareHtml()
        {
            StringBuilder body = new StringBuilder();
            body.Append("<h1>SHARE THIS DASHBOARD</h1>");

            // An empty or whitespace Url is taken to mean the dashboard has no address to share,
            // so only a notice is shown.
            string url = Url;
            if (string.IsNullOrWhiteSpace(url))
            {
                body.Append("<div class=\"card muted\">Dashboard isn't running.</div>");
                return PageShell("Share", "share", body.ToString(), 0);
            }

            body.Append("<div class=\"card muted\">Point another crew member's camera at this QR, or copy the link below into a message.</div>");
            // The QR image is fetched from /share/qr.png rather than embedded, so this page only
            // holds the img tag.
            body.Append("<div class=\"card\" style=\"text-align:center;\">")
                .Append("<img src=\"/share/qr.png\" alt=\"QR code for the dashboard link\" ")
                .Append("style=\"width:220px;height:220px;background:#EAF2F7;border-radius:8px;padding:8px;\" />")
                .Append("</div>");
            body.Append(ShareLinkCard("Link", url));

            // The friendly-address card appears only when HostUrl is set. The plain Link card is
            // always shown once Url is present.
            if (!string.IsNullOrWhiteSpace(HostUrl))
                body.Append(ShareLinkCard("Friendly address", HostUrl));

            return PageShell("Share", "share", body.ToString(), 0);
        }

        private static string BuildJoinHtml(string code)
        {
            StringBuilder body = new StringBuilder();
            body.Append("<h1>JOIN THIS BOAT</h1>");

            // A null code is treated like an empty one. Whitespace around a pasted code is removed
            // before it is shown.
            string trimmed = (code ?? "").Trim();
            bool hasCode = trimmed.Length > 0;

            // Both the "no code" and "have code" blocks are always rendered, and hasCode only
            // decides which one starts hidden. This lets the script below switch them without a
            // reload.
            body.Append("<div id=\"join-none\" class=\"card muted\"")
                .Append(hasCode ? " style=\"display:none\"" : "")
                .Append(">This page opens from an invite QR. Ask whoever runs the boat to send you one — in the app it's Boat ▸ Crew Directory, then Edit on your name and “Invite to this boat”.</div>");

            body.Append("<div id=\"join-have\"").Append(hasCode ? "" : " style=\"display:none\"").Append(">");
            body.Append("<div class=\"card muted\">Copy the code below, then open SyneVan and go to <strong>Crew &#9656; My boats &#9656; Join a boat</strong> and paste it. You'll be shown which boat you're joining and who you are on it before anything is added, and any boat you already have is left alone. This code is just for you, so please don't pass it on.</div>");
            // The trimmed code is HTML-encoded into the value attribute, and the field selects all
            // its text on click or focus for easy copying.
            body.Append("<div class=\"card\"><div class=\"muted\" style=\"margin-bottom:6px;\">Invite code</div>")
                .Append("<input id=\"join-code\" readonly value=\"").Append(HtmlEncode(trimmed)).Append("\" ")
                .Append("onclick=\"this.select()\" onfocus=\"this.select()\" ")
                .Append("style=\"width:100%;box-sizing:border-box;background:#0B2A43;color:#EAF2F7;")
                .Append("border:1px solid #1F4B6B;border-radius:8px;padding:10px;font-size:13px;\" />")
                .Append("</div>");
            body.Append("<div class=\"card muted\">Haven't got the app yet? It's the same one the rest of the crew are using. On Android, <a href=\"")
                .Append(HtmlEncode("https://play.google.com/store/apps/details?id=com.synevan.app"))
                .Append("\">get SyneVan from Google Play</a>. On iPhone, it's coming soon. Then come back to this page and copy the code.</div>");
            body.Append("</div>");

            // A URL fragment is never sent to the server, so a code carried after '#' can only
            // reach the page through this script. The script decodes the hash and looks for a
            // JTB1- token of letters, digits, '_' and '-'. If it finds one, it fills the field and
            // shows the copy block. Any error, such as malformed percent-encoding, is swallowed.
            body.Append("<script>(function(){try{")
                .Append("var h=decodeURIComponent((location.hash||'').replace(/^#/,''));")
                .Append("var m=h.match(/JTB1-[A-Za-z0-9_-]+/);if(!m)return;")
                .Append("document.getElementById('join-code').value=m[0];")
                .Append("document.getElementById('join-have').style.display='';")
                .Append("var n=document.getElementById('join-none');if(n)n.style.display='none';")
                .Append("}catch(e){}})();</script>");

            // An empty nav key is passed here, unlike every other page in this file.
            return PageShell("Join", "", body.ToString(), 0);
        }

        private static string BuildSyncHtml()
        {
            // The page is fixed text only and reads no boat data.
            StringBuilder body = new StringBuilder();
            body.Append("<h1>SYNC BOAT STATE</h1>");
            body.Append("<div class=\"card\"><strong>Crew with the SyneVan app</strong><div class=\"muted\" style=\"margin-top:6px;\">Ask the skipper for an invite (Crew Directory ▸ Invite to this boat). Join with it, and the app syncs with this phone by itself — scrambled, so nobody else on the WiFi can read it.</div></div>");
            body.Append("<div class=\"card\"><strong>Your own second device</strong><div class=\"muted\" style=\"margin-top:6px;\">On this phone: Settings ▸ Backup and restore ▸ BOAT BACKUP ▸ Save Backup. Send it to yourself, then on the other device use Settings ▸ Backup and restore ▸ BOAT BACKUP ▸ Import Backup. It goes by whatever you send it with, never over this WiFi — but it carries the whole boat, crew phone numbers, email addresses and next of kin included, so send it only to yourself or somebody you'd trust with them. Passport details are not in it.</div></div>");
            return PageShell("Sync", "sync", body.ToString(), 0);
        }

        private static string ShareLinkCard(string label, string rawUrl)
        {
            string link = rawUrl.TrimEnd('/') + "/";
            return new StringBuilder()
                .Append("<div class=\"card\"><div class=\"muted\" style=\"margin-bottom:6px;\">").Append(label).Append("</div>")
                .Append("<input readonly value=\"").Append(HtmlEncode(link)).Append("\" ")
                .Append("onclick=\"this.select()\" onfocus=\"this.select()\" ")
                .Append("style=\"width:100%;box-sizing:border-box;background:#0B2A43;color:#EAF2F7;")
                .Append("border:1px solid #1F4B6B;border-radius:8px;padding:10px;font-size:14px;\" />")
                .Append("</div>")
                .ToString();
        }

        // -----------------------------------------------------------------
        // Shared state and request/response shapes
        // -----------------------------------------------------------------

        private static readonly object DiagGate = new object();
        /// <summary>
        /// This is a shared lock object. Being internal, code elsewhere in the assembly can lock on
        /// it as well as this class.
        /// </summary>
        internal static readonly object WriteGate = new object();
        /// <summary>
        /// This is a pre-encoded UTF-8 body for {"ok":true}, built once and reused on every write.
        /// </summary>
        private static readonly byte[] OkBody = Encoding.UTF8.GetBytes("{\"ok\":true}");
        /// <summary>
        /// Property names are matched case-insensitively when reading, so "Systems" and "systems"
        /// both bind to the DTO properties.
        /// </summary>
        private static readonly JsonSerializerOptions ShareReadOptions = new JsonSerializerOptions
        {
            PropertyNameCaseInsensitive = true
        };

        /// <summary>
        /// Wraps another exception, keeping its message and exposing the original as
        /// InnerException.
        /// </summary>
        private sealed class PageBuildException : Exception
        {
            internal PageBuildException(Exception inner) : base(inner.Message, inner)
            {
            }
        }

        private sealed class MergeAsk
        {
            /// <summary>
            /// The ordinal comparer makes membership an exact, case-sensitive match on each string.
            /// </summary>
            public HashSet<string> Known { get; } = new HashSet<string>(StringComparer.Ordinal);
        }

        private sealed class ClaimDto
        {
            /// <summary>
            /// The empty-string default means a request without "person" gives "" rather than null.
            /// An explicit JSON null would still set null.
            /// </summary>
            [JsonPropertyName("person")]
            public string Person { get; set; } = "";
        }

        private sealed class SuggestContactDto
        {
            /// <summary>
            /// Every field defaults to "" so that omitted properties read as empty strings.
            /// </summary>
            [JsonPropertyName("name")]
            public string Name { get; set; } = "";

            [JsonPropertyName("surname")]
            public string Surname { get; set; } = "";

            [JsonPropertyName("phone")]
            public string Phone { get; set; } = "";

            [JsonPropertyName("email")]
            public string Email { get; set; } = "";

            [JsonPropertyName("notes")]
            public string Notes { get; set; } = "";
        }

        public sealed class ShareSystemsResult
        {
            /// <summary>
            /// This holds a status value, the counts of added, updated, skipped and removed
            /// entries, and a message that defaults to "" instead of null.
            /// </summary>
            public int Status { get; set; }
            public int Added { get; set; }
            public int Updated { get; set; }
            public int Skipped { get; set; }
            public int Removed { get; set; }
            public string Message { get; set; } = "";
        }

        private sealed class ShareSystemsDto
        {
            /// <summary>
            /// Unlike the other DTOs, these lists have no default. An omitted "systems" or "remove"
            /// property is left null.
            /// </summary>
            [JsonPropertyName("systems")]
            public List<WatchSystemDefinition> Systems { get; set; }

            [JsonPropertyName("remove")]
            public List<string> Remove { get; set; }
        }
    }
}
