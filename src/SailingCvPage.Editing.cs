using System.Text.RegularExpressions;

namespace SyneVan;

public partial class SailingCvPage : ContentPage
{
	// The shared portion of the resume: every archived race from MyRaces and
	// every manual entry. Ordering is by year (newest first). Within a year,
	// every long race comes first, longest first. Then the remaining races
	// follow by average placing, best first, with races that have no placing
	// last. Newer dates break ties. Results print as "Nth overall of M" and
	// "Nth in class of M".
	private List<SailingRaceRow> CombinedRows()
	{
		var archive = MyRaces()
			.Select(r => new CvRaceSortRow {
				DateKey     = r.StartedAt,
				YearKey     = r.StartedAt.Year,
				DistanceNm  = r.RaceDistanceNm,
				AvgPercentile = AveragePercentile(r.ResultOverallPosition, r.ResultOverallFleet, r.ResultClassPosition, r.ResultClassFleet),
				Row = new SailingRaceRow
                {
                    Id            = r.Id,
                    Name          = string.IsNullOrWhiteSpace(r.Name) ? "(unnamed race)" : r.Name,
                    When          = BuildWhen(r),
                    Result        = BuildResult(r),
                    IsHighlighted = IsArchivePodium(r),
                    Type          = CourseTypes.Normalise(r.CourseType),
                    Year          = r.StartedAt.Year,
                    Boat          = (AppSettings.BoatName ?? "").Trim(),
                },
			});

        var manual = (member.ManualRaces ?? new())
			.Select(m => new CvRaceSortRow {
				DateKey    = m.Year > 0 && m.Year <= DateTime.MaxValue.Year ? new DateTime(m.Year, 12, 31) : DateTime.MinValue,
				YearKey    = m.Year > 0 ? m.Year : int.MinValue,
				DistanceNm = m.LengthNm,
				AvgPercentile = AveragePercentile(m.ResultOverallPosition, m.ResultOverallFleet, m.ResultClassPosition, m.ResultClassFleet),
				Row = new SailingRaceRow
                {
                    Id            = m.Id,
                    IsManual      = true,
                    Name          = string.IsNullOrWhiteSpace(m.Name) ? "(unnamed race)" : m.Name,
                    When          = BuildManualWhen(m),
                    Result        = BuildManualResult(m),
                    IsHighlighted = IsManualPodium(m),
                    Year          = m.Year,
                    Boat          = (m.Boat ?? "").Trim(),
                },
			});

        //order by year, descending
		return archive.Concat(manual)
			.OrderByDescending(x => x.YearKey)      // 1) year, newest first
			.ThenByDescending(x => x.DistanceNm > LongRaceThresholdNm)       // 2) long races before the rest
			.ThenByDescending(x => x.DistanceNm > LongRaceThresholdNm ? x.DistanceNm : 0)        // longest first
            .ThenBy(x => x.DistanceNm > LongRaceThresholdNm ? 0 : x.AvgPercentile.GetValueOrDefault(double.MaxValue))  // best placing first, unplaced last
			.ThenByDescending(x => x.DateKey)       // newest date breaks ties
			.Select(x => x.Row)
			.ToList();
	}

	// Mean of the overall and class placing fractions (position / fleet).
	// It runs from near 0.0 (won it) to 1.0 (bottom of the fleet). When only
	// one of them is known, that one is used. When neither is known, the
	// result is null.
	private static double? AveragePercentile(int overallPos, int overallFleet, int classPos, int classFleet)
	{
		// Each fraction needs both numbers above zero. For example, 2nd of 14 gives about 0.143
		// and 1st of 5 gives 0.2, so the mean below is about 0.171.
		double? o = overallPos > 0 && overallFleet > 0 ? (double)overallPos / overallFleet : null;
		double? c = classPos > 0 && classFleet > 0 ? (double)classPos / classFleet : null;

		if (o == null) return c;
		if (c == null) return o;

		return (o.Value + c.Value) / 2.0;
	}

	private static bool IsVarious(string name) =>
		string.Equals((name ?? "").Trim(), VariousRaceName, StringComparison.OrdinalIgnoreCase);

	// A manual entry counts as itself plus its "and N others" addenda.
	private static int EffectiveCount(ManualRace m) => 1 + Math.Max(0, m.Count);

