/*
 * Handles the generate button on the watch setup page. It first checks that race crew exists and a
 * watch system is chosen, and can warn when no specialists are ticked. It then builds and saves
 * the schedule, clears stale chart layout settings, and expands reminders into events for
 * notification rescheduling. It starts a backup and a sync, shows a summary with any rule or
 * coverage warnings, and finally swaps this page for the chart page.
 */
using Microsoft.Maui.Devices;
using Microsoft.Maui.Authentication;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Media;
using ZXing.Net.Maui;
using ZXing.Net.Maui.Controls;
using CommunityToolkit.Maui.Camera;
using System.Security.Cryptography;
using System.Text.Json;
using System.Net.Http.Headers;

namespace SyneVan
{
    public partial class WatchSetupPage : ContentPage
    {
        async void OnGenerateClicked(object sender, EventArgs e)
        {
            SaveForm(null);
            var raceCrew = FileManager.LoadRaceCrew();
            if (raceCrew.Count == 0)
            {
                await Dialogs.ShowAlert(this, "No crew", "Select race crew first.", "OK");
                return;
            }

            var config = WatchSystemConfig.LoadFromPreferences();
            var chosen = await WatchSystems.FindAsync(config.SelectedSystemCode);
            if (chosen == null)
            {
                await Dialogs.ShowAlert(this, "No watch system",
                    "Pick a watch system before generating a schedule.", "OK");
                return;
            }

            // Warn when the crew is large enough to need specialists but none are ticked;
            // the user may still generate anyway.
            if (WatchScheduler.AsksForSpecialists(raceCrew.Count)
                && WatchScheduler.NoSpecialistsPicked(config.RaceSpecialistIds))
            {
                // The two-button alert returns true for "Generate anyway", so a false result sends
                // the user to the specialists card instead.
                bool proceed = await Dialogs.ShowAlert(this, "No specialists picked yet",
                    "The rotation is built around the specialists — watch leaders, helms, bow — "
                  + "so that no watch is left without one. Nobody is ticked in WATCH SPECIALISTS on "
                  + "this page yet.\n\nGenerate anyway if everyone on board does everything.",
                    "Generate anyway", "Pick them first");
                if (!proceed)
                {
                    await ScrollToCardAsync(SpecialistsCard);
                    return;
                }
            }

            DateTime start = config.EffectiveWatchStart;
            // Only members who are available and in the watch are counted, while the specialist
            // check above uses the full crew count; for example, 8 crew with 2 unavailable gives 6
            // here.
            int crewCount = raceCrew.Count(c => c.IsAvailable && c.InWatch);

            // Resolve what actually applies — rule set, watch count, distances, warnings — in
            // one place.
            RuleResolution rules = WatchScheduler.ResolveRules(chosen, config, crewCount);

            // Within this method, the resolved rules are used only for their warnings in the final
            // alert.
            var resolvedChangeovers = await WatchScheduler.ResolveChangeoversAsync(config);

            var schedule = WatchScheduler.BuildForRace(raceCrew, config, chosen, resolvedChangeovers);

            FileManager.SaveSchedule(schedule);
            // A fresh schedule discards any saved column order and the delivery flag, and
            // preferences are written only when one of them was set.
            if (config.ChartColumnOrder.Count > 0 || config.IsDeliverySchedule)
            {
                config.ChartColumnOrder = new List<Guid>();
                config.IsDeliverySchedule = false;
                WatchSystemConfig.SaveToPreferences(config, true);
            }

            // For example, a start of 10:00 with DurationHours of 48 gives an end at 10:00 two
            // days later.
            DateTime end = start.AddHours(config.DurationHours);
            var allEvents = WatchQueue.ExpandReminders(
                config.Reminders, start, end, config.EffectiveLatitude, config.EffectiveLongitude,
                config.GunAt);
            // Crew reminders join the same list, so a single reschedule call covers both kinds.
            allEvents.AddRange(WatchQueue.ExpandCrewReminders(
                raceCrew, start, end, config.EffectiveLatitude, config.EffectiveLongitude, null,
                config.GunAt));
            await WatchNotifications.RescheduleAsync(schedule, allEvents, config);
            // Backup and sync are not awaited, so the summary alert does not wait for them.
            AutoBackup.WriteAsync();
            WatchSyncBridge.PushFromDiskAsync();

            // For example, three enabled reminder rules add " + 3 reminder kinds" to the message.
            int rulesArmed = config.Reminders.Count(r => r.Enabled);
            string extra = rulesArmed > 0 ? $" + {rulesArmed} reminder kinds" : "";
            var warnings = rules.Warnings
                .Concat(WatchScheduler.SpecialistCoverageWarnings(config.RaceSpecialistIds))
                .ToList();
            string rulesNote = warnings.Count > 0
                ? "\n\n" + string.Join("\n\n", warnings)
                : "";
            await Dialogs.ShowAlert(this, "Schedule generated",
                $"{schedule.Count} shifts created. Handover alerts armed{extra}.{rulesNote}", "OK");

            var nav = Navigation;
            // Inserting the chart page below this one and then popping leaves the chart in this
            // page's place, so going back skips the setup page.
            nav.InsertPageBefore(new WatchChartPage(), this);
            await nav.PopAsync();
        }
    }
}
