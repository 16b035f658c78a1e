using System.Linq;
using Microsoft.Maui.Controls;
using Microsoft.Maui.ApplicationModel;

namespace SyneVan;

public partial class EditCrewPage : ContentPage
{
    private List<CrewMember> allCrew;
    private readonly List<NewRoleOption> newRoleOptions;
    private readonly ProgressiveList<CrewGroup> crewList;
    private bool listReadOnly;
    private List<CrewGroup> groups = new();
    private bool initialising = true;
    private ContactEntry? pendingContact;

    public EditCrewPage()
    {
        InitializeComponent();
        FloatingAdd.Attach(this, AddCrewButton, AddCrewCard);

        // Each group is weighted as its rows plus one for its letter header. Rows are built in
        // batches after the page appears, so views added while read-only are locked here; an
        // earlier ReadOnlyLock.Apply never saw them.
        crewList = new ProgressiveList<CrewGroup>(CrewGroupsHost, g => g.Count + 1)
        {
            Added = views => { if (!listReadOnly) return; foreach (var v in views) ReadOnlyLock.LockTree(v, true); }
        };

        // Loaded here so the first list build has data. It is loaded again in OnAppearing because
        // pages pushed from here can change the stored crew.
        allCrew = FileManager.LoadAllKnownCrew();
        if (!CrewReadOnly.IsReadOnly) EnsureContactLinks();
        // Use the crew role list set up on the watch (Watch System Config), so there's one
        // place to change it. (Excluded is still separate, handled by its own checkbox.)
        newRoleOptions = WatchSystemConfig.LoadFromPreferences().CrewRoleOptions()
            .Select(role => new NewRoleOption { Name = role, IsSelected = false })
            .ToList();
        BindableLayout.SetItemsSource(NewRoleCheckboxes, newRoleOptions);

        // Index 0 sorts by first name and index 1 by surname. Setting it raises OnSortChanged,
        // which the initialising flag holds off until construction is done.
        SortPicker.SelectedIndex = AppSettings.CrewSortBySurname ? 1 : 0;
        initialising = false;
        RefreshCrewList();
    }

    protected override async void OnAppearing()
    {
        base.OnAppearing();
        // The watch can suggest contacts in the background, so listen for that while this
        // page is showing.
        BoatServer.CrewContactSuggested -= OnCrewContactSuggested;
        BoatServer.CrewContactSuggested += OnCrewContactSuggested;

        if (!CrewReadOnly.IsReadOnly)
            if (!await AdminGate.GuardAsync(this)) return;
        // The crew is re-read from disk because details, reminders, invite and CV pages may have
        // saved changes to it.
        allCrew = FileManager.LoadAllKnownCrew();
        if (!CrewReadOnly.IsReadOnly) EnsureContactLinks();
        RefreshCrewList();
        RefreshSuggestions();
        ReadOnlyLock.Apply(this);
    }

    protected override void OnDisappearing()
    {
        base.OnDisappearing();
        BoatServer.CrewContactSuggested -= OnCrewContactSuggested;
        // A name typed but not yet left - e.g. still in the entry when the page is closed -
        // must not be lost.
        try { CommitOpenNameEdits(); }
        catch (Exception ex) { CrashLog.Record("Crew directory: saving a name on leaving", ex); }
    }

    // The watch reported a contact suggested in the background. Refresh on the UI thread.
    private void OnCrewContactSuggested()
    {
        // The event can arrive on a background thread, so the refresh is sent to the UI thread. A
        // dispatch failure is swallowed because the next refresh will pick the suggestion up.
        try { MainThread.BeginInvokeOnMainThread(RefreshSuggestions); }
        catch { }
    }

