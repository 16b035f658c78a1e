using System.Collections.ObjectModel;
using System.ComponentModel;

namespace SyneVan;

[XamlCompilation(XamlCompilationOptions.Compile)]
public partial class CrewPickerPage : ContentPage
{
    /// <summary>
    /// Base crew list — the whole crew directory that can be put on the race.
    /// </summary>
    private List<CrewMember> allCrew;

    /// <summary>
    /// The crew on this race, bound to the selected list.
    /// </summary>
    private readonly ObservableCollection<RaceCrewViewModel> selectedViewModels;
    
    /// <summary>
    /// Once the pickable list is this long, show the alphabet strip — below this the
    /// flat list is quick to scan anyway.
    /// </summary>
    private const int AlphaStripThreshold = 12;

    /// <summary>
    /// True while ticked people are being added in bulk.
    /// </summary>
    private bool bulkAdding;

    /// <summary>
    /// Below this many crew the position warnings stay hidden.
    /// </summary>
    private const int MinCrewForRoleWarnings = 4;
    
    /// <summary>
    /// Loads the directory and the saved race crew, marking who's sick.
    /// </summary>
    public CrewPickerPage()
    {
        InitializeComponent();
        // Add a small off-white plus to the add button.
        IconDecor.Decorate(AvailableCrewButton, MenuIcon.Plus, "BrandOffWhite", 16);
        allCrew = FileManager.LoadAllKnownCrew();

        WatchSystemConfig config = WatchSystemConfig.LoadFromPreferences();
        Dictionary<Guid, CrewMember> existingRace = FileManager.LoadRaceCrew().ToDictionary(c => c.Id);
        
        // Only directory members who are also in the saved race crew become rows, so a race-crew
        // entry missing from the directory is dropped here. Sick means in a watch but saved as
        // unavailable, which mirrors how PersistRaceCrew writes IsAvailable.
        var seeded = allCrew
            .Where(c => existingRace.ContainsKey(c.Id))
            .Select(member => new RaceCrewViewModel
            { 
                Member = member,
                IsSick = member.InWatch && !existingRace[member.Id].IsAvailable,
            });
        
        selectedViewModels = new ObservableCollection<RaceCrewViewModel>(OrderByComeOn(seeded));
        // The row template is built in code (CrewPickerPage.CrewRowTemplate.cs) and reaches this
        // page's handlers.
        SelectedListView.ItemTemplate = new DataTemplate(new SelectedCrewRowTemplate { root = this }.LoadDataTemplate);
        SelectedListView.ItemsSource = selectedViewModels;
        
        // A blank or whitespace race name falls back to a generic title.
        string raceTitle = string.IsNullOrWhiteSpace(config.RaceName) ? "Race crew" : config.RaceName;
        Title = raceTitle;
        HeaderNav.PageTitle = raceTitle;

        RefreshLists();
        UpdateWhatsAppHint();
    }
    
    protected override async void OnAppearing()
    {
        base.OnAppearing();
        // Nothing to pick crew for until a race exists.
        {
            WatchSystemConfig config = WatchSystemConfig.LoadFromPreferences();
            int lockedCrewCount = FileManager.LoadRaceCrew().Count;
            bool scheduled = FileManager.LoadSchedule().Count > 0;
            if (!config.HasCurrentRace(lockedCrewCount, scheduled))
            {
                await Dialogs.ShowAlert(this, "No race yet",
                    "There's no race saved or started yet, so there's nothing to pick crew for here. Pick who's coming on the Race Calendar instead — it carries across once the race starts.",
                    "OK");
                // The page is popped first when it was pushed, so going back does not return to
                // this page. Shell navigation then switches to the calendar.
                if (Navigation.NavigationStack.Count > 1)
                    await Navigation.PopAsync();
                await Shell.Current.GoToAsync("//racecalendar");
                return;
            }
        }
        // Editable access goes through the admin gate first.
        if (!CrewReadOnly.IsReadOnly && !await AdminGate.GuardAsync(this)) return;
        ApplyReadOnly();
        
        // Reload the directory and the saved "who's sick" state onto the same rows.
        allCrew = FileManager.LoadAllKnownCrew();
        // The existing row objects are updated in place rather than rebuilt, so the list keeps its
        // order and its bindings. ToDictionary throws if the saved race crew holds the same Id
        // twice.
        var latestById = FileManager.LoadRaceCrew().ToDictionary(c => c.Id);
        // Only the sick flag is refreshed here; the Member on each row stays as it was loaded.
        foreach (var vm in selectedViewModels)
            if (latestById.TryGetValue(vm.Member.Id, out var m))
                vm.IsSick = vm.Member.InWatch && !m.IsAvailable;

        RefreshLists();
    }
    
