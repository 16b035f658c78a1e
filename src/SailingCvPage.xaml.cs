namespace SyneVan;

// The crew member's personal page on the Sailing CV: a little bio, a list of
// qualifications, and a place to note boats and races that don't live on this
// phone (sailing with friends on someone else's boat, or a race before the app).
// The CV pulls in races this crew member sailed on the boat too.
public partial class SailingCvPage : ContentPage
{
	readonly CrewMember member;
	// Set while we're filling in a race to edit a previous entry.
	Guid? editingId;
	// Where the add/edit form sits in the page when it isn't tucked in under a race
	// being edited.
	int _raceFormHomeIndex;
	readonly bool _fromTheirPhone;

	// A CV that can't be changed from here: someone else's, either because this
	// phone is read-only or because it's their own copy sent from their phone.
	bool viewOnly;

	// The race filter. AllTypes / AllYears / AllBoats are the pickers' first entries
	// ("no filter").
	const string AllTypes = "All race types";
	const string AllYears = "All years";
	const string AllBoats = "All boats";
	// Stands in for a blank race type in the filter picker, so races with no type
	// recorded are still reachable (and countable).
	const string NoType = "Type not recorded";
	// Set while the filter's options are being rebuilt, so the resulting selection
	// changes don't come back around as filter changes.
	bool _populatingFilters;

	const int CompactWhenMaxChars = 35;
	const double LongRaceThresholdNm = 500d;
	const string VariousRaceName = "Various";
	const int MinPodiumFleet = 5;

	// The card shown for each manual race, so the edit form can sit beneath it.
	readonly Dictionary<Guid, View> manualRaceRowViews = new();

	public SailingCvPage(CrewMember member)
	{
		InitializeComponent();
		this.member = member;
		// When a copy sent from their phone exists it replaces the passed-in member for the life
		// of the page, and the flag makes the CV view-only unless it is this phone's own crew
		// member.
		if (CrewCvs.TryOverlay(member, out var overlaid))
		{
			this.member = overlaid;
			_fromTheirPhone = true;
		}
		FloatingAdd.Attach(this, ShowRaceFormButton, RaceFormFrame);
		// Captured once here, while the form is still in its place from the XAML; later moves put
		// it back at this index.
		_raceFormHomeIndex = RootStack.Children.IndexOf(RaceFormFrame);
	}

	protected override void OnAppearing()
	{
		base.OnAppearing();
		Build();
	}

	// Races from the boat's archive this crew member sailed on, minus the ones
	// they've hidden, newest first.
	System.Collections.Generic.List<RaceArchiveEntry> MyRaces() => FileManager.LoadRaceArchive()
		.Where(Sailed)
		.Where(r => !(member.HiddenArchiveRaceIds ?? new()).Contains(r.Id))
		.OrderByDescending(r => r.StartedAt)
		.ToList();

	// Whether the race's crew list names this crew member: by identity when it's
	// stamped, else by the name as it was written.
	bool Sailed(RaceArchiveEntry r)
	{
		var ids = r.CrewIds;
		// A race stamped with any crew ids is matched by identity only, so its names are never
		// consulted; names matter only for races logged without ids.
		return ids is { Count: > 0 } ? r.CrewIds.Contains(member.Id) : r.CrewNames.Any(NameMatches);
	}

	bool NameMatches(string archived)
	{
		archived = (archived ?? "").Trim();
		// Names match trimmed and case-insensitively: " jo smith " matches a display name of "Jo
		// Smith".
		if (string.Equals(archived, member.DisplayName, StringComparison.OrdinalIgnoreCase))
			return true;
		// The bare first name counts only when no surname is set, so "Jo" cannot claim races for
		// "Jo Smith".
		return string.IsNullOrWhiteSpace(member.Surname)
			&& string.Equals(archived, member.Name, StringComparison.OrdinalIgnoreCase);
	}