    // ---- Suggested contacts (from the watch) ----
    private void RefreshSuggestions()
    {
        // A read-only (third-party) boat shouldn't add people to its crew list, so the
        // suggestion card is hidden there too.
        var suggestions = CrewReadOnly.IsReadOnly
            ? new List<SuggestedContact>()
            : FileManager.LoadSuggestedContacts().OrderByDescending(s => s.SuggestedAt).ToList();
        // The card hides whenever the list is empty, including on read-only boats.
        SuggestedCard.IsVisible = suggestions.Count > 0;
        BindableLayout.SetItemsSource(SuggestedList, suggestions);
    }

    // "Add and invite" - turn a suggested contact into a new crew member here (roles come
    // later, in the Crew Directory), then take the captain straight to the invite screen.
    private async void OnInviteSuggestionClicked(object sender, EventArgs e)
    {
        if ((sender as Button)?.BindingContext is not SuggestedContact suggestion) return;

        var go = await Dialogs.ShowAlert(this, "Invite to this boat",
            $"Add {suggestion.DisplayName} to this boat's crew list and send an invitation. You can assign roles later in the Crew Directory.",
            "Add and invite", "Cancel");
        if (!go) return;

        var member = new CrewMember
        {
            Name = (suggestion.Name ?? "").Trim(),
            Surname = (suggestion.Surname ?? "").Trim(),
            Phone = (suggestion.Phone ?? "").Trim(),
            Email = (suggestion.Email ?? "").Trim(),
            IsAvailable = true,
            InWatch = true
        };

        // The crew is saved before the suggestion is removed, so a failure in between leaves the
        // suggestion to retry rather than losing the person.
        allCrew.Add(member);
        FileManager.SaveAllKnownCrew(allCrew);
        RemoveSuggestion(suggestion);
        RefreshCrewList();
        RefreshSuggestions();

        // The invite page opens only after both lists are refreshed, so coming back shows the new
        // member and no stale suggestion.
        await Navigation.PushAsync(new BoatInvitePage(member));
    }

    private void OnDismissSuggestionClicked(object sender, EventArgs e)
    {
        if ((sender as Button)?.BindingContext is not SuggestedContact suggestion) return;
        RemoveSuggestion(suggestion);
        RefreshSuggestions();
    }

    // Remove a suggested contact from the local list (it's already been handled).
    private static void RemoveSuggestion(SuggestedContact suggestion)
    {
        // The list is re-read from disk rather than taken from the bound list, so suggestions
        // stored by the watch since the last refresh are kept. Removal is by Id, which also
        // removes duplicates sharing that Id.
        var list = FileManager.LoadSuggestedContacts();
        list.RemoveAll(s => s.Id == suggestion.Id);
        FileManager.SaveSuggestedContacts(list);
    }

    /// <summary>
    /// Match existing crew to contacts and attach the link. Contacts are saved when they
    /// changed; the crew list is saved when the crew changed.
    /// </summary>
    private void EnsureContactLinks()
    {
        var contacts = FileManager.LoadContacts();
        var (crewChanged, contactsChanged) = ContactLink.EnsureLinked(allCrew, contacts);
        bool changed = crewChanged;
        // Contacts and crew are saved independently; either can change without the other.
        if (contactsChanged) FileManager.SaveContacts(contacts);
        if (changed)
        {
            FileManager.SaveAllKnownCrew(allCrew);
            // A linked contact can bring a surname this boat didn't have - carry it on.
            ContactLink.CarryNamesToRaceCrew(allCrew);
        }
    }

    private async void OnChooseContactClicked(object sender, EventArgs e)
    {
        // Contacts already linked to a crew member are passed to the picker, so one contact is not
        // linked to two crew entries.
        var inUse = allCrew
            .Where(c => c.ContactId is Guid)
            .Select(c => c.ContactId!.Value)
            .ToHashSet();
        await Navigation.PushAsync(new ContactPickerPage(inUse, contact =>
        {
            pendingContact = contact;
            ChosenContactLabel.Text = contact.DisplayName;
        }));
    }

