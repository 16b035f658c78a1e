using Plugin.LocalNotification;
using Plugin.LocalNotification.Core.Models;
using Plugin.LocalNotification.Core.Models.AndroidOption;
using Plugin.LocalNotification.Core.Models.AppleOption;

namespace SyneVan;

/// <summary>
/// Watch-handover and reminder notifications for the phone. Scheduled notifications
/// sound with the screen locked; the app cancels and re-queues the full set whenever
/// the watch schedule changes, so coverage follows the plan as it's revised.
/// At most 50 alerts are armed at once; when the plan holds more, nudges ask the user
/// to reopen the app so the next batch gets armed. Also arms the helm-time warning.
/// </summary>
public static class WatchNotifications
{
    private const int MaxScheduled = 50;

    /// <summary>
    /// Slots reserved for routine reminders out of the 50-alert cap, so handovers
    /// never crowd out meals/water/weather.
    /// </summary>
    private const int ReminderReserve = 15;

    public const string HandoverChannelId = "fenlazo_handovers";
    public const string ReminderChannelId = "fenlazo_reminders";
    public const string AlarmChannelId = "fenlazo_alarms";

    private const int HelmWarningNotificationId = 9999;

    public static async Task<bool> EnsurePermissionAsync()
    {
        try
        {
            if (await LocalNotificationCenter.Current.AreNotificationsEnabled()) return true;
            return await LocalNotificationCenter.Current.RequestNotificationPermission(new NotificationPermission
            {
                Apple = new AppleNotificationPermission
                {
                    // Alerts, badge and sound, plus time-sensitive delivery.
                    NotificationAuthorization = AppleAuthorizationOptions.Alert
                        | AppleAuthorizationOptions.Badge
                        | AppleAuthorizationOptions.Sound
                        | AppleAuthorizationOptions.TimeSensitive
                },
            });
        }
        catch { return false; } // notifications are best-effort — never block the app
    }

    /// <summary>Cancels and re-queues one alert per watch handover (from now) plus
    /// the non-handover reminders (meals, water, dishes, course checks, weather
    /// windows). Handovers use the alarm style when Phone Alarms is on; everything
    /// else fires as an ordinary notification, and only when notifications are on.</summary>
    public static async Task RescheduleAsync(List<WatchShift> schedule, List<WatchEvent> reminders, WatchSystemConfig config)
    {
        // Cancelling first keeps alerts from an older plan from surviving. Even when nothing is
        // re-queued below, the previous set is gone.
        try { LocalNotificationCenter.Current.CancelAll(); } catch { }
        if (schedule.Count == 0 && reminders.Count == 0) return;
        // Both switches off means silence.
        if (!AppSettings.NotificationsEnabled && !AppSettings.PhoneAlarmsEnabled) return;
        if (!await EnsurePermissionAsync()) return;

        // Plan alerts take ids from 10000 upward, one per request, and never reach the helm
        // warning's 9999 while the plan stays at 50.
        int id = 10000;
        foreach (var a in Plan(schedule, reminders, config))
        {
            // Handovers play as alarms only when Phone Alarms is on.
            bool asAlarm = a.IsHandover && AppSettings.PhoneAlarmsEnabled;
            // Reminders, and handovers when alarms are off, need Notifications on. With only Phone
            // Alarms on, handovers and re-arm nudges alone are armed.
            if (!asAlarm && !(a.IsRearm && AppSettings.PhoneAlarmsEnabled) && !AppSettings.NotificationsEnabled) continue;
            // On the first failed Show, the rest of the plan is abandoned. Alerts already shown
            // stay armed.
            if (!await TryShow(BuildRequest(id++, a, asAlarm, config))) return;
        }
    }

