/*
 * Manages the changeover rows for the second watch system, the grid that assigns in-watch crew to
 * specialist roles, and the skipper and crew-boss pickers on the watch setup page. Changeover
 * handlers first call SaveForm(null) so on-screen edits are kept, then load the config from
 * preferences, change its SystemChangeovers list, save it, and rebuild every row from what was
 * saved. Each rebuilt row adds its date and time pickers to changeoverRows, in the same order as
 * SystemChangeovers. The specialist grid and the role pickers raise buildingSpecialists or
 * buildingRolePickers while they fill controls, so their change handlers skip those programmatic
 * updates. Real user changes update selectedSpecialists or the selected ids, and then call
 * SaveForm(null).
 */
using System.Text.Json;

using Microsoft.Maui.Graphics;
using Microsoft.Maui.Layouts;

namespace SyneVan;

public partial class WatchSetupPage : ContentPage
{

    // ── Second-system / changeover handlers (Switches per System-Change pattern) ──
    private async void OnAddChangeoverClicked(object sender, EventArgs e)
    {
        // Preserve any in-flight edits on existing switch-overs before appending.
        SaveForm(null);
        // Loaded only after SaveForm, so the list that gets the new entry already holds the edits
        // just saved.
        var cfg = WatchSystemConfig.LoadFromPreferences();
        // NewChangeover reads the list before the Add, so the new default is placed after the
        // changeovers that already exist.
        cfg.SystemChangeovers.Add(NewChangeover(cfg));
        // Saved before the rebuild, because RebuildChangeoverList reloads from preferences and
        // does not use this cfg instance.
        WatchSystemConfig.SaveToPreferences(cfg, true);
        await RebuildChangeoverList();
    }

    /// <summary>
    /// The index is the row's position when it was built. Every add or remove rebuilds all rows, so
    /// the positions stay current.
    /// </summary>
    private async void OnRemoveChangeoverClicked(int index)
    {
        // Same in-flight preservation as Add.
        SaveForm(null);
        var cfg = WatchSystemConfig.LoadFromPreferences();
        // An out-of-range index returns before anything is saved or rebuilt.
        if (index < 0 || index >= cfg.SystemChangeovers.Count) return;
        cfg.SystemChangeovers.RemoveAt(index);
        // Removing the last row turns the feature off — the feature IS the set of
        // switch-overs; zero of them == disabled.
        if (cfg.SystemChangeovers.Count == 0)
        {
            // The flag is raised around these programmatic changes, in the same way as in
            // ApplySecondSystem.
            _seedingSecondSystem = true;
            SecondSystemSwitch.IsToggled = false;
            SecondSystemPanel.IsVisible = false;
            _seedingSecondSystem = false;
        }
        WatchSystemConfig.SaveToPreferences(cfg, true);
        await RebuildChangeoverList();
    }

    /// <summary>
    /// Example with a 24-hour race starting Sat 10:00 and no changeovers: the default is start +
    /// 12h = Sat 22:00. With one changeover at Sat 22:00, the next is at +6h = Sun 04:00. After
    /// that comes Sun 10:00, which reaches raceEnd and is pulled back to Sun 09:00.
    /// </summary>
    private static SystemChangeover NewChangeover(WatchSystemConfig config)
    {
        var baseStart = config.EffectiveWatchStart;
        // The Math.Max floor means a zero or negative duration still gives a one-hour window.
        var raceEnd = baseStart.AddHours(Math.Max(1, config.DurationHours));
        // Default new switch-over a quarter of the race after the last existing one
        // (or mid-race if none). Clamp to (base, raceEnd).
        var lastStart = config.SystemChangeovers.Where(c => c.StartsAt.HasValue)
            .Select(c => c.StartsAt!.Value).DefaultIfEmpty(baseStart).Max();
        // If no changeover has a StartsAt, or none is later than the base start, lastStart is not
        // after baseStart and the mid-race default is used.
        var defaultStart = lastStart > baseStart
            ? lastStart.AddHours(Math.Max(1, config.DurationHours / 4))
            : baseStart.AddHours(Math.Max(1, config.DurationHours / 2));
        // The upper clamp runs first, so the lower clamp wins. In a one-hour race, raceEnd - 1h
        // equals the base, which is then pushed to base + 1h = raceEnd.
        if (defaultStart >= raceEnd) defaultStart = raceEnd.AddHours(-1);
        if (defaultStart <= baseStart) defaultStart = baseStart.AddHours(1);
        return new SystemChangeover { StartsAt = defaultStart };
    }

