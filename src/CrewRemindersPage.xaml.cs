/*
 * Edits one crew member's reminder rules and wake-up lead time. The constructor merges the
 * member's saved rules with the catalogue defaults and draws one grid row per rule, keeping each
 * row's switch and entry in reminderRows. Adding or deleting a custom reminder first copies the
 * on-screen values into currentRules, rebuilds the grid and persists at once. Persist writes only
 * toggled rows to the member, the known-crew file and any matching race-crew entry, then tells
 * notifications and watch sync to reload from disk.
 */
using Microsoft.Maui.Controls;

namespace SyneVan
{
    public partial class CrewRemindersPage : ContentPage
    {
        private readonly CrewMember member;
        /// <summary>
        /// One entry per grid row, in the same order. Harvest and Persist read live values from
        /// here, so it must be rebuilt together with the grid.
        /// </summary>
        private readonly List<ReminderRow> reminderRows = new List<ReminderRow>();
        private List<ReminderRule> currentRules = new List<ReminderRule>();

        public CrewRemindersPage(CrewMember member)
        {
            InitializeComponent();
            this.member = member;
            CrewNameLabel.Text = member.Name;
            BuildDecor();

            // Because Persist stores only enabled rules, a disabled default kind is absent from
            // member.Reminders, and merging brings its row back with its catalogue values.
            currentRules = MergeWithDefaults(member.Reminders);
            BuildReminderRows(currentRules);

            LeadMinutesEntry.Text = member.WakeUpLeadMinutes.ToString();
        }

        private void BuildDecor()
        {
            CrewAvatarHost.Content = IconDecor.Initials(member.Name, 52);
            RemindersHeaderHost.Content = IconDecor.SectionHeader(MenuIcon.Bell, "REMINDERS");
            RemindersNoteHost.Content = IconDecor.Note(
                MenuIcon.Info,
                "Reminders are private to this member.",
                "They'll appear on your devices only.");
        }

        private static MenuIcon IconFor(WatchEventKind kind) => kind switch
        {
            WatchEventKind.Medication => MenuIcon.Pill,
            WatchEventKind.Sunscreen => MenuIcon.Sun,
            WatchEventKind.Hydration => MenuIcon.Droplet,
            WatchEventKind.Meal => MenuIcon.Meal,
            _ => MenuIcon.Bell,
        };

        /// <summary>
        /// Starts from the catalogue defaults, then layers the member's saved state on top.
        /// Custom rules pass through untouched.
        /// </summary>
        private static List<ReminderRule> MergeWithDefaults(List<ReminderRule> existing)
        {
            // Each non-custom kind may appear at most once in existing, otherwise ToDictionary
            // throws on the duplicate key.
            var byKind = existing.Where(r => r.Kind != WatchEventKind.Custom).ToDictionary(r => r.Kind, r => r);

            // Output follows the default order. For example, with defaults Medication then
            // Hydration and a saved Hydration rule at 3 hours, the result is the Medication
            // default followed by Hydration at 3 hours with its saved Enabled. Saved non-custom
            // kinds that have no default are dropped.
            var merged = ReminderRule.Defaults().Select(d => byKind.TryGetValue(d.Kind, out var e)
                ? new ReminderRule { Kind = d.Kind, Enabled = e.Enabled, IntervalHours = e.IntervalHours }
                : d).ToList();

            // Custom rules are copied in saved order after all defaults, so they always form the
            // bottom rows.
            merged.AddRange(existing.Where(r => r.Kind == WatchEventKind.Custom).Select(r =>
                new ReminderRule { Kind = WatchEventKind.Custom, Enabled = r.Enabled, IntervalHours = r.IntervalHours, CustomLabel = r.CustomLabel }));
            return merged;
        }