    private async void OnAddCrewClicked(object sender, EventArgs e)
    {
        if (pendingContact == null)
        {
            await Dialogs.ShowAlert(this, "Choose a contact", "Choose who's coming aboard first.", "OK");
            return;
        }

        var selectedRoles = newRoleOptions
            .Where(r => r.IsSelected)
            .Select(r => r.Name)
            .ToList();

        // A member must have at least one role. Excluded is not a role, so ticking only Excluded
        // is still refused.
        if (selectedRoles.Count == 0)
        {
            await Dialogs.ShowAlert(this, "No roles", "Select at least one role.", "OK");
            return;
        }

        // An excluded member is both unavailable and kept off the watch; an included one is both
        // available and on it.
        bool isAvailable = !NewExcludeCheck.IsChecked;
        var newCrew = ContactLink.NewCrewMemberFrom(pendingContact);
        newCrew.Roles = selectedRoles;
        newCrew.IsAvailable = isAvailable;
        newCrew.InWatch = isAvailable;

        allCrew.Add(newCrew);
        FileManager.SaveAllKnownCrew(allCrew);

        // The form is cleared before it closes, so reopening it never shows the previous contact
        // or roles.
        ClearNewFields();
        SetAddFormOpen(false);
        RefreshCrewList();
    }

    // The new-member form is hidden until the captain reaches for the floating "+ Add crew"
    // button, so the page opens on the crew list rather than starting with a form sitting on
    // top of it.
    private void SetAddFormOpen(bool open)
    {
        AddCrewCard.IsVisible = open;
        AddCrewButton.IsVisible = !open;
    }

    private void OnShowAddFormClicked(object sender, EventArgs e) => SetAddFormOpen(true);
    private void OnCancelAddClicked(object sender, EventArgs e) { ClearNewFields(); SetAddFormOpen(false); }

    private void ClearNewFields()
    {
        pendingContact = null;
        ChosenContactLabel.Text = "No contact chosen yet";
        foreach (var role in newRoleOptions) role.IsSelected = false;
        NewExcludeCheck.IsChecked = false;
    }

    private void OnInWatchChanged(object sender, CheckedChangedEventArgs e)
    {
        FileManager.SaveAllKnownCrew(allCrew);
    }

    private async void OnRemindersClicked(object sender, EventArgs e)
    {
        if ((sender as Button)?.BindingContext is not CrewViewModel viewModel) return;
        // An open name edit is committed before leaving, because returning rebuilds the rows from
        // disk.
        CommitOpenNameEdits();
        await Navigation.PushAsync(new CrewRemindersPage(viewModel.Member));
    }

    private async void OnInviteClicked(object sender, EventArgs e)
    {
        if ((sender as Button)?.BindingContext is not CrewViewModel viewModel) return;
        CommitOpenNameEdits();
        await Navigation.PushAsync(new BoatInvitePage(viewModel.Member));
    }

    // "Details" - opens the crew member's details page.
    private async void OnEditDetailsClicked(object sender, EventArgs e)
    {
        if ((sender as Button)?.BindingContext is not CrewViewModel viewModel) return;
        CommitOpenNameEdits();
        await Navigation.PushAsync(new CrewDetailsPage(viewModel.Member, false));
    }

    // Their sailing CV.
    private async void OnSailingCvClicked(object sender, EventArgs e)
    {
        if ((sender as Button)?.BindingContext is not CrewViewModel viewModel) return;
        CommitOpenNameEdits();
        await Navigation.PushAsync(new SailingCvPage(viewModel.Member));
    }