	// Everything on the page is rebuilt from the stored CrewMember each time it
	// appears, so the container children are just display.
	void Build()
	{
		// The phone's own crew member is never view-only, even when read-only mode is on or an
		// overlaid copy is showing.
		viewOnly = (member.Id != AppSettings.MyCrewId
			&& (CrewReadOnly.IsReadOnly || _fromTheirPhone));

		NameLabel.Text = string.IsNullOrWhiteSpace(member.DisplayName) ? "Crew member" : member.DisplayName;
		RolesLabel.Text = string.IsNullOrWhiteSpace(member.RolesString) ? "No roles set" : member.RolesString;

		BioEditor.Text = member.Bio;
		SetBioOpen(false);
		RefreshQualifications();
		var archivedRaces = MyRaces();
		var manualRaces = member.ManualRaces ?? new();
		BuildSummaryRows(archivedRaces, manualRaces);
		PopulatePickers(manualRaces);
		// The boat's own log and the manual list are both "races" to the crew member,
		// so they share one list with the same edit and delete controls.
		var combined = CombinedRows();
		PopulateFilters(combined);
		BuildRacesListView(Filtered(combined), combined.Count);
		// Sharing needs at least one race or a bio; an empty CV has nothing to send.
		ShareButton.IsEnabled = combined.Count > 0 || !string.IsNullOrWhiteSpace(member.Bio);
		ApplyViewOnly();
	}

	// On a read-only CV, hide the edit controls, show the bio and qualification cards
	// only when there's something in them, and explain why nothing can be changed.
	void ApplyViewOnly()
	{
		bool hasBio = !string.IsNullOrWhiteSpace(member.Bio);
		bool hasQuals = member.Qualifications is { Count: > 0 };
		// Editable CVs always show both cards so they can be filled in; read-only ones hide empty
		// ones.
		AboutCard.IsVisible = !viewOnly || hasBio;
		QualificationsCard.IsVisible = !viewOnly || hasQuals;
		AddQualificationButton.IsVisible = !viewOnly;

		// The race form stays open only if it was open and editing is allowed.
		SetRaceFormOpen(RaceFormFrame.IsVisible && !viewOnly);
		ViewOnlyNote.IsVisible = viewOnly;
		if (!viewOnly)
			return;

		var name = string.IsNullOrWhiteSpace(member.Name) ? "this crew member" : member.Name.Trim();
		ViewOnlyNote.Text = _fromTheirPhone
			? $"This is {name}'s CV as it is on their own phone, so it can't be changed here. It updates whenever their phone is online or syncs with the host phone over the same WiFi."
			: (hasBio || hasQuals)
				? $"You're looking at someone else's CV, so it can't be changed here."
				: $"You're looking at someone else's CV, so it can't be changed here. It shows the races sailed on this boat; anything {name} writes about themselves appears here once their own phone has sent it.";
	}

	// Race entries, one outlined card per race: heading with edit/delete, then the
	// details. It takes whatever rows it's given, being the one list both the boat's
	// log and the manual list draw on.
	void BuildRacesListView(System.Collections.Generic.List<SailingRaceRow> rows, int allCount)
	{
		RacesList.Children.Clear();
		// The rows get rebuilt here, and the form with them; leaving a stale view
		// here would point a carried-over edit at a row that isn't showing.
		manualRaceRowViews.Clear();
		NoRacesLabel.IsVisible = allCount == 0;
		FilterButton.IsVisible = allCount > 0;

		// The count line shows only when filtering hides something, e.g. 3 matches of 10 gives
		// "Showing 3 of 10 races."; an empty text hides the label.
		FilterCountLabel.Text = rows.Count == allCount ? ""
			: rows.Count == 0 ? $"No races match (of {allCount})."
			: $"Showing {rows.Count} of {allCount} races.";
		FilterCountLabel.IsVisible = FilterCountLabel.Text.Length > 0;

		foreach (var row in rows)
		{
			var view = BuildRaceRowView(row);
			RacesList.Children.Add(view);
			// Only manual races are mapped, so the form moves beside manual rows only; with an
			// archive race it stays at its home index.
			if (row.IsManual)
				manualRaceRowViews[row.Id] = view;
		}
		// The form is placed after the rows are rebuilt, so it can find the fresh view of the race
		// being edited.
		RelocateRaceForm();
	}

	// The race type as the picker shows it: a blank one becomes "Type not recorded",
	// so those races can be filtered to.
	static string TypeLabel(string type) => type.Length == 0 ? NoType : type;