    /// <summary>Builds one scheduled request. Alarm style (alarm channel, launches the
    /// app, public on the lock screen, time-sensitive on iOS) for alarm handovers only;
    /// everything else goes to the handover or reminder channel.</summary>
    private static NotificationRequest BuildRequest(int id, ScheduledAlert alert, bool asAlarm, WatchSystemConfig config)
    {
        var req = new NotificationRequest
        {
            NotificationId = id,
            Title = alert.Title,
            Description = alert.Detail,
            Android = new AndroidOptions { ChannelId = asAlarm ? AlarmChannelId : alert.IsHandover ? HandoverChannelId : ReminderChannelId },
            Schedule = new NotificationRequestSchedule { NotifyTime = BoatClock.ToDeviceLocal(alert.At, config) },
        };
        if (asAlarm)
        {
            req.Android.LaunchApp = new AndroidLaunch();
            req.Android.VisibilityType = AndroidVisibilityType.Public;
            // The Apple options are assumed to exist on a new request, because this branch sets
            // Priority without creating them.
            req.Apple.Priority = ApplePriority.TimeSensitive; // Break Through Focus; Critical requires the Apple entitlement
        }
        return req;
    }

    /// <summary>Warns when the current helm stint passes the maximum helm time. Scheduled
    /// ahead while the limit is still to come; shown at once when it has already passed,
    /// but only once per stint.</summary>
    public static async Task ScheduleHelmWarningAsync(HelmStint stint, int maxHelmMinutes, WatchSystemConfig config)
    {
        if (maxHelmMinutes <= 0)
        {
            CancelHelmWarning();
            return;
        }
        if (!AppSettings.NotificationsEnabled)
        {
            CancelHelmWarning();
            return;
        }

        var fireAt = stint.StartedAt.AddMinutes(maxHelmMinutes);
        var now = BoatClock.Now(config);
        long stintKey = stint.StartedAt.Ticks;
        // The stint key is its start time in ticks. A limit that has already passed skips
        // re-showing only when this stint has already been warned; a warning that is still to come
        // is always re-armed.
        if (fireAt <= now && AppSettings.HelmWarningFiredStintTicks == stintKey) return; // already warned for this stint

        CancelHelmWarning();
        if (!await EnsurePermissionAsync()) return;

        var req = new NotificationRequest
        {
            NotificationId = HelmWarningNotificationId,
            Title = "Helm handover due",
            Description = $"{stint.CrewName} has been on the helm {maxHelmMinutes} min — time to swap.",
            Android = new AndroidOptions { ChannelId = ReminderChannelId },
        };
        if (fireAt > now)
            req.Schedule = new NotificationRequestSchedule { NotifyTime = BoatClock.ToDeviceLocal(fireAt, config) };
        await TryShow(req);
        // The key is stored even when a future warning was only scheduled, or when Show failed. A
        // later call after the limit then shows nothing more for this stint.
        AppSettings.HelmWarningFiredStintTicks = stintKey;
    }

    public static void CancelHelmWarning()
    {
        try { LocalNotificationCenter.Current.Cancel(HelmWarningNotificationId); } catch { }
    }

    /// <summary>Rebuilds the armed alerts and the helm warning from saved state.
    /// Watch alerts are only re-armed while some watch is still to start.</summary>
    public static async Task RearmFromDiskAsync()
    {
        if (!AppSettings.NotificationsEnabled && !AppSettings.PhoneAlarmsEnabled)
        {
            try { LocalNotificationCenter.Current.CancelAll(); } catch { }
            return;
        }

        var schedule = FileManager.LoadSchedule();
        if (schedule.Count > 0)
        {
            var config = WatchSystemConfig.LoadFromPreferences();
            var now = BoatClock.Now(config);
            // Re-arming happens only while at least one watch is still to start. Once every watch
            // has begun, the existing alerts are left as they are.
            if (!schedule.All(s => s.StartTime <= now))
            {
                var crew = FileManager.LoadRaceCrew();
                var (watchStart, watchEnd) = ReminderWindow(schedule, config);
                var events = WatchQueue.ExpandReminders(config.Reminders, watchStart, watchEnd,
                    config.EffectiveLatitude, config.EffectiveLongitude, config.GunAt);
                events.AddRange(WatchQueue.ExpandCrewReminders(
                    crew, watchStart, watchEnd,
                    config.EffectiveLatitude, config.EffectiveLongitude,
                    null, config.GunAt));
                await RescheduleAsync(schedule, events, config);
            }
        }

        // The helm warning is rebuilt whether or not any watch alerts were re-armed, so an ongoing
        // stint keeps its warning after the schedule has run out.
        var helmConfig = WatchSystemConfig.LoadFromPreferences();
        var stint = HelmLog.Current(FileManager.LoadHelmLog());
        if (stint != null)
            await ScheduleHelmWarningAsync(stint, helmConfig.MaxHelmMinutes, helmConfig);
    }