    /// <summary>Apply <see cref="CrewReadOnly"/> to this page.</summary>
    private void ApplyReadOnly()
    {
        bool readOnly = CrewReadOnly.IsReadOnly;
        ReadOnlyBanner.Text = readOnly ? CrewReadOnly.Explanation : "";
        ReadOnlyBanner.IsVisible = readOnly;
        CrewReadOnly.HideFrom(AddCrewCard, PrimaryScheduleButton, ShowRolesOnChartRow);
        // The manifest button only shows to those allowed to see the crew manifest.
        ManifestButton.IsVisible = Capabilities.CanSeeCrewManifest;
    }

    /// <summary>
    /// Rebuild the pickable panel and refresh the counts, warnings and buttons.
    /// </summary>
    private void RefreshLists()
    {
        RebuildAvailableCrewPanel();
        
        // Hint shown while nobody is on the race yet
        EmptyHint.IsVisible = selectedViewModels.Count == 0;
        
        UpdateCrewCount();
        UpdateDuplicatePositionWarning();
        UpdateMissingPositionWarning();
        UpdateScheduleButton();

        SyncShowRolesSwitch();
    }

    private bool _syncingRolesSwitch;

    /// <summary>Reflects the saved config onto the switch without firing the
    /// save round-trip (RefreshLists runs on every add/remove/sick toggle).</summary>
    private void SyncShowRolesSwitch()
    {
        // The flag stops OnShowRolesOnChartToggled from saving while the switch is only being set
        // from the stored value. It must be cleared again afterwards, or real user toggles would
        // be ignored.
        _syncingRolesSwitch = true;
        ShowRolesOnChartSwitch.IsToggled = WatchSystemConfig.LoadFromPreferences().ShowStartRolesOnChart;
        _syncingRolesSwitch = false;
    }

    private void OnShowRolesOnChartToggled(object sender, ToggledEventArgs e)
    {
        if (_syncingRolesSwitch) return;
        // Stored on the watch config.
        var cfg = WatchSystemConfig.LoadFromPreferences();
        // Nothing is written when the value is unchanged, which avoids a needless save.
        if (cfg.ShowStartRolesOnChart == e.Value) return;
        cfg.ShowStartRolesOnChart = e.Value;
        WatchSystemConfig.SaveToPreferences(cfg, true);
    }
    
    /// <summary>
    /// "Make schedule" only belongs here on a course that needs watch keeping,
    /// when the crew isn't read-only, and only while no schedule exists yet.
    /// </summary>
    private void UpdateScheduleButton()
    {
        // All three conditions must hold for the button to show; once any schedule exists it stays
        // hidden.
        PrimaryScheduleButton.IsVisible = CourseTypes.RequiresWatchKeeping(WatchSystemConfig.LoadFromPreferences().CourseType)
            && !CrewReadOnly.IsReadOnly && FileManager.LoadSchedule().Count == 0;
    }

    /// <summary>
    /// Count crew in this race, and how many of those are marked sick.
    /// </summary>
    private void UpdateCrewCount()
    {
        int total = selectedViewModels.Count;
        // Only crew in a watch are counted as sick, which matches how IsSick is set when the page
        // loads.
        int sick = selectedViewModels.Count(vm => vm.Member.InWatch && vm.IsSick);
        CrewCountLabel.Text = sick > 0 ? $"{total} crew · {sick} sick" : $"{total} crew";
    }