	// Rebuild each picker's options from the races on show, keeping the current pick
	// by value when it survives the rebuild.
	void PopulateFilters(System.Collections.Generic.List<SailingRaceRow> rows)
	{
		void Fill(Picker picker, string all, IEnumerable<string> options)
		{
			var current = picker.SelectedItem as string;
			var items = new List<string> { all };
			items.AddRange(options);
			picker.ItemsSource = items;
			// Setting ItemsSource and SelectedIndex raises selection changes, which the caller's
			// flag suppresses. A pick that no longer exists among the options falls back to index
			// 0, "no filter".
			picker.SelectedIndex = current != null && items.Contains(current) ? items.IndexOf(current) : 0;
		}

		// The try/finally clears the flag even if building an option list throws, so filter
		// changes are not left ignored for good.
		_populatingFilters = true;
		try
		{
			// Races with no type recorded sort last.
			Fill(FilterTypePicker, AllTypes,
				rows.Select(r => TypeLabel(r.Type))
					.Distinct()
					.OrderBy(t => t == NoType)
					.ThenBy(t => t));
			Fill(FilterYearPicker, AllYears,
				rows.Where(r => r.Year > 0).Select(r => r.Year).Distinct().OrderByDescending(y => y).Select(y => y.ToString()));
			Fill(FilterBoatPicker, AllBoats,
				rows.Select(r => r.Boat).Where(b => b.Length > 0).Distinct(StringComparer.OrdinalIgnoreCase).OrderBy(b => b, StringComparer.OrdinalIgnoreCase));
		}
		finally
		{
			_populatingFilters = false;
		}
	}

	// What shows, given the filter panel and the podium switch.
	List<SailingRaceRow> Filtered(System.Collections.Generic.List<SailingRaceRow> rows)
	{
		// Picker and switch values only count while the panel is open; a closed panel shows every
		// row.
		if (!FilterPanel.IsVisible) return rows;

		var type = FilterTypePicker.SelectedItem as string;
		var year = FilterYearPicker.SelectedItem as string;
		var boat = FilterBoatPicker.SelectedItem as string;
		// A null selection is treated as no filter. Year is compared as text against the picker's
		// own ToString output.
		return rows.Where(r => type is null or AllTypes || TypeLabel(r.Type) == type)
			.Where(r => year is null or AllYears || r.Year.ToString() == year)
			.Where(r => boat is null or AllBoats || string.Equals(r.Boat, boat, StringComparison.OrdinalIgnoreCase))
			.Where(r => !FilterPodiumSwitch.IsToggled || r.IsHighlighted)
			.ToList();
	}

	void OnFilterClicked(object sender, EventArgs e)
	{
		var open = !FilterPanel.IsVisible;
		// Closing the panel puts everything back.
		if (!open)
		{
			// The four resets would each fire OnFilterChanged; the flag holds them off so the list
			// is rebuilt once, below.
			_populatingFilters = true;
			FilterTypePicker.SelectedIndex = 0;
			FilterYearPicker.SelectedIndex = 0;
			FilterBoatPicker.SelectedIndex = 0;
			FilterPodiumSwitch.IsToggled = false;
			_populatingFilters = false;
		}

		FilterPanel.IsVisible = open;
		FilterButton.Text = open ? "Hide filter" : "Filter";
		var rows = CombinedRows();
		BuildRacesListView(Filtered(rows), rows.Count);
	}

	void OnFilterChanged(object sender, EventArgs e)
	{
		if (_populatingFilters) return;
		try
		{
			var rows = CombinedRows();
			BuildRacesListView(Filtered(rows), rows.Count);
		}
		catch (Exception ex)
		{
			// A failure here is logged rather than allowed to escape the picker's event handler.
			CrashLog.Record("CV race filter", ex);
		}
	}