    private static readonly TimeSpan SpacingSlack = TimeSpan.FromMinutes(1);
    private static readonly TimeSpan ReminderTailGuard = TimeSpan.FromMinutes(15);

    /// <summary>The alerts to arm, from now on: upcoming handovers and the sleep-aware
    /// reminders, capped to the 50-alert limit with a reserve for reminders, plus
    /// re-arm nudges when the plan holds more than fits. With phone gating on, the
    /// notification switches decide what is planned at all.</summary>
    private static List<ScheduledAlert> Plan(List<WatchShift> schedule, List<WatchEvent> reminders, WatchSystemConfig config, bool applyPhoneGating = true)
    {
        var now = BoatClock.Now(config);
        // Handover times are the watch start minus the wake-up lead. Alerts whose lead time has
        // already passed are dropped, even when the watch itself is still ahead.
        var handovers = HandoverAlerts(schedule, config).Where(a => a.at > now).ToList();
        var events = SleepAwareReminders(reminders, schedule, config, AppSettings.MyCrewId)
            .Where(e => e.At > now).OrderBy(e => e.At).ToList();

        if (applyPhoneGating && !AppSettings.NotificationsEnabled)
        {
            // Alarms-only still arms the handovers; reminders need notifications on.
            if (!AppSettings.PhoneAlarmsEnabled) handovers = new();
            events = new();
        }

        // On a long passage the plan has far more than 50 alerts, and the OS would
        // go quiet once the armed ones had fired. Instead arm the next 48 and add
        // two nudges ("open SyneVan to re-arm") so the app gets opened and arms the
        // next batch.
        bool overflow = handovers.Count + events.Count > MaxScheduled;
        // With RearmAt = {25, 40}, an overflowing plan arms 48 real alerts and 2 nudges, which
        // keeps the total at exactly 50.
        int cap = overflow ? MaxScheduled - RearmAt.Length : MaxScheduled;
        // Handovers first, but leave the reminder reserve free.
        int handoverCap = events.Count == 0 ? cap : cap - Math.Min(ReminderReserve, events.Count);
        var armed = new List<ScheduledAlert>();
        foreach (var h in handovers.Take(handoverCap))
            armed.Add(new(h.at, h.title, h.detail, true));
        // Reminders arm whatever's left.
        foreach (var e in events.Take(cap - armed.Count))
            armed.Add(new(e.At, e.Title, e.Description, false, e.Kind, false, e.Subject, e.CrewId));

        // OrderBy is a stable sort and handovers were added first, so a handover stays ahead of a
        // reminder at the same time.
        var all = armed.OrderBy(a => a.At).ToList(); // stable sort — handovers win a tie with an event
        if (overflow) all.AddRange(RearmNudges(all));
        // The first sort already puts a nudge after the armed alert it copies its time from; this
        // second sort keeps that order at exact ties, so the nudge lands right after the real
        // alert.
        return all.OrderBy(a => a.At).ThenBy(a => a.IsRearm ? 1 : 0).ToList(); // real alerts first at an exact tie
    }