    /// <summary>
    /// Warn when any single-person starting position has been given to two or
    /// more crew. Only shown once the race has at least
    /// <see cref="MinCrewForRoleWarnings"/> crew.
    /// </summary>
    private void UpdateDuplicatePositionWarning()
    {
        // Below the threshold the warning is hidden explicitly, because an earlier refresh may
        // have shown it.
        if (selectedViewModels.Count < MinCrewForRoleWarnings)
        {
            DuplicatePositionWarning.IsVisible = false;
            return;
        }

        // A null position is tested as "". The grouping ignores case, so two spellings that differ
        // only in case count as a clash.
        var doubled = selectedViewModels
            .Where(vm => SingletonStartPositions.Contains(vm.Member.StartingPosition ?? ""))
            .GroupBy(vm => vm.Member.StartingPosition, StringComparer.OrdinalIgnoreCase)
            .Where(g => g.Count() > 1)
            .ToList();

        if (doubled.Count == 0)
        {
            DuplicatePositionWarning.IsVisible = false;
            return;
        }

        var lines = doubled.Select(g => "⚠ " + g.Key + ": " + string.Join(", ", g.Select(vm => vm.Member.DisplayName)));
        DuplicatePositionWarning.Text = "Same starting position picked twice — only one person can do this job:\n" + string.Join("\n", lines);
        DuplicatePositionWarning.IsVisible = true;
    }

    /// <summary>
    /// Heads-up for when a required starting position, or both of an
    /// either/or pair, has nobody assigned. A heads-up, not a hard block.
    /// Only shown once the race has at least <see cref="MinCrewForRoleWarnings"/> crew.
    /// </summary>
    private void UpdateMissingPositionWarning()
    {
        if (selectedViewModels.Count < MinCrewForRoleWarnings)
        {
            MissingPositionWarning.IsVisible = false;
            return;
        }

        // Crew with no position add "" to the set, and the comparison ignores case.
        var assigned = selectedViewModels
            .Select(vm => vm.Member.StartingPosition ?? "")
            .ToHashSet(StringComparer.OrdinalIgnoreCase);

        var coveredByEither = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var missing = new List<string>();

        // Both halves of every either/or pair are recorded before the required loop runs, so a
        // position in a pair is never also reported on its own line.
        foreach (var (first, second) in EitherOrStartPositions)
        {
            coveredByEither.Add(first);
            coveredByEither.Add(second);
            // A pair counts as missing only when neither half is assigned. For example, one of the
            // two assigned is enough to clear it.
            if (!assigned.Contains(first) && !assigned.Contains(second))
                missing.Add("⚠ " + first + " / " + second);
        }

        foreach (var position in RequiredStartPositions)
        {
            if (!coveredByEither.Contains(position) && !assigned.Contains(position))
                missing.Add("⚠ " + position);
        }

        if (missing.Count == 0)
        {
            MissingPositionWarning.IsVisible = false;
            return;
        }

        MissingPositionWarning.Text = "No-one assigned to these starting positions yet:\n" + string.Join("\n", missing);
        MissingPositionWarning.IsVisible = true;
    }
    
    /// <summary>
    /// Save the current working crew as the race crew, with anyone sick or
    /// not in a watch marked unavailable.
    /// </summary>
    private void PersistRaceCrew()
    {
        // A fresh CrewMember is built with its own Roles list and reminder copies, so later edits
        // to the live rows don't reach the saved objects. Anyone not in a watch is saved as
        // unavailable whether or not they are sick.
        List<CrewMember> list = selectedViewModels.Select(vm => new CrewMember
            {
                Id = vm.Member.Id, 
                Name = vm.Member.Name, 
                Surname = vm.Member.Surname,
                Phone = vm.Member.Phone,
                Email = vm.Member.Email,
                StartingPosition = vm.Member.StartingPosition,
                IsAvailable = vm.Member.InWatch && !vm.IsSick,
                InWatch = vm.Member.InWatch,
                Roles = new List<string>(vm.Member.Roles),
                Reminders = vm.Member.Reminders.Select(r => new ReminderRule
                {
                    Kind = r.Kind,
                    Enabled = r.Enabled,
                    IntervalHours = r.IntervalHours,
                }).ToList()
        }).ToList();
        
        FileManager.SaveRaceCrew(list);
    }
    
