namespace SyneVan;

public partial class SettingsWatchPage : ContentPage
{
    /// <summary>Width of the up/down arrow buttons and of their grid columns, so every
    /// role's row lines up with the others.</summary>
    private const double RoleArrowWidth = 32;

    // True while BuildSpecialistRoleToggles is rebuilding the rows, so
    // OnSpecialistRoleToggled leaves that pass alone.
    private bool _buildingRoleToggles;

    public SettingsWatchPage()
    {
        InitializeComponent();
        var config = WatchSystemConfig.LoadFromPreferences();
        NightStartEntry.Text = config.NightStartHour.ToString();
        NightEndEntry.Text = config.NightEndHour.ToString();
    }

    // Unless the app is already read-only, the admin gate has to pass before the
    // role list is built and the read-only lock is applied.
    protected override async void OnAppearing()
    {
        base.OnAppearing();

        // The gate is skipped when the app is already read-only, because ReadOnlyLock disables
        // editing anyway. If the gate fails, the role list is never built and the lock is never
        // applied.
        if (!CrewReadOnly.IsReadOnly && !await AdminGate.GuardAsync(this))
            return;

        BuildSpecialistRoleToggles();
        ReadOnlyLock.Apply(this);
    }

    // The night hours are saved once, when the page is left.
    protected override void OnDisappearing()
    {
        base.OnDisappearing();

        // A read-only view doesn't write the night hours back.
        if (CrewReadOnly.IsReadOnly) return;

        // The config is reloaded rather than cached, so role changes already saved on this page
        // aren't overwritten when the night hours are stored.
        var config = WatchSystemConfig.LoadFromPreferences();
        // Text that is blank or not a number keeps the saved hour. A number out of range is
        // clamped to 0–23, so entering 25 saves 23 and entering -3 saves 0.
        config.NightStartHour = Math.Clamp(ParseInt(NightStartEntry.Text, config.NightStartHour), 0, 23);
        config.NightEndHour = Math.Clamp(ParseInt(NightEndEntry.Text, config.NightEndHour), 0, 23);
        WatchSystemConfig.SaveToPreferences(config, noteChange: true);
    }

    private static int ParseInt(string? text, int fallback) =>
        int.TryParse(text, out var value) ? value : fallback;

    private async void OnManagePatternsClicked(object? sender, EventArgs e)
    {
        await Navigation.PushAsync(new CustomPatternsPage());
    }