    // Save a name EDITED since it opened - no-op when nothing changed - and write it to disk,
    // carrying it to the linked contact and the race crew. Shared by the two name fields'
    // focus-loss and completion and the Done-editing button. Refuses a blank first name.
    private bool TryCommitName(CrewViewModel vm)
    {
        // Only when the name was actually edited and the crew can be edited.
        if (!vm.NameEdited || !vm.CanEditCrew) return true;
        // The change is made on the instance held in allCrew, since that list is what gets saved.
        // A member deleted meanwhile means there is nothing to commit.
        var member = allCrew.FirstOrDefault(c => c.Id == vm.Member.Id);
        if (member == null) return true;
        var first = (vm.EditName ?? "").Trim();
        var surname = (vm.EditSurname ?? "").Trim();
        // A blank first name returns false and leaves NameEdited set, so the edit stays pending
        // and is tried again on the next commit.
        if (first.Length == 0) return false;
        // The old, untrimmed name is kept so the linked contact can still be found by its previous
        // name.
        var oldName = member.Name ?? ""; var oldSurname = member.Surname ?? "";
        // Values are compared after trimming, so whitespace-only edits write nothing to disk.
        // Example: " Ann " against "Ann" counts as no change.
        if (first != oldName.Trim() || surname != oldSurname.Trim())
        {
            member.Name = first; member.Surname = surname;
            var contacts = FileManager.LoadContacts();
            if (ContactLink.CarryNameToContact(member, oldName, oldSurname, contacts))
                FileManager.SaveContacts(contacts);
            FileManager.SaveAllKnownCrew(allCrew);
            ContactLink.CarryNamesToRaceCrew(new[] { member });
        }
        // The fields are tidied even when nothing was saved, so the read-only view shows the
        // trimmed name.
        vm.EditName = first; vm.EditSurname = surname;   // tidied - what now shows when read-only
        vm.NameEdited = false;
        return true;
    }

    private void CommitOpenNameEdits()
    {
        foreach (var grp in groups)
            foreach (var vm in grp)
                if (vm.IsEditing) TryCommitName(vm);
    }

    private void CommitNameFrom(object? sender)
    {
        try
        {
            var vm = FindParentViewModel(sender as BindableObject);
            if (vm != null && vm.IsEditing) TryCommitName(vm);
        }
        catch (Exception ex) { CrashLog.Record("Crew directory: saving a name", ex); }
    }

    private void OnNameEditUnfocused(object? sender, FocusEventArgs e) => CommitNameFrom(sender);
    private void OnNameEditCompleted(object? sender, EventArgs e) => CommitNameFrom(sender);

    private async void OnDeleteClicked(object sender, EventArgs e)
    {
        if ((sender as Button)?.BindingContext is not CrewViewModel viewModel) return;
        if (!await Dialogs.ShowAlert(this, "Confirm delete", $"Delete {viewModel.Member.DisplayName}?", "Delete", "Cancel")) return;

        allCrew.RemoveAll(c => c.Id == viewModel.Member.Id);
        FileManager.SaveAllKnownCrew(allCrew);
        RefreshCrewList();
    }

    private void OnRoleCheckboxChanged(object sender, CheckedChangedEventArgs e)
    {
        var vm = FindParentViewModel(sender as CheckBox);
        if (vm == null) return;

        vm.Member.Roles = vm.RoleOptions.Where(r => r.IsSelected).Select(r => r.Name).ToList();
        FileManager.SaveAllKnownCrew(allCrew);
        // No list refresh here: a checkbox toggle changes nothing about the row - no name shown,
        // no sort key, no group - so rebuilding the whole crew list would be pure waste.
    }

    // Done editing - saves the new first/surname; a blank first name (can't be empty) is not
    // saved and asks for one via the standard dialog.
    private async void OnDoneEditingClicked(object sender, EventArgs e)
    {
        try
        {
        // A sender without a crew row skips the commit and only refreshes.
        if ((sender as Button)?.BindingContext is CrewViewModel viewModel && !TryCommitName(viewModel))
        {
            await Dialogs.ShowAlert(this, "Name needed", "Give them a first name first.", "OK");
            return;
        }
        RefreshCrewList();
        }
        catch (Exception ex) { CrashLog.Record("Crew directory: done editing", ex); }
    }

    private void OnSortChanged(object sender, EventArgs e)
    {
        // This skips the event raised while the constructor sets SelectedIndex, so the stored
        // setting is not written back and the list is built only once.
        if (initialising) return;
        AppSettings.CrewSortBySurname = SortPicker.SelectedIndex == 1;
        RefreshCrewList();
    }