    /// <summary>The re-arm nudges: one at the time of each armed alert at the RearmAt
    /// positions, so opening the app from it arms the next batch.</summary>
    private static List<ScheduledAlert> RearmNudges(List<ScheduledAlert> armed)
    {
        var nudges = new List<ScheduledAlert>();
        foreach (int skip in RearmAt)
        {
            // When fewer alerts are armed than a RearmAt position, that nudge and every later one
            // are skipped. This relies on RearmAt being in ascending order.
            if (armed.Count < skip) break;
            nudges.Add(new ScheduledAlert(
                armed[skip - 1].At,
                "Open SyneVan to re-arm alerts",
                "This phone can only hold 50 alerts at once, and this passage needs more. " +
                "Opening Home arms the next batch — handovers included.",
                false, WatchEventKind.Handover, true));
        }
        return nudges;
    }

    /// <summary>Positions (1-based) in the armed list that get a re-arm nudge.</summary>
    private static readonly int[] RearmAt = { 25, 40 };

    /// <summary>Earliest watch start to latest end across the schedule — the planning
    /// window shared by the preview and the re-arm rebuild.</summary>
    public static (DateTime watchStart, DateTime watchEnd) ReminderWindow(
        List<WatchShift> schedule, WatchSystemConfig config) => (
        schedule.Count > 0 ? schedule.Min(s => s.StartTime) : config.EffectiveWatchStart,
        schedule.Count > 0 ? schedule.Max(s => s.EndTime) : config.EffectiveWatchStart.AddHours(config.DurationHours));

    // ===== SLEEP AWARENESS ==================================================
    // Reminders that land while this crew member is off watch are moved to the
    // next watch start in usable daylight, pulled early by half the wake-up lead,
    // and kept clear of the gun. Reminders that would then come too soon after the
    // previous one of the same title are re-anchored one interval later, or dropped.
    // =========================================================================
    /// <summary>Adjusts reminder times to this crew member's watches. Without a crew
    /// identity, or with no watches, the reminders stand as given.</summary>
    public static List<WatchEvent> SleepAwareReminders(
        List<WatchEvent> reminders, List<WatchShift> schedule, WatchSystemConfig config,
        Guid? crewId)
    {
        // When there is no crew identity, the list comes back untouched, with no filtering or time
        // changes.
        if (crewId is not Guid me) return reminders; // not a crew member — timeline times stand

        // Personal owns the spot: a shared reminder of the same kind and subject
        // as one of my own is not armed (one alert per moment).
        var personalKinds = reminders
            .Where(e => e.CrewId == me)
            .Select(e => (e.Kind, e.Subject))
            .ToHashSet();
        if (personalKinds.Count > 0)
            reminders = reminders.Where(e => e.CrewId.HasValue || !personalKinds.Contains((e.Kind, e.Subject))).ToList();

        // My watch intervals; back-to-back watches merge.
        var intervals = OnWatchIntervals(schedule, me);
        if (intervals.Count == 0) return reminders; // nothing on the watch — nothing to defer

        var lead = FileManager.LoadAllKnownCrew().FirstOrDefault(c => c.Id == me)?.WakeUpLeadMinutes ?? 12;
        // Half the wake-up lead, with negatives treated as zero. The default lead of 12 min moves
        // a deferred reminder to 6 min before the watch start.
        var earlyBy = TimeSpan.FromMinutes(Math.Max(0, lead) / 2.0);

        var candidates = new List<(DateTime at, WatchEvent evt)>();
        foreach (var evt in reminders)
        {
            // The last 15 min of a watch do not count as on watch, so a reminder there is deferred
            // to the next watch instead of firing at handover.
            if (intervals.Any(iv => evt.At >= iv.start && evt.At < iv.end - ReminderTailGuard))
            {
                candidates.Add((evt.At, evt)); // already on the crew's watch
                continue;
            }
            // Off watch: the first watch starting after the event in usable daylight
            // for its kind, pulled early by half the wake-up lead. Without one the
            // event keeps its own time.
            DateTime? snap = null;
            foreach (var (start, _) in intervals)
            {
                // The search covers only watch starts after the reminder. If none is in usable
                // daylight for the reminder's kind, the reminder keeps its original time, even
                // while off watch.
                if (start > evt.At
                    && WatchQueue.IsUsableDaylight(evt.Kind, start, config.EffectiveLatitude, config.EffectiveLongitude))
                { snap = start; break; }
            }
            var first = snap is DateTime s
                ? s - earlyBy
                : evt.At;
            candidates.Add((first, evt));
        }
        var gun = config.GunAt;
        for (int i = 0; i < candidates.Count; i++)
            candidates[i] = (WatchQueue.ClearOfGun(candidates[i].at, gun, candidates[i].evt.Kind), candidates[i].evt);

        var result = new List<WatchEvent>();
        var seen = new HashSet<(DateTime at, string title)>();
        var lastArmed = new Dictionary<string, DateTime>(StringComparer.Ordinal);
        // Processing in time order makes lastArmed hold the previous alert of each title, which
        // the spacing check depends on.
        foreach (var (at, evt) in candidates.OrderBy(p => p.at))
        {
            var when = at;
            // Two reminders deferred to the same watch start collapse into one alert per title.
            if (!seen.Add((when, evt.Title))) continue; // same reminder at the same time already armed
            if (evt.IntervalHours > 0 && lastArmed.TryGetValue(evt.Title, out var prev)
                && when - prev < TimeSpan.FromHours(evt.IntervalHours) - SpacingSlack)
            {
                // Too close to the previous alert of the same reminder: re-anchor one
                // interval after it when that is still on watch, in daylight and clear
                // of the gun; drop it otherwise.
                var next = WatchQueue.ClearOfGun(prev + TimeSpan.FromHours(evt.IntervalHours), gun, evt.Kind);
                // The original time must also have been on watch. A reminder that was snapped from
                // off watch and then found too close is dropped instead of being re-anchored.
                if (!CanReanchor(at, next, evt, intervals, config)) continue;
                when = next;
                // The seen set is checked again because re-anchoring can land on a time already
                // taken by the same title.
                if (!seen.Add((when, evt.Title))) continue;
            }
            lastArmed[evt.Title] = when;
            // The original event is returned unchanged when its time did not move; otherwise a
            // copy is made with only the time changed.
            result.Add(when == evt.At ? evt : new WatchEvent
            {
                Kind = evt.Kind,
                At = when,
                Title = evt.Title,
                Description = evt.Description,
                CrewId = evt.CrewId,
                Subject = evt.Subject,
                IntervalHours = evt.IntervalHours,
            });
        }
        return result;
    }