    // Order by each person's first scheduled shift, earliest first; anyone not
    // on the schedule sorts to the bottom. Ties go alphabetically by display name.
    private List<RaceCrewViewModel> OrderByComeOn(IEnumerable<RaceCrewViewModel> source)
    {
        // A person on several shifts keys on their earliest StartTime, so they sort by when they
        // first come on.
        Dictionary<Guid, DateTime> firstOn = FileManager.LoadSchedule()
            .SelectMany(s => s.AssignedCrew.Select(c => (c.Id, s.StartTime)))
            .GroupBy(x => x.Id)
            .ToDictionary(g => g.Key, g => g.Min(x => x.Item2));

        // DateTime.MaxValue pushes anyone with no shift below everyone who has one. The name
        // tie-break then orders those unscheduled people alphabetically among themselves.
        return source
            .OrderBy(vm => firstOn.TryGetValue(vm.Member.Id, out var on) ? on : DateTime.MaxValue)
            .ThenBy(vm => vm.Member.DisplayName, StringComparer.OrdinalIgnoreCase)
            .ToList();
    }
    
    /// <summary>
    /// Re-sort the live list in place (Move doesn't reset the list's scroll
    /// position the way assigning a whole new ItemsSource would) — no-op when
    /// the order hasn't actually changed.
    /// </summary>
    private void SortSelected()
    {
        var ordered = OrderByComeOn(selectedViewModels);
        // Each pass places the right item at target, so items already placed never move again. The
        // item still to be placed is always found at or after target, which means Move only ever
        // pulls an item up.
        for (int target = 0; target < ordered.Count; target++)
        {
            int current = selectedViewModels.IndexOf(ordered[target]);

            if (current != target) 
                selectedViewModels.Move(current, target);
        }
    }

    /// <summary>
    /// Every selectable crew row in the available panel paired with its check box and member.
    /// </summary>
    private readonly List<(View row, CheckBox check, CrewMember member)> pickRows = new();

    private readonly List<(Label chip, string letter)> alphaChips = new();

    /// <summary>
    /// Rebuild the panel of directory crew not yet on the race, as tickable rows.
    /// </summary>
    private void RebuildAvailableCrewPanel()
    {
        // The row and chip lists are cleared along with the visual children, so none of them point
        // at views from an earlier build.
        pickRows.Clear();
        alphaChips.Clear();
        AvailableCrewList.Children.Clear();
        AvailableCrewList.RowDefinitions.Clear();
        AvailableAlphaStrip.Children.Clear();
        AvailableAlphaStrip.IsVisible = false;

        var selectedIds = selectedViewModels.Select(vm => vm.Member.Id).ToHashSet();
        var available = allCrew
            .Where(c => !selectedIds.Contains(c.Id))
            .OrderBy(c => c.DisplayName, StringComparer.OrdinalIgnoreCase)
            .ToList();

        if (available.Count == 0)
        {
            var none = new Label
            {
                Text = "Everyone in the directory is already on the race.",
                FontSize = AppFonts.Size("FontSizeLabel"),
            };
            if (Application.Current?.Resources.TryGetValue("Caption", out var caption) == true && caption is Style captionStyle)
                none.Style = captionStyle;

            // The single message spans both pick columns.
            AvailableCrewList.Add(none, 0, 0);
            Grid.SetColumnSpan(none, 2);
            // There is nothing to add, so the add button is disabled until a later rebuild finds
            // people again.
            AddSelectedButton.IsEnabled = false;
            UpdateAvailableCrewButtonText();
            return;
        }

        foreach (var member in available)
        {
            var check = new CheckBox
            {
                VerticalOptions = LayoutOptions.Center,
                Scale = 0.85,
                MinimumHeightRequest = 0,
                MinimumWidthRequest = 0,
            };
            check.CheckedChanged += OnPickCheckChanged;
            SemanticProperties.SetDescription(check, member.DisplayName);

            var name = new Label
            {
                Text = member.DisplayName,
                VerticalOptions = LayoutOptions.Center,
                FontSize = AppFonts.Size("FontSizeCompact"),
                LineBreakMode = LineBreakMode.TailTruncation,
            };

            var row = new Grid
            {
                ColumnDefinitions =
                {
                    new ColumnDefinition { Width = GridLength.Auto },
                    new ColumnDefinition { Width = GridLength.Star },
                },
                ColumnSpacing = 4,
                HeightRequest = 28,
            };
            row.Add(check, 0, 0);
            row.Add(name, 1, 0);

            pickRows.Add((row, check, member));
        }

        LayoutPickGrid(null);
        BuildAlphaStrip(available);
        AddSelectedButton.IsEnabled = true;
        UpdateAvailableCrewButtonText();
    }
    