	// The values come from the manual history and the known sources. They are
	// made distinct and sorted A-Z, and "New…" is added at the end. Boat type
	// also offers the boat this app is configured for. Selections are read
	// from the controls at Add (PickedValue), not off these lists, so a
	// repopulation reverting the selection stays harmless.
	private void PopulatePickers(List<ManualRace> manual)
    {
        var all = FileManager.LoadCompetitors();
        
		// Race names combine the manual history, the race archive and the seed list.
		// Case-insensitive distinct keeps one spelling of each name.
		RaceNamePicker.ItemsSource = WithNewOption(DistinctNonEmpty(manual.Select(m => m.Name).Concat(FileManager.LoadRaceArchive().Select(r => r.Name)).Concat(SeedRaceNames)));
        RaceBoatPicker.ItemsSource = WithNewOption(DistinctNonEmpty(manual.Select(m => m.Boat)));
		RaceBoatTypePicker.ItemsSource = WithNewOption(DistinctNonEmpty(manual.Select(m => m.BoatType).Concat(all.Select(c => c.BoatType)).Append(AppSettings.BoatType)));
        RaceRolePicker.ItemsSource = WithNewOption(DistinctNonEmpty(manual.Select(m => m.Role).Concat(WatchSystemConfig.LoadFromPreferences().CrewRoleOptions())));
	}

	/// <summary>
	/// Null and whitespace-only values drop out after trimming. The first spelling met wins among
	/// case variants, and the result is sorted without regard to case.
	/// </summary>
	private static List<string> DistinctNonEmpty(IEnumerable<string> values) =>
		values
			.Select(v => (v ?? "").Trim())
			.Where(v => v.Length > 0)
			.Distinct(StringComparer.OrdinalIgnoreCase)
			.OrderBy(v => v, StringComparer.OrdinalIgnoreCase)
			.ToList();

	/// <summary>
	/// "New…" always sits last, and HandlePickAsync relies on that when it inserts a typed value.
	/// </summary>
	private const string NewOption = "New…";

	private static List<string> WithNewOption(List<string> values) =>
		new(values) { NewOption };

	// The last real selection of each picker. A cancelled "New…" reverts to it.
	private readonly Dictionary<Picker, string?> lastPicked = new();

	private async void OnRaceNamePicked(object sender, EventArgs e) =>
		await HandlePickAsync(RaceNamePicker, "New race", "Name of the race:", "e.g. Rolex Fastnet Race");

	private async void OnRaceBoatPicked(object sender, EventArgs e) =>
		await HandlePickAsync(RaceBoatPicker, "New boat", "Name of the boat:", "e.g. Wild Goose");

	private async void OnRaceBoatTypePicked(object sender, EventArgs e) =>
		await HandlePickAsync(RaceBoatTypePicker, "New boat type", "Boat type / class:", "e.g. J/122");

	private async void OnRaceRolePicked(object sender, EventArgs e) =>
		await HandlePickAsync(RaceRolePicker, "New role", "Role on board:", "e.g. Mast");

	// Real entries are simply remembered. "New…" takes a typed value, slots
	// it into the list ahead of "New…", and selects it.
	// The SelectedIndexChanged fires again for that selection — harmless.
	private async Task HandlePickAsync(Picker picker, string title, string message, string placeholder)
	{
		var chosen = picker.SelectedItem as string;
		// Any real entry, including null after a reset, is simply remembered as the last pick.
		if (chosen != NewOption)
		{
			lastPicked[picker] = chosen;
			return;
		}

		var typed = await Dialogs.ShowPrompt(this, title, message, "Add", "Cancel", placeholder);

        typed = AutoCapitalize.CapitalizeWords(typed?.Trim());

        if (!string.IsNullOrWhiteSpace(typed) &&
            picker.ItemsSource is IEnumerable<string> current &&
            !current.Contains(typed, StringComparer.OrdinalIgnoreCase))
        {
            var updated = current.ToList();
            // The typed value goes just before the last item, which is "New…". Math.Max keeps the
            // index at 0 if the list were ever empty.
            updated.Insert(Math.Max(0, updated.Count - 1), typed);
            picker.ItemsSource = updated;
        }

        lastPicked.TryGetValue(picker, out var before);

        // A cancelled or blank prompt puts back the last real pick. That is null when the picker
        // has never had one, which clears the selection.
        picker.SelectedItem = string.IsNullOrWhiteSpace(typed) ? before : typed;
        // This is recorded after the assignment so a later cancel reverts to the value just typed,
        // not to an older one.
        lastPicked[picker] = picker.SelectedItem as string;
	}