    /// <summary>Rebuilds the specialist-role rows from the saved config: chosen roles
    /// first, in their priority order, then the rest. Each row has a checkbox that says
    /// whether the role is a column on the Watch Specialists grid, up/down arrows for
    /// chosen roles, and a delete button for custom roles.</summary>
    private void BuildSpecialistRoleToggles()
    {
        _buildingRoleToggles = true;
        SpecialistRolesList.Children.Clear();
        var config = WatchSystemConfig.LoadFromPreferences();
        var allRoles = config.SpecialistRoleOptions();
        var customRoles = new HashSet<string>(config.CustomSpecialistRoles, StringComparer.OrdinalIgnoreCase);
        // SpecialistRoles can still hold names that are no longer among the options, such as a
        // deleted custom role. Filtering against allRoles keeps those out of the rows and out of
        // the arrow index range.
        var chosen = config.SpecialistRoles.Where(allRoles.Contains).ToList();
        var unchosen = allRoles.Where(r => !chosen.Contains(r)).ToList();
        var displayGroups = chosen.Concat(unchosen).ToList();

        for (var i = 0; i < displayGroups.Count; i++)
        {
            var role = displayGroups[i];
            var isChosen = chosen.Contains(role);
            // The position counts only among chosen roles, so the first chosen row has no up arrow
            // and the last has no down arrow. For example, with three chosen roles, index 0
            // disables up and index 2 disables down.
            var chosenIndex = isChosen ? chosen.IndexOf(role) : -1;

            var row = new Grid
            {
                ColumnDefinitions =
                {
                    new ColumnDefinition { Width = GridLength.Auto },
                    new ColumnDefinition { Width = GridLength.Star },
                    new ColumnDefinition { Width = new GridLength(RoleArrowWidth) },
                    new ColumnDefinition { Width = new GridLength(RoleArrowWidth) },
                    new ColumnDefinition { Width = new GridLength(RoleArrowWidth) },
                },
                ColumnSpacing = 2,
            };
            var check = new CheckBox
            {
                IsChecked = isChosen,
                VerticalOptions = LayoutOptions.Center,
                BindingContext = role, // read back in OnSpecialistRoleToggled
            };
            check.CheckedChanged += OnSpecialistRoleToggled;
            row.Add(check, column: 0);
            row.Add(new Label { Text = role, VerticalOptions = LayoutOptions.Center }, column: 1);

            // The arrows only show on chosen rows; their fixed-width columns keep
            // every row's label lined up either way.
            var upButton = new Button
            {
                Text = "▲",
                Style = (Style?)Application.Current?.Resources["SecondaryButton"],
                Padding = new Thickness(0),
                WidthRequest = RoleArrowWidth,
                HeightRequest = RoleArrowWidth,
                MinimumHeightRequest = RoleArrowWidth,
                MinimumWidthRequest = RoleArrowWidth,
                FontSize = AppFonts.Size("FontSizeLabel"),
                IsVisible = isChosen,
                IsEnabled = isChosen && chosenIndex > 0,
                BindingContext = role,
            };
            SemanticProperties.SetHint(upButton, "Move this role up the list");
            // Each button captures role by name, not by row position, so a click still targets the
            // right role after the rows are rebuilt.
            upButton.Clicked += (_, _) => MoveSpecialistRole(role, -1);
            row.Add(upButton, column: 2);

            var downButton = new Button
            {
                Text = "▼",
                Style = (Style?)Application.Current?.Resources["SecondaryButton"],
                Padding = new Thickness(0),
                WidthRequest = RoleArrowWidth,
                HeightRequest = RoleArrowWidth,
                MinimumHeightRequest = RoleArrowWidth,
                MinimumWidthRequest = RoleArrowWidth,
                FontSize = AppFonts.Size("FontSizeLabel"),
                IsVisible = isChosen,
                IsEnabled = isChosen && chosenIndex < chosen.Count - 1,
                BindingContext = role,
            };
            SemanticProperties.SetHint(downButton, "Move this role down the list");
            downButton.Clicked += (_, _) => MoveSpecialistRole(role, 1);
            row.Add(downButton, column: 3);

            // Only custom roles can be deleted.
            if (customRoles.Contains(role))
            {
                var deleteButton = new ActionButton
                {
                    Kind = ActionButton.ActionKind.Delete,
                    IconOnly = true,
                    Compact = true,
                    VerticalOptions = LayoutOptions.Center,
                };
                deleteButton.Clicked += async (_, _) => await DeleteCustomRole(role);
                row.Add(deleteButton, column: 4);
            }

            SpecialistRolesList.Children.Add(row);
        }

        _buildingRoleToggles = false;
    }

    private void OnSpecialistRoleToggled(object? sender, CheckedChangedEventArgs e)
    {
        // Checking a box during a rebuild fires CheckedChanged, because IsChecked is set before
        // the handler is attached. Without this guard, a rebuild started from inside this handler
        // would save again and rebuild again.
        if (_buildingRoleToggles) return;
        if (sender is not CheckBox { BindingContext: string role } check) return;
        var config = WatchSystemConfig.LoadFromPreferences();
        var roles = config.SpecialistRoleOptions();
        var chosenSet = new List<string>(config.SpecialistRoles.Where(roles.Contains));
        if (check.IsChecked)
        {
            if (!chosenSet.Contains(role))
                chosenSet.Add(role);
        }
        else
        {
            chosenSet.Remove(role);
        }
        // At least one role always stays chosen. Unticking the last one brings back "Watch Leader"
        // in its place, so the Watch Specialists grid is never left with no columns.
        if (chosenSet.Count == 0)
            chosenSet.Add("Watch Leader");
        config.SpecialistRoles = chosenSet;
        WatchSystemConfig.SaveToPreferences(config, noteChange: true);
        BuildSpecialistRoleToggles();
    }