    // Walks up the parent chain from the row's widget to find a CrewViewModel binding context.
    private static CrewViewModel? FindParentViewModel(BindableObject? child)
    {
        var e = child as Element;
        while (e != null)
        {
            if (e.BindingContext is CrewViewModel vm) return vm;
            e = e.Parent;
        }
        return null;
    }

    // ---- Grouped, alphabetical, lazy list ----

    private void RefreshCrewList()
    {
        // First commit any name edit the captain had open - this rebuild recreates the rows and
        // would otherwise throw away what's in those Entries.
        CommitOpenNameEdits();

        bool bySurname = AppSettings.CrewSortBySurname;
        bool readOnly = CrewReadOnly.IsReadOnly;
        // A read-only boat lists only the crew that CrewMet.Filter passes; an owner sees everyone.
        var source = readOnly ? CrewMet.Filter(allCrew) : allCrew;
        var myContacts = FileManager.LoadContacts();
        // The crew role options (from the watch's Watch System Config), pre-ticked per member.
        var roleOptions = WatchSystemConfig.LoadFromPreferences().CrewRoleOptions();

        // Ties on the primary key are broken by the other name. Example: sorting by surname, "Ann
        // Lee" comes before "Tom Lee".
        var sorted = source
            .OrderBy(c => PrimarySortKey(c, bySurname), StringComparer.OrdinalIgnoreCase)
            .ThenBy(c => bySurname ? c.Name : c.Surname, StringComparer.OrdinalIgnoreCase)
            .ToList();

        groups = sorted
            .GroupBy(c => GroupLetter(c, bySurname))
            .OrderBy(g => g.Key)
            .Select(g => new CrewGroup(g.Key.ToString(), g.Select(member =>
            {
                // RoleOptions are per-member (the boat's roles with THIS member's ticked), so
                // ticking a box touches only this member's own collection - no whole-list rebuild.
                var vm = new CrewViewModel
                {
                    Member = member,
                    AlreadyInMyContacts = InMyContacts(myContacts, member),
                    RoleOptions = roleOptions
                        .Select(role => new RoleOption { Name = role, IsSelected = member.Roles.Contains(role) })
                        .ToList()
                };
                // Missing names are seeded as empty strings, so the edit entries never bind to
                // null.
                vm.SeedName(member.Name ?? "", member.Surname ?? "");
                return vm;
            })))
            .ToList();

        listReadOnly = readOnly;
        crewList.Show(groups, CrewScroll.ScrollY > 0.5);
        BuildLetterIndex();

        CrewViewHint.IsVisible = readOnly;
        // The empty hint shows only on a read-only boat with nobody left after the filter.
        EmptyMetHint.IsVisible = readOnly && sorted.Count == 0;
        ReadOnlyLock.Apply(this);
    }

    private static char GroupLetter(CrewMember c, bool bySurname)
    {
        var key = PrimarySortKey(c, bySurname);
        // An empty or whitespace-only key groups under '#'. Otherwise the first character is
        // upper-cased, so "ann" and "Ann" share group 'A'.
        return key.Length > 0 ? char.ToUpperInvariant(key[0]) : '#';
    }

    private static string PrimarySortKey(CrewMember c, bool bySurname)
    {
        // When sorting by surname, a member with a blank surname sorts and groups by first name
        // instead.
        var k = (bySurname && !string.IsNullOrWhiteSpace(c.Surname)) ? c.Surname : c.Name;
        return (k ?? "").Trim();
    }

    // a crew member is already in My Contacts if any contact links to them, or their name and
    // surname match an existing contact - used to show the "In Contacts" flag and hide the add button
    private static bool InMyContacts(List<ContactEntry> contacts, CrewMember member) =>
        contacts.Any(c =>
            c.SourceCrewId == member.Id
            || (string.Equals(c.Name.Trim(), (member.Name ?? "").Trim(), StringComparison.OrdinalIgnoreCase)
                && string.Equals(c.Surname.Trim(), (member.Surname ?? "").Trim(), StringComparison.OrdinalIgnoreCase)));