	// "2026 · Wild Goose · J/122 · Mast · 180 nm · 2 other races not specifically listed"
	private static string BuildManualWhen(ManualRace m)
	{
		var parts = new List<string>();
		if (m.Year > 0) parts.Add(m.Year.ToString());
		if (!string.IsNullOrWhiteSpace(m.Boat)) parts.Add(m.Boat.Trim());
		if (!string.IsNullOrWhiteSpace(m.BoatType)) parts.Add(m.BoatType.Trim());
		if (!string.IsNullOrWhiteSpace(m.Role)) parts.Add(m.Role.Trim());
		if (m.LengthNm > 0) parts.Add($"{m.LengthNm} nm");
		if (m.Count > 0) parts.Add($"{m.Count} other races not specifically listed");
		return string.Join(" · ", parts);
	}

	// The breakdown — "2nd overall of 14 · 1st in class of 5". The
	// numeric fields take precedence, and free-text results are the fallback.
	private static string BuildManualResult(ManualRace m)
	{
		// When numbers exist, a segment appears only for a position above zero, and " of M" only
		// when the fleet is known too.
		if (m.HasNumericResult)
		{
			var segs = new List<string>();
			if (m.ResultOverallPosition > 0)
				segs.Add(Ordinal(m.ResultOverallPosition) + " overall" + (m.ResultOverallFleet > 0 ? $" of {m.ResultOverallFleet}" : ""));
			if (m.ResultClassPosition > 0)
				segs.Add(Ordinal(m.ResultClassPosition) + " in class" + (m.ResultClassFleet > 0 ? $" of {m.ResultClassFleet}" : ""));
			return string.Join(" · ", segs);
		}

		var overall = (m.ResultOverall ?? "").Trim();
		var cls = (m.ResultClass ?? "").Trim();
		// When neither split field has text, the older single Result is shown as it is.
		if (overall.Length == 0 && cls.Length == 0)
			return (m.Result ?? "").Trim();
		var parts = new List<string>();
		if (overall.Length > 0) parts.Add(overall + " overall");
		if (cls.Length > 0) parts.Add(cls + " in class");
		return string.Join(" · ", parts);
	}

	// Blank, non-numeric or non-positive text reads as 0 ("unknown").
	private static int ParseInt(string? text) =>
		int.TryParse((text ?? "").Trim(), out var n) && n > 0 ? n : 0;

	// The stored ordinal if there is one, else whatever leads a legacy
	// free-text result ("2nd" from "2nd of 14 overall") — blank for
	// "Unknown" and unparseable free text, which just never wins a podium.
	private static string NumberOrBlank(int stored, int recovered)
	{
		// A stored value above zero wins, then the recovered one. Zero from both shows as a blank
		// field.
		int n = stored > 0 ? stored : recovered;
		return n > 0 ? n.ToString() : "";
	}

	/// <summary>
	/// This returns the first value that is not blank, or "" when all are blank. A legacy overall
	/// result is taken from ResultOverall before the older single Result.
	/// </summary>
	private static string FirstNonEmpty(params string?[] values)
	{
		foreach (var v in values)
			if (!string.IsNullOrWhiteSpace(v)) return v!;
		return "";
	}

	/// <summary>
	/// Leading whitespace is skipped before reading digits.
	/// </summary>
	private static int PositionFromText(string? s)
	{
		s = (s ?? "").TrimStart();

		int i = 0;
		while (i < s.Length && char.IsDigit(s[i])) i++;
		// The leading run of digits is the position, so "2nd of 14" gives 2 and text that starts
		// with no digit gives 0.
		return i > 0 && int.TryParse(s[..i], out var n) ? n : 0;
	}