    private static bool CanReanchor(
        DateTime original, DateTime moved, WatchEvent evt,
        List<(DateTime start, DateTime end)> intervals, WatchSystemConfig config)
    {
        bool OnWatch(DateTime t) => intervals.Any(iv => t >= iv.start && t < iv.end - ReminderTailGuard);
        // Both the original time and the moved time must be on watch, ignoring the 15-min tail,
        // and the moved time must also be in usable daylight.
        if (!OnWatch(original) || !OnWatch(moved)) return false;
        return WatchQueue.IsUsableDaylight(evt.Kind, moved, config.EffectiveLatitude, config.EffectiveLongitude);
    }

    /// <summary>This crew member's watch intervals — consecutive watches where they are
    /// on duty, merged so a back-to-back handover doesn't split one watch into two
    /// windows. A crew member on no watches gets an empty list.</summary>
    private static List<(DateTime start, DateTime end)> OnWatchIntervals(
        List<WatchShift> schedule, Guid me)
    {
        var intervals = new List<(DateTime start, DateTime end)>();
        DateTime start = default, end = default; bool open = false;
        foreach (var s in schedule.OrderBy(s => s.StartTime))
        {
            // A crew member is on this shift if they appear either in the id list or in the crew
            // objects.
            bool onThis = s.AssignedCrewIds.Contains(me)
                || s.AssignedCrew.Any(c => c.Id == me);
            if (onThis)
            {
                if (!open) { start = s.StartTime; end = s.EndTime; open = true; }
                else if (s.StartTime <= end) { if (s.EndTime > end) end = s.EndTime; }
                else { intervals.Add((start, end)); start = s.StartTime; end = s.EndTime; }
            }
            else if (open)
            {
                intervals.Add((start, end));
                open = false;
            }
        }
        if (open) intervals.Add((start, end));
        return intervals;
    }