    /// <summary>
    /// Sets the switch and panel from the prior config. The flag brackets the changes in the same
    /// way as in OnRemoveChangeoverClicked.
    /// </summary>
    private void ApplySecondSystem(WatchSystemConfig prior)
    {
        _seedingSecondSystem = true;
        // Second system is derived — a non-empty switch-over list is what turns it
        // on (SystemChangeovers ⇒ MultiSystem); there's no separate stored flag.
        bool multi = prior.SystemChangeovers.Count > 0;
        SecondSystemSwitch.IsToggled = multi;
        SecondSystemPanel.IsVisible = multi;
        _seedingSecondSystem = false;
    }

    /// <summary>
    /// Both the visible children and changeoverRows are cleared, so entry i of changeoverRows stays
    /// paired with SystemChangeovers[i]. Each pattern lookup is awaited in turn, so rows are added
    /// in list order.
    /// </summary>
    private async Task RebuildChangeoverList()
    {
        ChangeoverList.Children.Clear();
        changeoverRows.Clear();
        var cfg = WatchSystemConfig.LoadFromPreferences();
        for (int i = 0; i < cfg.SystemChangeovers.Count; i++)
        {
            var def = await WatchSystems.FindAsync(cfg.SystemChangeovers[i].SystemCode);
            ChangeoverList.Children.Add(BuildChangeoverRow(cfg, i, def));
        }
    }

    /// <summary>
    /// Falls back to 88 when there is no current application, the resource key is missing, or its
    /// value is not a double.
    /// </summary>
    private static double CompactActionWidth() =>
        Application.Current?.Resources.TryGetValue("ActionButtonWidthCompact", out var w) == true && w is double d ? d : 88;