	private static int FleetFromText(string? s)
	{
		if (string.IsNullOrWhiteSpace(s)) return 0;
		// The first number after a standalone "of" or a slash is the fleet, so "2nd of 14" gives
		// 14 and "3/12" gives 12.
		var m = Regex.Match(s, @"(?:\bof\b|/)\s*(\d+)", RegexOptions.IgnoreCase);
		return m.Success && int.TryParse(m.Groups[1].Value, out var n) ? n : 0;
	}

	// Writes the member back into the known-crew list, adding them when
	// missing. When it is the user's own profile, the CV is sent soon after.
	private void Persist()
	{
		var known = FileManager.LoadAllKnownCrew();
		// Only the CV fields are copied onto the stored crew record, so its other fields stay as
		// they were on disk.
		var held = known.FirstOrDefault(c => c.Id == member.Id);
		if (held != null)
		{
			held.Bio = member.Bio;
			held.ManualRaces = member.ManualRaces;
			held.HiddenArchiveRaceIds = member.HiddenArchiveRaceIds;
			held.Qualifications = member.Qualifications;
		}
		else
		{
			// A member not yet known is stored whole.
			known.Add(member);
		}
		FileManager.SaveAllKnownCrew(known);

		// The CV is sent only for the user's own profile; editing another crew member's CV just
		// saves it.
		if (AppSettings.MyCrewId == member.Id)
			BoatCvService.SendOwnSoon();
	}

	// Shows EXACTLY one of display/edit. While browsing, it shows the saved
	// text, or an "add" prompt when there is none and the page is editable.
	// While editing, it shows the raw editor. It never shows both. Used by
	// load, save and cancel alike.
	private void SetBioOpen(bool open)
	{
		BioEditor.IsVisible         = open;
		BioEditButtons.IsVisible    = open;
		BioLabel.IsVisible          = !open;
		// The edit button shows only while not editing and only on an editable page.
		EditBioButton.IsVisible     = !open && !viewOnly;

		var saved = (member.Bio ?? "").Trim();
		EditBioButton.Text = saved.Length > 0 ? "Edit about" : "Add about";
		BioLabel.Text = saved.Length > 0
			? saved
			: viewOnly ? "" : $"Nothing written yet — tap {EditBioButton.Text} to write a few lines about your sailing.";
	}

	// Into the raw editor holding the saved text.
	private void OnEditBioClicked(object sender, EventArgs e)
	{
		BioEditor.Text = member.Bio;

		SetBioOpen(true);
	}

	private void OnCancelBioClicked(object sender, EventArgs e)
	{
		// Discards typed changes so the next open starts from the saved text.
		BioEditor.Text = member.Bio;

		SetBioOpen(false);
	}

	private async void OnSaveBioClicked(object sender, EventArgs e)
	{
		// The about text is stored trimmed, so the Length check below treats whitespace-only as
		// empty.
		member.Bio = (BioEditor.Text ?? "").Trim();

		Persist();

		SetBioOpen(false);
		// Sharing is possible once there is a race or an about text.
		ShareButton.IsEnabled = CombinedRows().Count > 0 || member.Bio.Length > 0;
		await Dialogs.ShowAlert(this, "Saved", "Your about section is updated.", "OK");
	}

	// ----- Qualifications ----------------------------------------------

	private void RefreshQualifications()
	{
		QualificationsList.Children.Clear();

		// A null list reads as empty, so the "no qualifications" label shows.
		var quals = member.Qualifications ?? new();
		NoQualificationsLabel.IsVisible = quals.Count == 0;

		foreach (var q in quals)
		{
			var label = new Label { Text = q, VerticalOptions = LayoutOptions.Center, LineBreakMode = LineBreakMode.WordWrap };

			// Viewers get plain labels with no remove buttons.
			if (viewOnly)
			{
				QualificationsList.Children.Add(label);
				continue;
			}

			// Each qualification sits next to a remove button on its own.
			var remove = new Button { Text = "✕" };
			remove.WidthRequest = 36;
			remove.Padding = new Thickness(0);
			remove.Style = (Style)Application.Current?.Resources["SecondaryButton"];
			remove.Clicked += (_, _) =>
			{
				var qualifications = member.Qualifications;
				// q is the loop's own value captured for this button, so the click removes exactly
				// that text. The comparison is ordinal, so it matches only identical spellings.
				qualifications?.RemoveAll(name => string.Equals(name, q, StringComparison.Ordinal));
				Persist();
				RefreshQualifications();
			};

			var row = new Grid
			{
				ColumnDefinitions = { new ColumnDefinition(GridLength.Star), new ColumnDefinition(GridLength.Auto) },
				ColumnSpacing = 8,
			};
			row.Add(label, 0, 0);
			row.Add(remove, 1, 0);

			QualificationsList.Children.Add(row);
		}
	}