    public record ScheduledAlert(DateTime At, string Title, string Detail,
        bool IsHandover, WatchEventKind Kind = WatchEventKind.Handover, bool IsRearm = false,
        string Subject = "", Guid? CrewId = null);

    // One "on watch in N min" alert at the wake-up lead before each watch I start
    // (only the first of back-to-back watches); without a crew identity, one per
    // watch naming who's on.
    private static IEnumerable<(DateTime at, string title, string detail)> HandoverAlerts(
        List<WatchShift> schedule, WatchSystemConfig config)
    {
        var crewMe = AppSettings.MyCrewId;
        var lead = crewMe is Guid mine
            ? FileManager.LoadAllKnownCrew().FirstOrDefault(c => c.Id == mine)?.WakeUpLeadMinutes ?? 12
            : 12;
        var eta = TimeSpan.FromMinutes(Math.Max(0, lead));
        var boat = string.IsNullOrWhiteSpace(config.RaceName) ? "Watch" : config.RaceName;
        // This holds only the crew of the immediately previous shift, so any break in my
        // assignment counts as starting a new watch.
        var seen = new HashSet<Guid>(); // crew of the previous watch
        foreach (var shift in schedule.OrderBy(s => s.StartTime))
        {
            var ids = shift.AssignedCrew.Select(c => c.Id).ToHashSet();
            // This check looks only at AssignedCrew, unlike OnWatchIntervals, which also checks
            // AssignedCrewIds.
            bool startsMyWatch = crewMe is Guid me
                && ids.Contains(me)
                && !seen.Contains(me);
            // With no crew identity, every shift gets an alert naming its crew.
            if (crewMe is null || startsMyWatch)
            {
                var when = shift.StartTime - eta;
                // A lead of zero or less makes the wording "now" and fires at the watch start.
                var inPhrase = lead > 0 ? $"in {lead} min" : "now";
                string body;
                if (crewMe is Guid meId)
                {
                    var rest = shift.AssignedCrew.Where(c => c.Id != meId).Select(c => c.Name).ToList();
                    body = rest.Count > 0
                        ? $"You're on watch {inPhrase}" + " · with " + string.Join(", ", rest)
                        : $"You're on watch {inPhrase}";
                }
                else
                {
                    body = $"On watch {inPhrase}: " + (shift.AssignedCrew.Count > 0 ? string.Join(", ", shift.AssignedCrew.Select(c => c.Name)) : "—");
                }
                yield return (when, $"{boat} — handover", body);
            }
            seen = ids;
        }
    }

    private static async Task<bool> TryShow(NotificationRequest req)
    {
        try { await LocalNotificationCenter.Current.Show(req); return true; }
        catch { return false; }
    }

    /// <summary>The plan built from saved state, for the Settings preview list. The
    /// phone's notification switches are ignored here, so the list shows what the
    /// plan would arm, overflow nudges included.</summary>
    public static List<ScheduledAlert> PreviewFromDisk()
    {
        var config = WatchSystemConfig.LoadFromPreferences();
        var schedule = FileManager.LoadSchedule();
        var crew = FileManager.LoadRaceCrew();
        var (watchStart, watchEnd) = ReminderWindow(schedule, config);
        var events = WatchQueue.ExpandReminders(config.Reminders, watchStart, watchEnd,
            config.EffectiveLatitude, config.EffectiveLongitude, config.GunAt);
        events.AddRange(WatchQueue.ExpandCrewReminders(
            crew, watchStart, watchEnd,
            config.EffectiveLatitude, config.EffectiveLongitude,
            null, config.GunAt));
        // Phone gating is turned off here, so both switches are ignored and the preview shows the
        // full capped plan.
        return Plan(schedule, events, config, false);
    }

    public static void CancelAll()
    {
        try { LocalNotificationCenter.Current.CancelAll(); } catch { }
    }
}