    /// <summary>Swaps a chosen role with its neighbour above (-1) or below (1) it in
    /// the list — only chosen roles move; unchosen rows don't take part in the
    /// ordering, so their arrows are hidden.</summary>
    private void MoveSpecialistRole(string role, int direction)
    {
        var config = WatchSystemConfig.LoadFromPreferences();
        var roles = config.SpecialistRoleOptions();
        var chosenSet = config.SpecialistRoles.Where(roles.Contains).ToList();
        var index = chosenSet.IndexOf(role);
        var targetIndex = index + direction;
        // This ignores a stale click whose role is no longer chosen, and a move past either end.
        // The swap then only ever touches indices that exist.
        if (index < 0 || targetIndex < 0 || targetIndex >= chosenSet.Count) return;
        (chosenSet[index], chosenSet[targetIndex]) = (chosenSet[targetIndex], chosenSet[index]);
        config.SpecialistRoles = chosenSet;
        WatchSystemConfig.SaveToPreferences(config, noteChange: true);
        BuildSpecialistRoleToggles();
    }

    /// <summary>The "+ Add a role" button and the name form beneath it swap which
    /// one is on screen; only one or the other is ever showing.</summary>
    private void SetAddRoleOpen(bool open)
    {
        AddRoleForm.IsVisible = open;
        AddRoleButton.IsVisible = !open;
    }

    private void OnShowAddRoleClicked(object? sender, EventArgs e)
    {
        NewRoleEntry.Text = "";
        SetAddRoleOpen(true);
    }

    private void OnCancelAddRoleClicked(object? sender, EventArgs e)
    {
        NewRoleEntry.Text = "";
        SetAddRoleOpen(false);
    }

    private async void OnAddRoleClicked(object? sender, EventArgs e)
    {
        var config = WatchSystemConfig.LoadFromPreferences();
        var rejection = CrewRoles.RejectCustomRole(NewRoleEntry.Text, config.CustomSpecialistRoles);
        if (rejection != null)
        {
            await Dialogs.ShowAlert(this, "Add a role", rejection, "OK");
            return;
        }

        // The name is normalised only after RejectCustomRole has passed. The stored form, not the
        // raw text, is what the rows and later lookups see.
        var name = CrewRoles.Normalise(NewRoleEntry.Text);
        config.CustomSpecialistRoles.Add(name);
        // A new custom role is chosen straight away, so it appears at the bottom of the priority
        // order. The Contains check stops a duplicate entry when the name is already in the list.
        if (!config.SpecialistRoles.Contains(name))
            config.SpecialistRoles.Add(name);
        WatchSystemConfig.SaveToPreferences(config, noteChange: true);
        NewRoleEntry.Text = "";
        SetAddRoleOpen(false);
        BuildSpecialistRoleToggles();
    }

    private async Task DeleteCustomRole(string role)
    {
        if (!await Dialogs.ShowAlert(this, "Remove role?",
                $"“{role}” comes off this boat's roles. Anyone ticked as one for this race loses that tick, and it stops being a column on the Watch Specialists grid. Crew already generated into a rotation stay where they are until you generate again.",
                "Remove", "Keep"))
            return;

        var config = WatchSystemConfig.LoadFromPreferences();
        // Roles are matched case-insensitively here, as in the customRoles set, so "mastman" and
        // "Mastman" count as the same role.
        config.CustomSpecialistRoles.RemoveAll(r => string.Equals(r, role, StringComparison.OrdinalIgnoreCase));
        config.SpecialistRoles.RemoveAll(r => string.Equals(r, role, StringComparison.OrdinalIgnoreCase));

        // The matching keys are copied with ToList before the loop, because removing entries from
        // the dictionary while enumerating its Keys would throw.
        foreach (var key in config.RaceSpecialistIds.Keys
                     .Where(key => string.Equals(key, role, StringComparison.OrdinalIgnoreCase)).ToList())
            config.RaceSpecialistIds.Remove(key);

        // Any crew entry whose role list ends up empty is dropped altogether rather than kept as
        // an empty list.
        foreach (var configKey in config.SickCrewRoleMemory.Keys.ToList())
        {
            config.SickCrewRoleMemory[configKey].RemoveAll(r => string.Equals(r, role, StringComparison.OrdinalIgnoreCase));
            if (config.SickCrewRoleMemory[configKey].Count == 0)
                config.SickCrewRoleMemory.Remove(configKey);
        }
        // The same rule as in OnSpecialistRoleToggled applies: deleting the only chosen role falls
        // back to "Watch Leader".
        if (!config.SpecialistRoles.Any())
            config.SpecialistRoles.Add("Watch Leader");
        WatchSystemConfig.SaveToPreferences(config, noteChange: true);
        BuildSpecialistRoleToggles();
    }
}