	private async void OnAddQualificationClicked(object sender, EventArgs e)
	{
		var existing = member.Qualifications ?? new List<string>();
		var choices = CrewQualifications.All.Where(q => !existing.Any(x => string.Equals(x, q, StringComparison.OrdinalIgnoreCase))).ToArray();
		var pick = await Dialogs.ShowSheet(this, "Add a qualification", "Cancel", null, choices.Append("Other…").ToArray());
		// Both an empty pick and the Cancel caption end the add.
		if (string.IsNullOrWhiteSpace(pick) || pick == "Cancel") return;

		string toAdd;
		if (pick == "Other…")
		{
			var typed = await Dialogs.ShowPrompt(this, "New qualification", "Name:", "Add", "Cancel");
			toAdd = typed?.Trim() ?? "";
			if (string.IsNullOrWhiteSpace(toAdd)) return;
		}
		else
		{
			toAdd = pick;
		}

		// The list is created only when something is about to be added.
		member.Qualifications ??= new List<string>();
		// Duplicates are refused ignoring case, matching how the choice list above filters
		// existing entries.
		if (!member.Qualifications.Any(q => string.Equals(q, toAdd, StringComparison.OrdinalIgnoreCase)))
			member.Qualifications.Add(toAdd);

		Persist();
		RefreshQualifications();
	}
	/// <summary>
	/// "New…" and a missing selection both read as "".
	/// </summary>
	private static string PickedValue(Picker picker) =>
		picker.SelectedItem is string s && s != NewOption ? s : "";

	// Adds the manual race, or updates the one being edited. Blank or
	// non-numeric numbers read as 0 ("unknown"). Without a race name it only
	// asks for one.
	private async void OnAddManualRaceClicked(object sender, EventArgs e)
	{
		var name = AutoCapitalize.CapitalizeWords(PickedValue(RaceNamePicker));

		if (string.IsNullOrWhiteSpace(name))
		{
            await Dialogs.ShowAlert(this, "Race name needed", "Pick or type the race name to add it.", "OK");
			return;
		}

		// When parsing fails, TryParse leaves 0, which is the "unknown" year, length or count.
		int.TryParse((RaceYearEntry.Text ?? "").Trim(), out var year);
		int.TryParse((RaceLengthEntry.Text ?? "").Trim(), out var length);
		int.TryParse((RaceCountEntry.Text ?? "").Trim(), out var count);
        
        // A "Various" entry, matched by name ignoring case and surrounding spaces, stands for
        // several races and so needs a count above zero.
        if (IsVarious(name) && count <= 0)
        {
            await Dialogs.ShowAlert(this, "Race count needed", "A \"Various\" entry stands for several races — enter how many in Race count.", "OK");
            return;
        }
        
		member.ManualRaces ??= new List<ManualRace>();
		// If editingId no longer matches a stored row, the fall-through adds a new entry rather
		// than losing the input.
		var row = editingId is Guid id
			? member.ManualRaces.FirstOrDefault(m => m.Id == id)
			: null;
		if (row != null)
		{
			row.Name = name;
			row.Year = year;
			row.LengthNm = length;
			row.Count = count;
			row.Boat = PickedValue(RaceBoatPicker);
			row.BoatType = PickedValue(RaceBoatTypePicker);
			row.Role = PickedValue(RaceRolePicker);
			row.ResultOverallPosition = ParseInt(RaceOverallPosEntry.Text);
			row.ResultOverallFleet = ParseInt(RaceOverallFleetEntry.Text);
			row.ResultClassPosition = ParseInt(RaceClassPosEntry.Text);
			row.ResultClassFleet = ParseInt(RaceClassFleetEntry.Text);

			// Clearing the free-text results leaves the numeric fields as the only source for this
			// row, so its display and its reload both read the values just entered.
			row.ResultOverall = "";
			row.ResultClass = "";
			row.Result = "";
		}
		else
		{
			member.ManualRaces.Add(new ManualRace
			{
				Name       = name,
				Year       = year,
				LengthNm   = length,
				Count      = count,
				Boat       = PickedValue(RaceBoatPicker),
				BoatType   = PickedValue(RaceBoatTypePicker),
				Role       = PickedValue(RaceRolePicker),

                ResultOverallPosition = ParseInt(RaceOverallPosEntry.Text),
                ResultOverallFleet    = ParseInt(RaceOverallFleetEntry.Text),
                ResultClassPosition   = ParseInt(RaceClassPosEntry.Text),
                ResultClassFleet      = ParseInt(RaceClassFleetEntry.Text),
			});
		}

		Persist();

		// The reset clears editingId, so the next press adds rather than updating.
		ResetForm();

		Build();
	}