        private void BuildReminderRows(List<ReminderRule> rules)
        {
            // All three collections are cleared so that grid row i, rules[i] and reminderRows[i]
            // stay aligned after a rebuild.
            ReminderGrid.RowDefinitions.Clear();
            ReminderGrid.Children.Clear();
            reminderRows.Clear();

            for (int i = 0; i < rules.Count; i++)
            {
                var rule = rules[i];
                ReminderGrid.RowDefinitions.Add(new RowDefinition(GridLength.Auto));

                var titleLabel = new Label { Text = WatchQueue.TitleFor(rule.Kind, rule.CustomLabel), VerticalOptions = LayoutOptions.Center };
                var toggle = new Switch { IsToggled = rule.Enabled, VerticalOptions = LayoutOptions.Center };
                var entry = new Entry { Text = rule.IntervalHours.ToString(), Keyboard = Keyboard.Numeric, HorizontalTextAlignment = TextAlignment.Center, VerticalOptions = LayoutOptions.Center, WidthRequest = 56 };
                SemanticProperties.SetDescription(toggle, titleLabel.Text + " reminder");
                SemanticProperties.SetDescription(entry, titleLabel.Text + " hours");
                var hrsLabel = new Label { Text = "hrs", VerticalOptions = LayoutOptions.Center };
                HubStatusCard.ApplyStyle(hrsLabel, "Caption");
                var intervalRow = new HorizontalStackLayout { Spacing = 6, VerticalOptions = LayoutOptions.Center };
                intervalRow.Children.Add(entry);
                intervalRow.Children.Add(hrsLabel);

                // Columns 0 to 3 hold the icon, title, switch and interval. Column 4 is filled
                // only for custom rules.
                ReminderGrid.Add(IconDecor.Disc(IconFor(rule.Kind)), 0, i);
                ReminderGrid.Add(titleLabel, 1, i);
                ReminderGrid.Add(toggle, 2, i);
                ReminderGrid.Add(intervalRow, 3, i);

                if (rule.Kind == WatchEventKind.Custom)
                {
                    var deleteButton = new ActionButton { Kind = ActionButton.ActionKind.Delete, IconOnly = true, Compact = true, VerticalOptions = LayoutOptions.Center };
                    // Deletion later matches by CustomLabel, so the captured rule only needs to
                    // carry its label.
                    var captured = rule;
                    deleteButton.Clicked += (_, _) => OnDeleteCustomReminderClicked(captured);
                    ReminderGrid.Add(deleteButton, 4, i);
                }

                reminderRows.Add(new ReminderRow(rule.Kind, rule.CustomLabel, toggle, entry));
            }
        }

        /// <summary>
        /// Harvests the current values off the on-screen reminder rows into rules so
        /// rows already being edited aren't lost when a new custom reminder is added
        /// or one is deleted (either rebuilds the whole grid from rule values).
        /// </summary>
        private List<ReminderRule> HarvestCurrentRules() =>
            reminderRows.Select(r => new ReminderRule
            {
                Kind = r.Kind,
                Enabled = r.Toggle.IsToggled,
                IntervalHours = int.TryParse(r.Entry.Text, out var h) ? h : 2,
                CustomLabel = r.CustomLabel,
            }).ToList();

        /// <summary>
        /// The add form opens with an empty label and a suggested interval of 4 hours.
        /// </summary>
        private void OnShowAddCustomReminderClicked(object sender, EventArgs e)
        {
            NewReminderLabelEntry.Text = "";
            NewReminderIntervalEntry.Text = "4";
            SetAddCustomReminderOpen(true);
        }

        private void OnCancelAddCustomReminderClicked(object sender, EventArgs e)
        {
            NewReminderLabelEntry.Text = "";
            SetAddCustomReminderOpen(false);
        }

        private void SetAddCustomReminderOpen(bool open)
        {
            AddCustomReminderCard.IsVisible = open;
            AddCustomReminderButton.IsVisible = !open;
        }