    /// <summary>
    /// Repack the grid into two columns, keeping only rows whose name starts with
    /// this letter (null = every row).
    /// </summary>
    private void LayoutPickGrid(string letter)
    {
        AvailableCrewList.Children.Clear();
        AvailableCrewList.RowDefinitions.Clear();
        var rows = pickRows.Where(r => letter == null || LetterKey(r.member.DisplayName) == letter).ToList();
        // An empty filter leaves the grid cleared and shows no rows.
        if (rows.Count == 0) return;

        // Rows fill the first column and then the second, with the first column taking the odd one
        // out. For example, 5 rows gives perCol 3: the first column holds rows 0–2 and the second
        // holds rows 3–4.
        var perCol =  (rows.Count + 1) / 2;

        for (int i = 0; i < perCol; i++)
            AvailableCrewList.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        
        // Column is i / perCol and row is i % perCol, so the layout stays at two columns at most.
        for (int i = 0; i < rows.Count; i++)
            AvailableCrewList.Add(rows[i].row, i / perCol, i % perCol);
    }

    /// <summary>First letter of a name for the A–Z strip, "#" for anything non-alphabetic.</summary>
    private static string LetterKey(string name)
    {
        // Leading spaces are skipped. For example, " zoe" gives "Z", while "2nd mate" or an empty
        // name gives "#".
        var s = (name ?? "").TrimStart();
        if (s.Length == 0) return "#";
        var c = char.ToUpperInvariant(s[0]);
        return char.IsLetter(c) ? c.ToString() : "#";
    }

    /// <summary>
    /// Build the A–Z filter strip over the pickable rows — only once the list is long
    /// enough to need it; under that it stays hidden and every row shows. Letters
    /// with nobody starting on them simply aren't offered, so the strip never suggests
    /// a filter that can't match. "#" covers non-alphabetic starts.
    /// </summary>
    private void BuildAlphaStrip(List<CrewMember> available)
    {
        // With 12 or fewer people the strip stays hidden and the whole list shows; 13 or more
        // brings the strip up.
        if (available.Count <= AlphaStripThreshold) return;

        AddAlphaChip("All", null);
        // Ordinal sort places "#" before "A". Only letters that someone's name actually starts
        // with get a chip.
        foreach (var letter in available.Select(c => LetterKey(c.DisplayName)).Distinct().OrderBy(l => l, StringComparer.Ordinal))
            AddAlphaChip(letter, letter);

        // The strip starts on "All", matching the unfiltered grid laid out just before it.
        ApplyPickLetter(null);
        AvailableAlphaStrip.IsVisible = true;
    }

    private void AddAlphaChip(string text, string letter)
    {
        var chip = new Label
        {
            Text = text,
            FontSize = AppFonts.Size("FontSizeCaption"),
            Padding = new Thickness(6, 2),
            VerticalOptions = LayoutOptions.Center,
        };

        var tap = new TapGestureRecognizer();
        // Each chip captures its own letter, and the "All" chip captures null, meaning no filter.
        tap.Tapped += (_, _) => ApplyPickLetter(letter);
        chip.GestureRecognizers.Add(tap);

        alphaChips.Add((chip, letter));
        AvailableAlphaStrip.Children.Add(chip);
    }
}