	// Entry round trip: the row's values back into the fields, so a mistake is
	// fixed by re-entering it rather than deleting and retyping.
	private void EditManualRace(Guid id)
	{
		// A missing id leaves the form untouched.
		var row = member.ManualRaces?.FirstOrDefault(m => m.Id == id);
		if (row == null)
			return;

		editingId = id;
		RaceNamePicker.SelectedItem = row.Name;
		RaceYearEntry.Text = row.Year > 0 ? row.Year.ToString() : "";
		RaceLengthEntry.Text = row.LengthNm > 0 ? row.LengthNm.ToString() : "";
		RaceCountEntry.Text = row.Count > 0 ? row.Count.ToString() : "";
		// Blank stored values clear the picker instead of selecting an empty item.
		RaceBoatPicker.SelectedItem = string.IsNullOrWhiteSpace(row.Boat) ? null : row.Boat;
		RaceBoatTypePicker.SelectedItem = string.IsNullOrWhiteSpace(row.BoatType) ? null : row.BoatType;
		RaceRolePicker.SelectedItem = string.IsNullOrWhiteSpace(row.Role) ? null : row.Role;

		// Position and fleet each read back whole — from the saved ordinals,
		// falling back to anything usable in a legacy free-text result — so
		// everything even partially entered reads back in full rather than
		// half blank.
		RaceOverallPosEntry.Text = NumberOrBlank(row.ResultOverallPosition, PositionFromText(FirstNonEmpty(row.ResultOverall, row.Result)));
		RaceOverallFleetEntry.Text = NumberOrBlank(row.ResultOverallFleet, FleetFromText(FirstNonEmpty(row.ResultOverall, row.Result)));
		RaceClassPosEntry.Text = NumberOrBlank(row.ResultClassPosition, PositionFromText(row.ResultClass));
		RaceClassFleetEntry.Text = NumberOrBlank(row.ResultClassFleet, FleetFromText(row.ResultClass));

		AddRaceHeader.Text = "EDIT RACE";
		AddRaceButton.Text = "Update race";

		CancelEditButton.IsVisible = true;
		SetRaceFormOpen(true);
		RelocateRaceForm();
	}

	private void OnCancelEditClicked(object sender, EventArgs e) => ResetForm();

	private void OnShowRaceFormClicked(object sender, EventArgs e) => SetRaceFormOpen(true);

	// Closed by default. The show button opens it, and a cancel or an
	// addition closes it again. Viewers never get the show button.
	private void SetRaceFormOpen(bool open)
	{
		RaceFormFrame.IsVisible       = open;
		ShowRaceFormButton.IsVisible  = !open && !viewOnly;
	}

	private void ResetForm()
	{
		// Without this, the next Add would overwrite the row last edited.
		editingId = null;
		RaceNamePicker.SelectedItem = RaceBoatPicker.SelectedItem = RaceBoatTypePicker.SelectedItem = RaceRolePicker.SelectedItem = null;
		RaceYearEntry.Text = RaceLengthEntry.Text = RaceCountEntry.Text = RaceOverallPosEntry.Text = RaceOverallFleetEntry.Text = RaceClassPosEntry.Text = RaceClassFleetEntry.Text = "";
		AddRaceHeader.Text = "ADD A RACE";
		AddRaceButton.Text = "Add race";
		CancelEditButton.IsVisible = false;
		SetRaceFormOpen(false);
		RelocateRaceForm();
	}
}