	View BuildRaceRowView(SailingRaceRow row)
	{
		var name = new Label
		{
			Text = row.Name,
			FontFamily = "OpenSansSemibold",
			FontSize = AppFonts.Size("FontSizeBody")
		};
		// Highlighted races read as achievements, not just another row: amber.
		name.SetDynamicResource(Label.TextColorProperty, row.IsHighlighted ? "BrandAmber" : "BrandOffWhite");
		// The label wraps rather than clips.
		var when = new Label { Text = row.When, Style = (Style)Microsoft.Maui.Controls.Application.Current.Resources["Caption"], LineBreakMode = LineBreakMode.WordWrap };
		Label? result = null;
		if (row.HasResult)
		{
			result = new Label { Text = row.Result, FontFamily = "OpenSansSemibold", FontSize = AppFonts.Size("FontSizeLabel") };
			result.SetDynamicResource(Label.TextColorProperty, "BrandAqua");
		}

		var edit = new Button { Text = "Edit", Style = (Style)Microsoft.Maui.Controls.Application.Current.Resources["SecondaryButton"], FontSize = AppFonts.Size("FontSizeLabel"), Padding = new Thickness(10, 6), HeightRequest = 36, MinimumHeightRequest = 36 };
		var del = new Button { Text = "Delete", Style = (Style)Microsoft.Maui.Controls.Application.Current.Resources["DangerButton"], FontSize = AppFonts.Size("FontSizeLabel"), Padding = new Thickness(10, 6), HeightRequest = 36, MinimumHeightRequest = 36 };
		if (row.IsManual)
		{
			edit.Clicked += (_, _) => EditManualRace(row.Id);
			del.Clicked += async (_, _) => await DeleteManualRace(row.Id);
		}
		else
		{
			edit.Clicked += async (_, _) => await EditArchiveRace(row.Id);
			del.Clicked += async (_, _) => await DeleteArchiveRace(row.Id, row.Name);
		}

		// Edit and delete sit beside the heading; a read-only CV gets neither.
		var headerStack = new HorizontalStackLayout { Spacing = 8, VerticalOptions = LayoutOptions.Start };
		if (!viewOnly)
		{
			headerStack.Children.Add(IconDecor.OnButton(edit, MenuIcon.Pencil, "BrandOffWhite", 15));
			headerStack.Children.Add(IconDecor.OnButton(del, MenuIcon.Trash, "White", 15));
		}

		// A short date stays under the name; a long one moves to the second row,
		// which spans the full width.
		bool whenFits = !string.IsNullOrWhiteSpace(row.When);
		// More than 35 characters counts as long: a 36-character date moves to the full-width
		// second row, a 35-character one stays under the name.
		bool longRace = whenFits && row.When.Length > CompactWhenMaxChars;
		var secondRow = new VerticalStackLayout { Spacing = 4 };
		if (longRace) secondRow.Children.Add(when);
		if (result is not null) secondRow.Children.Add(result);
		bool hasSecondRow = secondRow.Children.Count > 0;

		var header = new Grid
		{
			ColumnSpacing = 8,
			RowSpacing = 4
		};
		header.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));
		if (!viewOnly)
			header.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Auto));
		header.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
		if (hasSecondRow) header.RowDefinitions.Add(new RowDefinition(GridLength.Auto));

		var titleStack = new VerticalStackLayout { Spacing = 4 };
		titleStack.Children.Add(name);
		if (whenFits && !longRace) titleStack.Children.Add(when);
		header.Add(titleStack, 0, 0);
		if (!viewOnly)
			header.Add(headerStack, 1, 0);

		if (hasSecondRow)
		{
			header.Add(secondRow, 0, 1);
			// Spans the buttons' column too when there is one; with a single column a span of 2
			// would reach past the grid.
			Grid.SetColumnSpan(secondRow, viewOnly ? 1 : 2);
		}

		var frame = new Frame
		{
			Padding = 12,
			HasShadow = false,
			CornerRadius = 10,
			Content = header
		};
		frame.SetDynamicResource(Microsoft.Maui.Controls.Frame.BorderColorProperty, "BrandStroke");
		frame.SetDynamicResource(VisualElement.BackgroundColorProperty, "BrandSurface");
		return frame;
	}

	// The add/edit form rides along beside whichever race is being edited, so the
	// race it's editing is in view while it's being re-typed; otherwise it's back
	// at its home in the page.
	void RelocateRaceForm()
	{
		// Removed from both possible parents first so the form is never a child of two layouts;
		// removing from a parent that doesn't hold it has no effect.
		RootStack.Children.Remove(RaceFormFrame);
		RacesList.Children.Remove(RaceFormFrame);
		if (editingId is { } id && manualRaceRowViews.TryGetValue(id, out var row))
		{
			var index = RacesList.Children.IndexOf(row);
			// Inserted directly after the edited race's card, so it sits just beneath it.
			RacesList.Children.Insert(index + 1, RaceFormFrame);
		}
		else
		{
			// Back at the index recorded in the constructor, its original spot in the page.
			RootStack.Children.Insert(_raceFormHomeIndex, RaceFormFrame);
		}
	}
}