    private View BuildChangeoverRow(WatchSystemConfig config, int index, WatchSystemDefinition? def)
    {
        // Read-only mode keeps the values visible but leaves out the Remove and Change buttons and
        // disables both pickers.
        bool ro = CrewReadOnly.IsReadOnly;
        var stack = new VerticalStackLayout { Spacing = 4, Margin = new Thickness(0, 8, 0, 0) };

        // Header: "Switch-over N" + Remove.
        var headerRow = new Grid
        {
            ColumnDefinitions = { new ColumnDefinition(GridLength.Star), new ColumnDefinition(GridLength.Auto) },
            ColumnSpacing = 8,
        };
        var headerLabel = new Label
        {
            Text = $"SWITCH-OVER {index + 1}",
            FontSize = 12,
            VerticalOptions = LayoutOptions.Center,
        };
        headerLabel.SetDynamicResource(Label.TextColorProperty, "BrandMuted");
        headerRow.Add(headerLabel, 0, 0);
        if (!ro)
        {
            var remove = new ActionButton { Kind = ActionButton.ActionKind.Delete, Text = "Remove", Compact = true, VerticalOptions = LayoutOptions.Center };
            int captured = index;
            remove.Clicked += (_, _) => OnRemoveChangeoverClicked(captured);
            headerRow.Add(remove, 1, 0);
        }
        stack.Add(headerRow);

        // System chip + Change button reuses WatchSystemPickerPage at ReplaceChangeoverPattern.
        var systemRow = new Grid
        {
            ColumnDefinitions = { new ColumnDefinition(GridLength.Star), new ColumnDefinition(GridLength.Auto) },
            ColumnSpacing = 8,
        };
        // A null definition shows the prompt to choose a pattern. Otherwise the text is the
        // upper-cased code with its on/off hours.
        var nameLabel = new Label
        {
            Text = def == null
                ? "No pattern chosen yet — tap Change to pick one."
                : $"{def.Code.ToUpperInvariant()} · {def.OnHours}h on / {def.OffHours}h off",
            Style = (Style)Application.Current!.Resources["Caption"],
            LineBreakMode = LineBreakMode.WordWrap,
            VerticalOptions = LayoutOptions.Center,
        };
        systemRow.Add(nameLabel, 0, 0);
        if (!ro)
        {
            var changeBtn = new Button
            {
                Text = "Change",
                Style = (Style)Application.Current!.Resources["SecondaryButton"],
                FontSize = 14,
                Padding = new Thickness(12, 4),
                HeightRequest = 34,
                MinimumHeightRequest = 34,
                MinimumWidthRequest = CompactActionWidth(),
                VerticalOptions = LayoutOptions.Center,
            };
            int captured = index;
            changeBtn.Clicked += async (_, _) =>
            {
                // The form is saved before navigating, so edits on this page are kept while the
                // picker page, given this row's index, is open.
                SaveForm(null);
                await Navigation.PushAsync(new WatchSystemPickerPage(captured));
            };
            systemRow.Add(changeBtn, 1, 0);
        }
        stack.Add(systemRow);

        // Switch-over date + time pickers — at StartsAt, or mid-race when it's missing.
        stack.Add(new Label { Text = "Switch over at", Style = (Style)Application.Current!.Resources["Caption"], Margin = new Thickness(0, 4, 0, 0) });
        // A missing StartsAt falls back to the same mid-race time as NewChangeover. This only
        // seeds the pickers and does not write anything back to the config.
        DateTime at = config.SystemChangeovers[index].StartsAt
                      ?? config.EffectiveWatchStart.AddHours(Math.Max(1, config.DurationHours / 2));
        var datePicker = new DatePicker { Date = at.Date, HorizontalOptions = LayoutOptions.Start };
        var timePicker = new TimePicker { Time = at.TimeOfDay, Format = TimeFormat.PickerFormat, HorizontalOptions = LayoutOptions.Start };
        if (ro) { datePicker.IsEnabled = false; timePicker.IsEnabled = false; }
        var timesRow = new HorizontalStackLayout { Spacing = 10 };
        timesRow.Add(datePicker);
        timesRow.Add(timePicker);
        stack.Add(timesRow);
        // Added in row order, matching the changeover's index in the list.
        changeoverRows.Add(new ChangeoverRowControls(datePicker, timePicker));

        // Validate against race window — show inline notice if outside.
        var start = config.EffectiveWatchStart;
        // Unlike NewChangeover, there is no one-hour floor here. A duration of zero makes end
        // equal start, so every time gets a warning.
        var end = start.AddHours(config.DurationHours);
        string? warning = null;
        // Both bounds are inclusive. With a start of Sat 10:00 and 24 hours, Sat 10:00 gets the
        // first notice and Sun 10:00 gets the second.
        if (at <= start) warning = $"At or before the watch start ({start:ddd} {TimeFormat.Short(start)}) — this switch-over is ignored.";
        else if (at >= end) warning = $"At or after the race ends ({end:ddd} {TimeFormat.Short(end)}) — this switch-over is ignored.";
        if (warning != null)
            stack.Add(new Label { Text = warning, Style = (Style)Application.Current!.Resources["Caption"], FontSize = 11, LineBreakMode = LineBreakMode.WordWrap });

        return stack;
    }