    // In a read-only (met) boat, add this crew member to My Contacts as a new contact that
    // records which crew entry it came from.
    private async void OnAddToMyContactsClicked(object sender, EventArgs e)
    {
        if ((sender as Button)?.BindingContext is not CrewViewModel viewModel) return;

        var contacts = FileManager.LoadContacts();
        // The list is refreshed even on this early return, so a stale Add button disappears.
        if (InMyContacts(contacts, viewModel.Member))
        {
            await Dialogs.ShowAlert(this, "Already saved", $"{viewModel.Member.DisplayName} is in your contacts.", "OK");
            RefreshCrewList();
            return;
        }

        // A read-only boat copies the member in as a new contact carrying SourceCrewId. An owner's
        // directory links the existing crew entry instead.
        if (CrewReadOnly.IsReadOnly)
        {
            contacts.Add(new ContactEntry
            {
                Name = (viewModel.Member.Name ?? "").Trim(),
                Surname = (viewModel.Member.Surname ?? "").Trim(),
                Phone = (viewModel.Member.Phone ?? "").Trim(),
                Email = (viewModel.Member.Email ?? "").Trim(),
                SourceCrewId = viewModel.Member.Id
            });
            FileManager.SaveContacts(contacts);
        }
        else
        {
            // Owner's own directory: link this crew member to My Contacts.
            if (ContactLink.LinkOne(viewModel.Member, contacts, out var contactsChanged))
            {
                if (contactsChanged) FileManager.SaveContacts(contacts);
                // The crew is saved whenever LinkOne succeeds, because the link is stored on the
                // crew member even when no contact changed.
                FileManager.SaveAllKnownCrew(allCrew);
            }
        }
        await Dialogs.ShowAlert(this, "Saved", $"{viewModel.Member.DisplayName} added to your contacts.", "OK");
        RefreshCrewList();
    }

    // Tapping "Edit" opens that row's name Entries, so the captain changes the name there
    // rather than on a separate screen.
    private void OnEditClicked(object sender, EventArgs e)
    {
        if ((sender as Button)?.BindingContext is CrewViewModel viewModel)
            viewModel.IsEditing = true;
    }

    private void BuildLetterIndex()
    {
        LetterIndexBar.Children.Clear();
        var style = (Style)Application.Current!.Resources["SecondaryButton"];
        foreach (var group in groups)
        {
            // A copy per iteration, so each button scrolls to its own group.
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
            btn.Clicked += (_, _) => ScrollToGroup(captured);
            ReadOnlyLock.SetKeep(btn, true);   // letter shortcuts still work while read-only
            LetterIndexBar.Children.Add(btn);
        }
    }

    // Jump to a letter's section. If it's still waiting to be built, build the rest of the
    // list right away first.
    private async void ScrollToGroup(CrewGroup target)
    {
        var idx = groups.IndexOf(target);
        if (idx < 0) return;
        // Each group is one child of CrewGroupsHost, so the group index is also its child index.
        // Groups not yet built have no child.
        if (idx >= CrewGroupsHost.Children.Count)
        {
            // Not built yet - finish building right now, then give the page one beat to lay
            // the new rows out before asking for the section's position.
            crewList.Complete();
            // This gives layout one short pass so the header has a position before scrolling.
            await Task.Delay(60);
        }
        // The list can still be short if it changed meanwhile; then the scroll is skipped.
        if (idx >= CrewGroupsHost.Children.Count) return;     // nothing to scroll to
        if (CrewGroupsHost.Children[idx] is View header)
            try { await CrewScroll.ScrollToAsync(header, ScrollToPosition.Start, true); }
            catch (Exception) { /* position not known - stay where we are */ }
    }
}