        private void OnAddCustomReminderClicked(object sender, EventArgs e)
        {
            string label = (NewReminderLabelEntry.Text ?? "").Trim();
            // A blank or whitespace-only label is ignored, and the form stays open.
            if (label.Length == 0) { return; }

            // Text that is non-numeric, zero or negative falls back to 4. For example, "0" gives 4
            // and "6" gives 6.
            int interval = int.TryParse(NewReminderIntervalEntry.Text, out int parsed) && parsed > 0 ? parsed : 4;

            // The rows are harvested before the new rule is added, so unsaved edits to other rows
            // survive the rebuild.
            currentRules = HarvestCurrentRules();
            currentRules.Add(new ReminderRule { Kind = WatchEventKind.Custom, Enabled = true, IntervalHours = interval, CustomLabel = label });

            BuildReminderRows(currentRules);
            NewReminderLabelEntry.Text = "";
            SetAddCustomReminderOpen(false);
            Persist(); // immediate persist, same as OnSaveClicked
        }

        private void OnDeleteCustomReminderClicked(ReminderRule rule)
        {
            currentRules = HarvestCurrentRules();
            // The first custom rule with the same label is removed. If two custom reminders share
            // a label, that is the earlier one.
            var match = currentRules.FirstOrDefault(r => r.Kind == WatchEventKind.Custom && r.CustomLabel == rule.CustomLabel);
            if (match != null) { currentRules.Remove(match); }

            BuildReminderRows(currentRules);
            Persist(); // immediate persist, same as OnSaveClicked
        }

        /// <summary>
        /// Saving runs before the pop, so the files are written before the previous page appears.
        /// </summary>
        private async void OnSaveClicked(object sender, EventArgs e)
        {
            Persist();
            await Navigation.PopAsync();
        }

        private void Persist()
        {
            // Skip unticked rows entirely; only enabled reminders are stored.
            member.Reminders = reminderRows
                .Where(r => r.Toggle.IsToggled)
                .Select(r => new ReminderRule
                {
                    Kind = r.Kind,
                    Enabled = true,
                    IntervalHours = int.TryParse(r.Entry.Text, out int hours) ? hours : 2,
                    CustomLabel = r.CustomLabel,
                })
                .ToList();

            // Unparseable lead text keeps the member's previous value instead of resetting it.
            member.WakeUpLeadMinutes = int.TryParse(LeadMinutesEntry.Text, out int lead) ? lead : member.WakeUpLeadMinutes;

            // Only Reminders and WakeUpLeadMinutes are copied onto an existing entry matched by
            // Id. If no entry has that Id, the whole member object is appended.
            var known = FileManager.LoadAllKnownCrew();
            int idx = known.FindIndex(c => c.Id == member.Id);
            if (idx >= 0)
            {
                known[idx].Reminders = member.Reminders;
                known[idx].WakeUpLeadMinutes = member.WakeUpLeadMinutes;
            }
            else
            {
                known.Add(member);
            }
            FileManager.SaveAllKnownCrew(known);

            // Keep the saved race-crew copy in step with this edit.
            var raceCrew = FileManager.LoadRaceCrew();
            // The race crew file is rewritten only when this member is already in it. Members are
            // never added to it here.
            var raceMatch = raceCrew.FirstOrDefault(c => c.Id == member.Id);
            if (raceMatch != null)
            {
                // The race copy gets its own list instance. The ReminderRule objects inside it are
                // the same ones the member holds.
                raceMatch.Reminders = new List<ReminderRule>(member.Reminders);
                raceMatch.WakeUpLeadMinutes = member.WakeUpLeadMinutes;
                FileManager.SaveRaceCrew(raceCrew);
            }

            // Neither call is awaited. Both are started after the files are saved, so they read
            // the updated data.
            WatchNotifications.RearmFromDiskAsync();
            WatchSyncBridge.PushFromDiskAsync();
        }

        /// <summary>
        /// Holds a row's kind and label with its live switch and entry, so current values can be
        /// read back without walking the grid.
        /// </summary>
        private record ReminderRow(WatchEventKind Kind, string CustomLabel, Switch Toggle, Entry Entry);
    }
}