    /// <summary>
    /// Rebuilds the grid from scratch: column 0 holds names, columns 1..n hold roles, row 0 holds
    /// headers, and rows 1..n hold crew. Before that it reconciles selectedSpecialists with the
    /// current crew, using sickMemory to hold the roles of unavailable crew.
    /// </summary>
    private void BuildSpecialistRows()
    {
        buildingSpecialists = true;
        SpecialistsGrid.Children.Clear();
        SpecialistsGrid.ColumnDefinitions.Clear();
        SpecialistsGrid.RowDefinitions.Clear();
        specialistColumnHeaders.Clear();
        rotatedHeaderDrawables.Clear();
        rotatedHeaderViews.Clear();

        // Only crew marked InWatch can take a role.
        var candidates = FileManager.LoadRaceCrew().Where(c => c.InWatch).ToList();
        // Drop selections for anyone no longer in the watch.
        foreach (var role in selectedSpecialists.Keys.ToList())
            selectedSpecialists[role].RemoveAll(id => candidates.All(c => c.Id != id));
        // Crew back from sick get the roles they lost ticked again, and leave the memory.
        foreach (var well in candidates.Where(c => c.IsAvailable && sickMemory.ContainsKey(c.Id)))
        {
            foreach (var r in sickMemory[well.Id])
            {
                // Creates the role's list if it has none, so an id can be restored to a role that
                // is not currently shown.
                var ids = selectedSpecialists.TryGetValue(r, out var l) ? l : selectedSpecialists[r] = new();
                if (!ids.Contains(well.Id)) ids.Add(well.Id);
            }
            sickMemory.Remove(well.Id);
        }
        // Unavailable crew are removed from every role they held. Those roles are kept in
        // sickMemory, so the restore step above can put them back once the person is available
        // again.
        foreach (var sick in candidates.Where(c => !c.IsAvailable))
        {
            var popped = selectedSpecialists.Where(kv => kv.Value.Contains(sick.Id)).Select(kv => kv.Key).ToList();
            if (popped.Count == 0) continue;
            foreach (var r in popped) selectedSpecialists[r].Remove(sick.Id);
            // Remember their roles, merged with any already remembered for them.
            var orig = sickMemory.TryGetValue(sick.Id, out var prev) ? prev.Union(popped).ToList() : popped;
            sickMemory[sick.Id] = orig;
        }

        // The build flag must be cleared on this early return as well, or every later checkbox
        // change would be ignored.
        if (candidates.Count == 0)
        {
            SpecialistsGrid.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));
            SpecialistsGrid.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
            SpecialistsGrid.Add(new Label
            {
                Text = "No in-watch crew yet — add race crew first.",
                FontSize = AppFonts.Size("FontSizeCaption"),
            }, 0, 0);
            buildingSpecialists = false;
            return;
        }

        var roles = ShownRoles();
        var names = CrewNames.Disambiguate(candidates);

        // From three roles up the headers rotate 90° and the role columns narrow.
        verticalHeaders = roles.Count >= 3;
        int roleColWidth = verticalHeaders ? 36 : 48;

        SpecialistsGrid.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Auto)); // names

        foreach (string _ in roles)
            SpecialistsGrid.ColumnDefinitions.Add(new ColumnDefinition(new GridLength(roleColWidth)));

        // Horizontal headers: abbreviated role names so they fit in the 48px column.
        // Vertical: full names in a 128px band.
        SpecialistsGrid.RowDefinitions.Add(new RowDefinition(verticalHeaders ? new GridLength(128) : GridLength.Auto));

        for (int i = 0; i < roles.Count; i++)
        {
            string role = roles[i];

            // Makes sure every shown role has a list, so checkbox setup and OnSpecialistToggled
            // can index selectedSpecialists[role] directly.
            if (!selectedSpecialists.ContainsKey(role))
                selectedSpecialists[role] = new List<Guid>();

            if (verticalHeaders)
            {
                // Drawn rotated 90°; count rides along.
                var drawable = new RotatedHeaderDrawable { FontSize = (float)AppFonts.Size("FontSizeCompact") };
                var view = new GraphicsView
                {
                    Drawable = drawable,
                    HorizontalOptions = LayoutOptions.Fill,
                    VerticalOptions = LayoutOptions.Fill,
                };
                rotatedHeaderDrawables[role] = drawable;
                rotatedHeaderViews[role] = view;
                // Called only after the drawable and view are registered, because
                // UpdateColumnHeader looks them up in those dictionaries.
                UpdateColumnHeader(role);
                SpecialistsGrid.Add(view, i + 1, 0);
            }
            else
            {
                var header = new Label
                {
                    FontFamily = "OpenSansSemibold",
                    FontSize = AppFonts.Size("FontSizeCompact"),
                    HorizontalTextAlignment = TextAlignment.Center,
                    HorizontalOptions = LayoutOptions.Center,
                    VerticalOptions = LayoutOptions.Center,
                };
                header.SetDynamicResource(Label.TextColorProperty, "BrandTeal");
                specialistColumnHeaders[role] = header;
                UpdateColumnHeader(role);
                SpecialistsGrid.Add(header, i + 1, 0);
            }
        }

        bool ro = CrewReadOnly.IsReadOnly;

        for (int r = 0; r < candidates.Count; r++)
        {
            var c = candidates[r];
            SpecialistsGrid.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
            int row = r + 1;

            bool sick = !c.IsAvailable;

            // Uses the disambiguated display name when one exists, otherwise the stored name.
            // Unavailable crew are coloured with BrandCoral.
            var hiddenNameLabel = new Label
            {
                Text = names.TryGetValue(c.Id, out var n) ? n : c.Name,
                VerticalOptions = LayoutOptions.Center,
                FontSize = AppFonts.Size("FontSizeSubtitle"),
                Margin = new Thickness(0, 0, 8, 0),
            };
            if (sick) hiddenNameLabel.SetDynamicResource(Label.TextColorProperty, "BrandCoral");

            var nameCell = new HorizontalStackLayout { Spacing = 8, VerticalOptions = LayoutOptions.Center };
            nameCell.Children.Add(IconDecor.Disc(MenuIcon.Person, 28));
            nameCell.Children.Add(hiddenNameLabel);

            SpecialistsGrid.Add(nameCell, 0, row);

            for (int i = 0; i < roles.Count; i++)
            {
                string role = roles[i];
                // IsChecked is set before the handler is attached, and buildingSpecialists also
                // stays raised, so building the grid never counts as a toggle. Unavailable crew
                // cannot be ticked.
                var cb = new CheckBox
                {
                    IsChecked = selectedSpecialists[role].Contains(c.Id),
                    IsEnabled = !sick && !ro, // read-only viewer: display assignments, no editing
                    HorizontalOptions = LayoutOptions.Center,
                    VerticalOptions = LayoutOptions.Center,
                    Scale = 0.8,
                    WidthRequest = 32, HeightRequest = 32,
                    MinimumWidthRequest = 0,
                };
                // SpecRef carries the role and crew id to OnSpecialistToggled.
                cb.BindingContext = new SpecRef(role, c.Id);
                cb.CheckedChanged += OnSpecialistToggled;
                SpecialistsGrid.Add(cb, i + 1, row);
            }
        }

        buildingSpecialists = false;
    }

    /// <summary>
    /// Rotated headers read "Role N". Horizontal headers put the abbreviation and the count on two
    /// lines. A role with no list counts as 0.
    /// </summary>
    private void UpdateColumnHeader(string role)
    {
        int count = selectedSpecialists.TryGetValue(role, out var ids) ? ids.Count : 0;
        if (verticalHeaders)
        {
            if (rotatedHeaderDrawables.TryGetValue(role, out var drawable) &&
                rotatedHeaderViews.TryGetValue(role, out var view))
            {
                drawable.Text = $"{role} {count}";
                view.Invalidate();
            }
        }
        else if (specialistColumnHeaders.TryGetValue(role, out var header))
        {
            header.Text = $"{Abbrev(role)}\n{count}";
        }
    }

    /// <summary>
    /// Roles not in RoleAbbrev use their first four characters in upper case, for example
    /// "Navigator" becomes "NAVI". Names of four characters or fewer are only upper-cased.
    /// </summary>
    private static string Abbrev(string role) =>
        RoleAbbrev.TryGetValue(role, out var a) ? a : (role.Length > 4 ? role[..4] : role).ToUpperInvariant();

    // The roles shown in settings: the configured specialist roles that are still
    // among the available role options.
    private List<string> ShownRoles()
    {
        // Falls back to "Watch Leader" when no configured role is among the options.
        var config = WatchSystemConfig.LoadFromPreferences();
        var available = config.SpecialistRoleOptions();
        var shown = config.SpecialistRoles.Where(available.Contains).ToList();
        return shown.Count > 0 ? shown : new List<string> { "Watch Leader" };
    }

    private void OnSpecialistToggled(object sender, CheckedChangedEventArgs e)
    {
        if (buildingSpecialists) return;
        if (sender is not CheckBox cb || cb.BindingContext is not SpecRef sr) return;
        // This relies on BuildSpecialistRows having created a list for every role it shows.
        var list = selectedSpecialists[sr.Role];
        if (e.Value)
        {
            // The Contains check keeps each id in a role's list at most once.
            if (!list.Contains(sr.Id)) list.Add(sr.Id);
        }
        else
        {
            list.Remove(sr.Id);
        }
        UpdateColumnHeader(sr.Role);
        // Each toggle refreshes that column's count and saves the form right away.
        SaveForm(null);
    }

    private void BuildRolePickers()
    {
        buildingRolePickers = true;
        // Sorted case-insensitively by name. Picker item k + 1 is rolePickList[k], because item 0
        // is the "none" entry.
        rolePickList = FileManager.LoadRaceCrew().OrderBy(c => c.Name, StringComparer.OrdinalIgnoreCase).ToList();
        // Same name disambiguation as the specialists grid.
        var displayNames = CrewNames.Disambiguate(rolePickList);
        var items = new List<string> { "— none —" };
        foreach (var c in rolePickList)
            items.Add(displayNames.TryGetValue(c.Id, out var nm) ? nm : c.Name);
        SkipperPicker.ItemsSource = items;
        CrewBossPicker.ItemsSource = items;
        // These assignments happen while buildingRolePickers is raised, so OnSkipperChanged and
        // OnCrewBossChanged ignore them.
        SkipperPicker.SelectedIndex = IndexForRolePick(selectedSkipperId);
        CrewBossPicker.SelectedIndex = IndexForRolePick(selectedCrewBossId);
        // Drop a stored pick for someone who left the roster.
        if (selectedSkipperId is Guid sid && rolePickList.All(c => c.Id != sid)) selectedSkipperId = null;
        if (selectedCrewBossId is Guid cid && rolePickList.All(c => c.Id != cid)) selectedCrewBossId = null;
        buildingRolePickers = false;
    }

    private int IndexForRolePick(Guid? id)
    {
        if (id is not Guid g) return 0;
        int i = rolePickList.FindIndex(c => c.Id == g);
        // Example: if the id is third in rolePickList (i = 2), the picker index is 3. A null or
        // unknown id selects "none".
        return i < 0 ? 0 : i + 1; // +1 for the "— none —" entry
    }

    private void OnSkipperChanged(object sender, EventArgs e)
    {
        if (buildingRolePickers) return;
        int idx = SkipperPicker.SelectedIndex;
        // Index 0 ("none") or -1 (no selection) gives null. The bounds check covers an index
        // beyond the list.
        selectedSkipperId = idx > 0 && idx - 1 < rolePickList.Count ? rolePickList[idx - 1].Id : null;
        SaveForm(null);
    }

    private void OnCrewBossChanged(object sender, EventArgs e)
    {
        if (buildingRolePickers) return;
        int idx = CrewBossPicker.SelectedIndex;
        // Same mapping as the skipper picker, written to selectedCrewBossId.
        selectedCrewBossId = idx > 0 && idx - 1 < rolePickList.Count ? rolePickList[idx - 1].Id : null;
        SaveForm(null);
    }
}
