/*
 * Lists the saved boat directory as letter-grouped cards, with a class filter, a search box, an
 * add form, inline editing, delete, and a button that adds or removes a practice fleet. Each
 * change rewrites the whole competitor list through FileManager.SaveCompetitors, then runs
 * RebuildClassOptions, RebuildClassFilter and RefreshList in that order, because the view models
 * built in RefreshList receive the current classOptions. The fields competitors, groups,
 * classOptions, classFilter and searchTerm are shared by every handler. buildingFilter silences
 * picker handlers while their ItemsSource is swapped. The letter-index buttons rely on the
 * position of each group in groups matching its child position in BoatGroupsHost, which
 * ProgressiveList may still be filling.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Layouts;

namespace SyneVan;

public partial class OtherBoatsPage : ContentPage
{
    /// <summary>
    /// In-memory copy of the saved boats; every add, edit, delete or fleet toggle saves the whole
    /// list back.
    /// </summary>
    private List<Competitor> competitors = new();
    /// <summary>
    /// The groups currently shown, in display order; ScrollToGroup assumes index i here is child i
    /// of BoatGroupsHost.
    /// </summary>
    private List<BoatGroup> groups = new();
    private List<ClassBand> classBands = [];
    /// <summary>
    /// Sorted class names produced by AlmanacTypes.WithNewOption; the "New…" handlers strip "New…"
    /// before rebuilding the list through it.
    /// </summary>
    private List<string> classOptions = [];
    /// <summary>
    /// Empty means no class filter; the Unclassified text means boats with a blank class.
    /// </summary>
    private string classFilter = "";
    private string searchTerm = "";
    /// <summary>
    /// Set true while a picker's ItemsSource or SelectedIndex is changed in code, so
    /// OnClassFilterChanged and OnNewClassPicked ignore the events that causes.
    /// </summary>
    private bool buildingFilter;
    private readonly ProgressiveList<BoatGroup> boatList;
    /// <summary>
    /// Snapshot of CrewReadOnly.IsReadOnly taken in RefreshList just before the list is shown; the
    /// Added callback reads it.
    /// </summary>
    private bool listReadOnly;
    /// <summary>
    /// Shown as the first filter option; choosing it stores an empty classFilter.
    /// </summary>
    private const string AllClasses = "All classes";
    private const string Unclassified = "Unclassified";

    public OtherBoatsPage()
    {
        InitializeComponent();
        // One letter section per group, each listing its boats' cards.
        BindableLayout.SetItemTemplate(BoatGroupsHost, CreateLetterSectionTemplate());
        FloatingAdd.Attach(this, AddBoatButton, AddBoatCard);
        boatList = new ProgressiveList<BoatGroup>(BoatGroupsHost,
            g => g.Count + 1) // +1 for the letter header, which is part of each stack
        {
            Added = views =>
            {
                // Stacks added after the page-wide ReadOnlyLock.Apply has run are locked here as
                // they arrive, but only when the list was built read-only.
                if (!listReadOnly) return;
                foreach (var el in views) ReadOnlyLock.LockTree(el, true);
            }
        };
    }

    protected override async void OnAppearing()
    {
        base.OnAppearing();
        // Admin-only unless shown read-only to crew.
        if (!CrewReadOnly.IsReadOnly && !await AdminGate.GuardAsync(this)) return;
        // Reloaded on every appearance, so the page always starts from what is saved on disk
        // rather than from what it held before.
        competitors = FileManager.LoadCompetitors();
        classBands = FileManager.LoadClassBands();
        // Defaulting to index 0 makes new boats start as IRC unless the user changes it.
        if (NewTypePicker.SelectedIndex < 0)
        {
            NewTypePicker.SelectedIndex = 0;
        }
        // Options first, then the filter, then the list, because RefreshList hands classOptions to
        // each row's view model.
        RebuildClassOptions();
        RebuildClassFilter();
        RefreshList();
        CrewReadOnly.HideFrom(AddBoatButton, AddBoatCard);
        UpdatePracticeFleetUi();
        ReadOnlyLock.Apply(this); // boat list is built during the sweep above — redact it too
    }

    /// <summary>
    /// One button drops a practice fleet of ordinary boats into the Boat Directory, rated around
    /// your own boat; press the same button again and they are removed.
    /// </summary>
    private async void OnPracticeFleetClicked(object sender, EventArgs e)
    {
        try
        {
            // Reloaded from disk so that the saved state decides whether this press adds or
            // removes.
            competitors = FileManager.LoadCompetitors();
            var existing = competitors.Where(PracticeFleet.IsPractice).ToList();

            // Any practice boat at all turns this press into a removal of every practice boat.
            if (existing.Count > 0)
            {
                if (!await Dialogs.ShowAlert(this, "Remove the practice fleet?",
                    $"This takes the {existing.Count} practice boats out of the Boat Directory and out of the race. " +
                    "Boats you added yourself are not touched.", "Remove", "Cancel"))
                {
                    return;
                }
                competitors.RemoveAll(PracticeFleet.IsPractice);
            }
            else
            {
                double own = AppSettings.OurBoatRating;
                var type = AppSettings.OurBoatRatingType;
                // Candidates whose names are already taken are dropped, so a partly present fleet
                // only gains the missing boats.
                var fleet = PracticeFleet.Build(own, type, classBands).Where(b => !PracticeFleet.NameTaken(competitors, b)).ToList();
                // Every candidate collided: nothing is saved; only the button text is refreshed.
                if (fleet.Count == 0)
                {
                    await Dialogs.ShowAlert(this, "Nothing to add", "Boats with all six practice names are already in the Boat Directory.", "OK");
                    UpdatePracticeFleetUi();
                    return;
                }
                competitors.AddRange(fleet);
                string basis = PracticeFleet.Describe(own, type);
                // A rating of zero or less means the fleet was built around the basis text from
                // Describe instead of the own boat, and the note says so.
                string note = own > 0 ? "" : "\n\nYour own boat has no rating yet (Boat ▸ Boat details), so they are built around " + basis + ".";
                await Dialogs.ShowAlert(this, "Practice fleet added",
                    $"{fleet.Count} practice boats are in the Boat Directory and in the race: three rated a little above " +
                    $"{(own > 0 ? "your boat's " : "")}{basis} and three a little below. " +
                    "Press the same button again to take them out." + note, "OK");
            }

            // Both the remove and add branches end here, saving first and then rebuilding in the
            // usual order.
            FileManager.SaveCompetitors(competitors);
            RebuildClassOptions();
            RebuildClassFilter();
            RefreshList();
            UpdatePracticeFleetUi();
        }
        catch (Exception ex)
        {
            // An exception escaping an async void handler is rethrown on the UI context and can
            // end the app, so it is recorded here instead.
            CrashLog.Record("Boat Directory: practice fleet", ex);
        }
    }

    private void UpdatePracticeFleetUi()
    {
        // Counts from the in-memory list, so it must run after competitors has been reassigned or
        // changed.
        int existing = competitors.Count(PracticeFleet.IsPractice);
        if (existing > 0)
        {
            PracticeFleetButton.Text = "Remove the practice fleet";
            PracticeFleetCaption.Text = $"{existing} practice boats are in your directory (SyneVan Red, Blue, Green and the rest).";
        }
        else
        {
            PracticeFleetButton.Text = "Add a practice fleet";
            PracticeFleetCaption.Text = "Six dummy boats (SyneVan Red, Blue, Green...) rated a little above and below your own boat, to try the handicap ladder with. You can remove them again.";
        }
    }

    /// <summary>
    /// Class options for new-boat and per-row pickers (class band names plus classes in use).
    /// </summary>
    private void RebuildClassOptions()
    {
        // Band names are trimmed and blanks are dropped before being merged with the classes in
        // use.
        var fromBands = classBands
            .Select(b => (b.Name ?? "").Trim())
            .Where(s => s.Length > 0)
            .ToList();
        var sorted = fromBands.ToList();
        // Bands come first, so the case-insensitive Distinct keeps the band's spelling: a band
        // "IRC 2" and a boat class "irc 2" yield only "IRC 2".
        sorted.AddRange(competitors.Select(c => (c.Class ?? "").Trim()).Where(s => s.Length > 0));
        classOptions = AlmanacTypes.WithNewOption(
            sorted.Distinct(StringComparer.OrdinalIgnoreCase).OrderBy(s => s, StringComparer.OrdinalIgnoreCase).ToList());
        // Replacing ItemsSource can raise SelectedIndexChanged on NewClassPicker, which
        // OnNewClassPicked must ignore.
        buildingFilter = true;
        NewClassPicker.ItemsSource = classOptions;
        buildingFilter = false;
    }

    /// <summary>
    /// Class filter: lists the classes actually in use among these boats.
    /// </summary>
    private void RebuildClassFilter()
    {
        var classes = competitors
            .Select(c => (c.Class ?? "").Trim())
            .Where(s => s.Length > 0)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(s => s, StringComparer.OrdinalIgnoreCase)
            .ToList();
        var options = new List<string> { AllClasses };
        options.AddRange(classes);
        // Unclassified is offered only when at least one boat has a null, empty or whitespace
        // class.
        if (competitors.Any(c => string.IsNullOrWhiteSpace(c.Class)))
        {
            options.Add(Unclassified);
        }
        buildingFilter = true;
        ClassFilterPicker.ItemsSource = options;
        // The earlier filter is kept if it still exists under any casing; for example, if the last
        // "IRC 2" boat was deleted, idx is -1 and the picker falls back to All classes.
        int idx = options.FindIndex(s => string.Equals(s, classFilter, StringComparison.OrdinalIgnoreCase));
        ClassFilterPicker.SelectedIndex = idx >= 0 ? idx : 0;
        if (idx < 0)
        {
            // Filtered class no longer exists — fall back to All.
            classFilter = "";
        }
        // No refresh happens here; every caller runs RefreshList afterwards.
        buildingFilter = false;
    }

    private void OnClassFilterChanged(object? sender, EventArgs e)
    {
        if (buildingFilter)
        {
            return;
        }
        string selected = ClassFilterPicker.SelectedItem as string ?? "";
        // All classes maps to an empty filter; any other text, including Unclassified, is stored
        // as it is.
        classFilter = selected == AllClasses ? "" : selected;
        RefreshList();
    }

    private IEnumerable<Competitor> Filtered()
    {
        // The query is lazy and runs only when RefreshList enumerates it, so it sees classFilter
        // and searchTerm as they are at that time.
        IEnumerable<Competitor> filtered = competitors;
        if (!string.IsNullOrEmpty(classFilter))
        {
            if (classFilter == Unclassified)
            {
                // IsNullOrWhiteSpace matches the same boats that RebuildClassFilter counted when
                // it offered Unclassified.
                filtered = filtered.Where(c => string.IsNullOrWhiteSpace(c.Class));
            }
            else
            {
                filtered = filtered.Where(c =>
                    string.Equals((c.Class ?? "").Trim(), classFilter, StringComparison.OrdinalIgnoreCase));
            }
        }
        string q = searchTerm.Trim();
        if (q.Length > 0)
        {
            // Case-insensitive substring match on name or sail number; "blu" matches a boat named
            // "SyneVan Blue".
            filtered = filtered.Where(c =>
                (c.Name ?? "").Contains(q, StringComparison.OrdinalIgnoreCase) ||
                (c.SailNumber ?? "").Contains(q, StringComparison.OrdinalIgnoreCase));
        }
        return filtered;
    }

    private void OnSearchChanged(object? sender, TextChangedEventArgs e)
    {
        searchTerm = e.NewTextValue ?? "";
        RefreshList();
    }

    private void RefreshList()
    {
        // Sorting by name before grouping keeps each letter's boats in name order, because GroupBy
        // preserves source order inside each group.
        var list = Filtered()
            .OrderBy(c => c.Name, StringComparer.OrdinalIgnoreCase)
            .ToList();
        // Keys sort by char value, so '#' (blank names) comes before digits, and digits come
        // before 'A'.
        groups = list
            .GroupBy(c => GroupLetter(c))
            .OrderBy(g => g.Key)
            .Select(g => new BoatGroup(
                g.Key.ToString(),
                g.Select(c => CompetitorViewModel.From(c, classBands, classOptions))))
            .ToList();
        // A different empty message is shown when the list is empty because of a filter or search
        // rather than because there are no boats.
        bool filtered = !string.IsNullOrEmpty(classFilter) || searchTerm.Trim().Length > 0;
        EmptyLabel.Text = filtered
            ? "No boats match your search or class filter."
            : CrewReadOnly.IsReadOnly
                ? "No other boats yet — tap the + button to add one."
                : "No other boats yet — tap the + button to add one, or add a practice fleet above to try the handicap ladder.";
        EmptyLabel.IsVisible = groups.Count == 0;
        // Must be set before Show, since the Added callback may run during Show.
        listReadOnly = CrewReadOnly.IsReadOnly;
        double fromY = BoatScroll.ScrollY;
        // The second argument tells the list whether the view is scrolled more than half a unit
        // down from the top.
        boatList.Show(groups, fromY > 0.5);
        BuildLetterIndex();
        ReadOnlyLock.Apply(this); // keep the boat list redacted even as its letter stacks are rebuilt
    }

    private static char GroupLetter(Competitor c)
    {
        string name = (c.Name ?? "").Trim();
        // Upper-casing puts "alpha" and "Alpha" under 'A'; a blank or whitespace name goes under
        // '#'.
        return name.Length == 0 ? '#' : char.ToUpperInvariant(name[0]);
    }

    private void BuildLetterIndex()
    {
        // Rebuilt on each refresh, with one button per group in the same order as groups.
        LetterIndexBar.Children.Clear();
        var style = (Style)Application.Current!.Resources["SecondaryButton"];
        foreach (var group in groups)
        {
            var captured = group;
            var btn = new Button
            {
                Text = group.Letter,
                Style = style,
                FontSize = AppFonts.Size("FontSizeLabel"),
                Padding = new Thickness(10, 4),
                HeightRequest = 36,
                MinimumHeightRequest = 36,
                MinimumWidthRequest = 36,
                Margin = new Thickness(0, 0, 4, 4)
            };
            // The handler holds the group object itself and finds its current position with
            // IndexOf only when tapped.
            btn.Clicked += (_, _) => ScrollToGroup(captured);
            ReadOnlyLock.SetKeep(btn, true);
            LetterIndexBar.Children.Add(btn);
        }
    }

    /// Letter index skip: scroll to the stack of the tapped group.
    private async void ScrollToGroup(BoatGroup targetGroup)
    {
        // A group from a list replaced since the buttons were made gives -1 and the tap does
        // nothing.
        int idx = groups.IndexOf(targetGroup);
        if (idx < 0) return;
        // If this stack is still waiting to be built (progressive build),
        // finish the build first, then scroll.
        if (idx >= BoatGroupsHost.Children.Count)
        {
            // Forces the progressive build to finish, then waits briefly for the new children
            // before checking the count again.
            boatList.Complete();
            await Task.Delay(60);
        }
        if (idx >= BoatGroupsHost.Children.Count) return;
        if (BoatGroupsHost.Children[idx] is View target)
        {
            // A failed scroll is ignored; tapping again retries.
            try { await BoatScroll.ScrollToAsync(target, ScrollToPosition.Start, true); }
            catch { /* element transiently off the layout tree — retry on next tap */ }
        }
    }

    private async void OnAddCompetitorClicked(object? sender, EventArgs e)
    {
        // The name is normalised by BoatNameFormat before the blank check, so input that
        // normalises to blank is rejected.
        string name = ToProperBoatName(NewNameEntry.Text);
        if (string.IsNullOrWhiteSpace(name))
        {
            await Dialogs.ShowAlert(this, "Missing name", "Enter a boat name.", "OK");
            return;
        }
        // Parsed with the current culture; zero, negatives and non-numbers are rejected.
        if (!double.TryParse(NewRatingEntry.Text, out double rating) || rating <= 0)
        {
            await Dialogs.ShowAlert(this, "Bad rating", "Enter a positive number.", "OK");
            return;
        }
        // Picker index 1 is PHRF. Any other index, including an unset one, saves as IRC.
        HandicapType type = NewTypePicker.SelectedIndex == 1 ? HandicapType.PHRF : HandicapType.IRC;
        competitors.Add(new Competitor
        {
            Name = name,
            Type = type,
            Rating = rating,
            Class = SelectedClass(NewClassPicker),
            BoatType = NewBoatTypeEntry.Text?.Trim() ?? "",
            SailNumber = NewSailNumberEntry.Text?.Trim() ?? "",
            MastHeightM = ParseMastHeight(NewMastHeightEntry.Text)
        });
        // Saved before the form is cleared and closed, then the pickers and the list are rebuilt.
        FileManager.SaveCompetitors(competitors);
        ClearNewFields();
        SetAddFormOpen(false);
        RebuildClassOptions();
        RebuildClassFilter();
        RefreshList();
    }

    private void SetAddFormOpen(bool open)
    {
        // The form and the + button are never shown together.
        AddBoatCard.IsVisible = open;
        AddBoatButton.IsVisible = !open;
    }

    private void OnShowAddFormClicked(object? sender, EventArgs e)
    {
        SetAddFormOpen(true);
    }

    private void OnCancelAddClicked(object? sender, EventArgs e)
    {
        ClearNewFields();
        SetAddFormOpen(false);
    }

    private void ClearNewFields()
    {
        NewNameEntry.Text = "";
        NewBoatTypeEntry.Text = "";
        NewClassPicker.SelectedItem = null;
        NewSailNumberEntry.Text = "";
        NewRatingEntry.Text = "";
        NewMastHeightEntry.Text = "";
    }

    private void OnRowTapped(object? sender, TappedEventArgs e)
    {
        // Crew in read-only mode cannot open the inline editor.
        if (CrewReadOnly.IsReadOnly) return;
        var vm = FindViewModel(sender);
        if (vm == null) return;
        vm.ResetEditFields();
        vm.IsEditing = true;
        // Scroll the just-expanded edit card to the top, deferred one dispatch so the
        // layout pass has accounted for IsEditing first.
        if (EnclosingCard(sender) is Frame focused)
        {
            // Deferred so the scroll measures the card after IsEditing has expanded it.
            Dispatcher.Dispatch(async () =>
            {
                try { await BoatScroll.ScrollToAsync(focused, ScrollToPosition.Start, false); }
                catch { /* transient layout timing */ }
            });
        }
    }

    private async void OnSaveEditClicked(object? sender, EventArgs e)
    {
        // The row is found by walking up from the button to the nearest CompetitorViewModel
        // context.
        if (FindViewModel(sender) is not { } vm) return;
        string name = ToProperBoatName(vm.EditName);
        if (string.IsNullOrWhiteSpace(name))
        {
            await Dialogs.ShowAlert(this, "Missing name", "Enter a boat name.", "OK");
            return;
        }
        if (!double.TryParse(vm.EditRating, out double rating) || rating <= 0)
        {
            await Dialogs.ShowAlert(this, "Bad rating", "Enter a positive number.", "OK");
            return;
        }
        // Looked up by Id; if no boat has this Id the edit is dropped without saving.
        var competitor = competitors.FirstOrDefault(c => c.Id == vm.Id);
        if (competitor == null) return;
        competitor.Name = name;
        competitor.BoatType = (vm.EditBoatType ?? "").Trim();
        // A null or "New…" class saves as blank, the same rule SelectedClass applies to the add
        // form.
        competitor.Class = vm.EditClass is { } ec && ec != "New…" ? ec.Trim() : "";
        competitor.SailNumber = (vm.EditSailNumber ?? "").Trim();
        // Same index rule as the add form: 1 is PHRF, anything else is IRC.
        competitor.Type = vm.EditTypeIndex == 1 ? HandicapType.PHRF : HandicapType.IRC;
        competitor.Rating = rating;
        competitor.MastHeightM = ParseMastHeight(vm.EditMastHeight);
        FileManager.SaveCompetitors(competitors);
        RebuildClassOptions();
        RebuildClassFilter();
        RefreshList();
    }

    private void OnCancelEditClicked(object? sender, EventArgs e)
    {
        var vm = FindViewModel(sender);
        if (vm == null) return;
        vm.ResetEditFields();
        vm.IsEditing = false;
    }

    private async void OnDeleteCompetitorClicked(object? sender, EventArgs e)
    {
        var vm = FindViewModel(sender);
        if (vm == null) return;
        if (!await Dialogs.ShowAlert(this, "Delete?", "Remove " + vm.Name + "?", "Delete", "Cancel"))
        {
            return;
        }
        // Every boat with this Id is removed, not just the first.
        competitors.RemoveAll(c => c.Id == vm.Id);
        FileManager.SaveCompetitors(competitors);
        RebuildClassOptions();
        RebuildClassFilter();
        RefreshList();
    }

    /// <summary>
    /// Maps the add-form class picker selection to a persisted class text (null/"New…" -> "").
    /// </summary>
    private static string SelectedClass(Picker picker)
    {
        string? text = picker.SelectedItem as string;
        return text is null || text == "New…" ? "" : text.Trim();
    }

    /// <summary>
    /// "New…" on the ADD form: prompt, add it to the shared option list, keep sort, select it.
    /// </summary>
    private async void OnNewClassPicked(object? sender, EventArgs e)
    {
        if (buildingFilter)
        {
            return;
        }
        // Only a selection of "New…" starts the prompt; normal choices are left as they are.
        if ((NewClassPicker.SelectedItem as string) != "New…")
        {
            return;
        }
        string? typed = (await Dialogs.ShowPrompt(this, "New class", "Class name:",
            "Add", "Cancel", "e.g. IRC 2", -1, null, ""))?.Trim();
        if (string.IsNullOrWhiteSpace(typed))
        {
            // A cancelled or blank prompt clears the selection so "New…" is not left selected.
            NewClassPicker.SelectedItem = null;
            return;
        }
        // Typing "irc 2" when "IRC 2" exists keeps the existing spelling, and the case-insensitive
        // lookup below still selects it.
        classOptions = AlmanacTypes.WithNewOption(classOptions.Where(o => o != "New…")
            .Append(typed).Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(s => s, StringComparer.OrdinalIgnoreCase).ToList());
        buildingFilter = true;
        NewClassPicker.ItemsSource = classOptions;
        buildingFilter = false;
        NewClassPicker.SelectedItem = classOptions.FirstOrDefault(o => string.Equals(o, typed, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Same "New…" for an EDIT row's class picker.
    /// </summary>
    private async void OnEditClassPicked(object? sender, EventArgs e)
    {
        // Edit pickers are not checked against buildingFilter; the "New…" test below is what keeps
        // reselection from reprompting.
        if (sender is not Picker picker)
        {
            return;
        }
        if ((picker.SelectedItem as string) != "New…")
        {
            return;
        }
        if (FindViewModel(sender) is not { } vm)
        {
            return;
        }
        string? typed = (await Dialogs.ShowPrompt(this, "New class", "Class name:",
            "Add", "Cancel", "e.g. IRC 2", -1, null, ""))?.Trim();
        if (string.IsNullOrWhiteSpace(typed))
        {
            // On cancel the row goes back to its saved class, matched case-insensitively among its
            // own options.
            picker.SelectedItem = vm.ClassOptions.FirstOrDefault(
                o => string.Equals(o, vm.PersistedClass, StringComparison.OrdinalIgnoreCase));
            return;
        }
        classOptions = AlmanacTypes.WithNewOption(classOptions.Where(o => o != "New…")
            .Append(typed).Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(s => s, StringComparer.OrdinalIgnoreCase).ToList());
        buildingFilter = true;
        // The add form's picker gets the enlarged list too, so the new class is offered there as
        // well.
        NewClassPicker.ItemsSource = classOptions;
        buildingFilter = false;
        // Update every visible editor's list, then select the new class (this sheet saves on Save).
        foreach (var v in groups.SelectMany(g => g))
        {
            // Only the in-memory option lists change here; the boat's class is written only when
            // Save is pressed.
            v.ClassOptions = classOptions;
        }
        picker.SelectedItem = classOptions.FirstOrDefault(o => string.Equals(o, typed, StringComparison.OrdinalIgnoreCase));
    }

    private static string ToProperBoatName(string? raw) => BoatNameFormat.ToProper(raw);

    /// <summary>
    /// Mast height text -> decimal metres; anything unparseable or non-positive -> 0, "not recorded".
    /// </summary>
    private static double ParseMastHeight(string? raw)
    {
        var trimmed = (raw ?? "").Trim();
        // Current-culture parse; "-3", "0" or "abc" all give 0.
        return double.TryParse(trimmed, out double h) && h > 0 ? h : 0;
    }

    /// <summary>
    /// Walks up from a tapped element to the Frame whose BindingContext is the boat's
    /// CompetitorViewModel — the row's card. Null if the walk escapes (detached control).
    /// </summary>
    private static Frame? EnclosingCard(object? sender)
    {
        Element? element = sender as Element;
        while (element != null)
        {
            // BindingContext is inherited, so the nearest Frame carrying the row's view model is
            // returned; a Frame nested inside the card would match before the card itself.
            if (element is Frame card && card.BindingContext is CompetitorViewModel)
            {
                return card;
            }
            element = element.Parent;
        }
        return null;
    }

    /// <summary>
    /// Walks up from a tapped element to the nearest binding context that is a
    /// CompetitorViewModel.
    /// </summary>
    private static CompetitorViewModel? FindViewModel(object? sender)
    {
        Element? element = sender as Element;
        while (element != null)
        {
            // Because the context is inherited, the sender itself usually matches on the first
            // step.
            if (element.BindingContext is CompetitorViewModel vm)
            {
                return vm;
            }
            element = element.Parent;
        }
        return null;
    }
}
