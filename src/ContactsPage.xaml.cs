namespace SyneVan;

// Everyone this phone knows personally (phone, email, notes). This list
// is separate from the crew lists of individual boats: a contact is only
// copied into a crew list when someone deliberately picks them (see
// BoatInvitePage).
[XamlCompilation(XamlCompilationOptions.Compile)]
public partial class ContactsPage : ContentPage
{
    /// <summary>
    /// This is a one-shot view model. Its flags are fixed when the row is built and PropertyChanged
    /// is never raised, so any change of mode or data needs Refresh to build new rows.
    /// </summary>
    private class ContactRow : System.ComponentModel.INotifyPropertyChanged
    {
        private readonly ContactEntry item;

        public ContactRow(ContactEntry item, bool isEditing, bool canInvite, bool canSuggest, bool renamesCrew)
        {
            this.item = item;
            IsEditing = isEditing;
            CanInvite = canInvite;
            CanSuggest = canSuggest;
            RenamesCrew = renamesCrew;
            EditName = item.Name;
            EditSurname = item.Surname;
            EditPhone = item.Phone;
            EditEmail = item.Email;
            EditNotes = item.Notes;
        }

        public Guid Id => item.Id;
        public string DisplayName => item.DisplayName;
        public string DetailLine => item.DetailLine;
        /// <summary>
        /// DetailLine must not be null; its Length is read directly.
        /// </summary>
        public bool HasDetail => item.DetailLine.Length > 0;

        public bool IsEditing { get; }
        public bool IsViewMode => !IsEditing;

        public bool CanInvite { get; }
        public bool ShowInvite => IsViewMode && CanInvite;
        public bool CanSuggest { get; }
        public bool ShowSuggest => IsViewMode && CanSuggest;
        public bool HasPhone => !string.IsNullOrWhiteSpace(item.Phone);
        public bool ShowWhatsApp => IsViewMode && HasPhone;
        public bool HasEmail => !string.IsNullOrWhiteSpace(item.Email);
        public bool ShowEmail => IsViewMode && HasEmail;
        public bool ShowActions => ShowWhatsApp || ShowEmail || ShowInvite || ShowSuggest;
        // Changing this contact's name here also changes it on any boat crew
        // lists they're already linked to (ContactLink.CarryNameToCrewList).
        public bool RenamesCrew { get; }

        public string EditName { get; set; }
        public string EditSurname { get; set; }
        public string EditPhone { get; set; }
        public string EditEmail { get; set; }
        public string EditNotes { get; set; }

        public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;
    }

    // The contact to open in edit mode when the page first shows.
    private readonly Guid? openOnLoad;

    // Which contacts are showing their inline edit form right now, so
    // Refresh() knows to keep them in edit mode.
    private readonly System.Collections.Generic.HashSet<Guid> editingIds = new();
    private readonly ProgressiveList<ContactRow> contactList;
    // The rows last handed to contactList, so typed text in open forms survives a Refresh.
    private System.Collections.Generic.List<ContactRow> shownRows = new();

    public ContactsPage() : this(null) { }

    public ContactsPage(Guid? openOnLoad)
    {
        InitializeComponent();
        FloatingAdd.Attach(this, AddContactButton, AddContactCard);
        this.openOnLoad = openOnLoad;
        // Adding the id here, rather than only remembering it, makes the first Refresh draw that
        // contact with its edit form open.
        if (openOnLoad is Guid id)
            editingIds.Add(id);
        contactList = new ProgressiveList<ContactRow>(ContactsList);
    }

    protected override void OnAppearing()
    {
        base.OnAppearing();
        Refresh();
    }

    private void Refresh()
    {
        var all = FileManager.LoadContacts()
            .OrderBy(c => c.Name, System.StringComparer.OrdinalIgnoreCase)
            .ThenBy(c => c.Surname, System.StringComparer.OrdinalIgnoreCase)
            .ToList();

        EmptyHint.IsVisible = all.Count == 0;

        bool canInviteAnyone = Capabilities.CanIssueBoatInvite;
        // Anyone can suggest a person to the host, even without direct
        // connectivity to the boat, as long as this phone knows who the host
        // is (see BoatSuggestionService). The direct invite takes priority
        // when both are possible.
        bool canSuggestAnyone = !canInviteAnyone && BoatSuggestionService.CanSuggest;
        // Crew lists are only read when an invite or suggestion button could show. Otherwise both
        // sets stay empty, so alreadyKnown is false for every contact and renamesCrew is false
        // too.
        var allCrew = (canInviteAnyone || canSuggestAnyone)
            ? FileManager.LoadAllKnownCrew()
            : new System.Collections.Generic.List<CrewMember>();
        // Built once for the whole page, not rechecked per contact.
        var linked = allCrew.Where(c => c.ContactId is not null).Select(c => c.ContactId!.Value).ToHashSet();
        // Crew entries are keyed as "Name|Surname", trimmed and compared ignoring case, so
        // "Ann|Lee" matches a contact "ann " / "LEE". A null name or surname on a crew entry
        // counts as empty. This matching catches crew added before any link to a contact existed.
        var crewNames = allCrew.Select(c => (c.Name ?? "").Trim() + "|" + (c.Surname ?? "").Trim()).ToHashSet(System.StringComparer.OrdinalIgnoreCase);

        var rows = all.Select(c =>
        {
            // Already on a boat (its crew list, or matched by name) --
            // suggesting/inviting again would just add a duplicate.
            bool alreadyKnown = linked.Contains(c.Id)
                || crewNames.Contains(c.Name.Trim() + "|" + c.Surname.Trim());
            // The invite and suggest flags can never both be true for the same row, because
            // canSuggestAnyone already excludes canInviteAnyone. The rename warning only shows
            // when this phone can invite and the contact is already on a boat.
            return new ContactRow(c,
                editingIds.Contains(c.Id),
                canInvite: canInviteAnyone && !alreadyKnown,
                canSuggest: canSuggestAnyone && !alreadyKnown,
                renamesCrew: canInviteAnyone && alreadyKnown);
        }).ToList();
        foreach (var r in rows.Where(r => r.IsEditing))
        {
            var prev = shownRows.FirstOrDefault(p => p.Id == r.Id && p.IsEditing);
            if (prev is null)
                continue;
            r.EditName = prev.EditName;
            r.EditSurname = prev.EditSurname;
            r.EditPhone = prev.EditPhone;
            r.EditEmail = prev.EditEmail;
            r.EditNotes = prev.EditNotes;
        }
        shownRows = rows;
        // Rows are rebuilt from storage on every refresh; edit-form text comes from the saved
        // contact, except in forms that stay open, which keep what was typed. The second argument is true once the page has
        // scrolled past half a unit, so the list can keep its place instead of jumping back to the
        // top.
        contactList.Show(rows, ContactsScroll.ScrollY > 0.5);
    }

    private async void OnInviteClicked(object sender, System.EventArgs e)
    {
        if ((sender as Button)?.BindingContext is not ContactRow row)
            return;

        // The contact is looked up fresh rather than taken from the row, because it could have
        // been deleted or changed since the last refresh. If it is gone, the list is redrawn and
        // nothing else happens.
        var contact = FileManager.LoadContacts().FirstOrDefault(c => c.Id == row.Id);
        if (contact is null)
        {
            Refresh();
            return;
        }
        if (!await Dialogs.ShowAlert(this, "Invite to this boat",
                $"Add {contact.DisplayName} to this boat's crew list and send an invitation. You can assign roles later in the Crew Directory.",
                "Add and invite", "Cancel"))
            return;
        // The crew list is saved before BoatInvitePage opens, so the new member is already stored
        // even if the invite is never sent. The list is refreshed first so that, on return, this
        // contact shows as already known and no longer offers Invite.
        var allCrew = FileManager.LoadAllKnownCrew();
        var member = ContactLink.NewCrewMemberFrom(contact);
        // The new member starts as available and in the watch. As the dialog says, roles are
        // assigned later in the Crew Directory.
        member.IsAvailable = true;
        member.InWatch = true;
        allCrew.Add(member);
        FileManager.SaveAllKnownCrew(allCrew);
        Refresh();
        await Navigation.PushAsync(new BoatInvitePage(member));
    }

    // Opens a WhatsApp chat with the contact. Best effort -- if nothing
    // answers the link, say so rather than doing nothing, since nothing
    // visible would have happened.
    private async void OnWhatsAppClicked(object sender, System.EventArgs e)
    {
        try
        {
            if ((sender as Button)?.BindingContext is not ContactRow row)
                return;
            var contact = FileManager.LoadContacts().FirstOrDefault(c => c.Id == row.Id);
            if (contact is null)
            {
                Refresh();
                return;
            }

            // The region code can be null when the phone's region can't be read. In that case
            // WhatsAppLink.Resolve has no country to guess from.
            var (isoCode, regionName) = PhoneRegion();
            var link = WhatsAppLink.Resolve(contact.Phone, isoCode);
            // Anything other than a Resolved result means the number couldn't be turned into an
            // international one.
            if (link is not WhatsAppLink.Resolved resolved)
            {
                // No country code to go on -- say what's needed.
                await Dialogs.ShowAlert(this, "WhatsApp needs the country code",
                    $"I can't turn {contact.DisplayName}'s number into one WhatsApp understands. Edit it so it starts with + and the country code, for example +44 7700 900123.",
                    "OK");
                return;
            }

            // Saying what the link was built from is what makes a wrong guess
            // visible and correctable in one tap, rather than a message sent
            // to the wrong country.
            if (resolved.CountryCodeAdded)
            {
                bool ready = await Dialogs.ShowAlert(this, "WhatsApp",
                    $"{contact.DisplayName}'s number has no country code, so I've used +{resolved.CountryCode}" +
                    (regionName.Length > 0 ? $" ({regionName}), from this phone's settings" : "") +
                    $": {resolved.Display}. Open WhatsApp with that number?",
                    "Open WhatsApp", "Cancel");
                if (!ready)
                    return;
            }

            // Best effort: if an app answers, it opens the chat; if not, say so,
            // since nothing visible would have happened.
            bool opened = false;
            // OpenAsync returning false and OpenAsync throwing both lead to the same "couldn't
            // open" alert. A throw is logged as well.
            try { opened = await Launcher.Default.OpenAsync(new System.Uri(resolved.Url)); }
            catch (System.Exception err) { CrashLog.Record("Contacts: opening WhatsApp", err); }
            if (!opened)
            {
                await Dialogs.ShowAlert(this, "Couldn't open WhatsApp",
                    $"Nothing on this phone would open the chat. The number is {resolved.Display}.",
                    "OK");
            }
        }
        catch (System.Exception err) { CrashLog.Record("Contacts: WhatsApp", err); }
    }

    // Powers the Email button on a list card. Opens this phone's own email
    // app with the person's address already filled in (see
    // EmailLink.Recipients). If no email app will take it, the address is
    // copied to the clipboard and shown instead of showing nothing.
    private async void OnEmailClicked(object sender, System.EventArgs e)
    {
        try
        {
            if ((sender as Button)?.BindingContext is not ContactRow row)
                return;
            var contact = FileManager.LoadContacts().FirstOrDefault(c => c.Id == row.Id);
            if (contact is null)
            {
                Refresh();
                return;
            }

            var to = EmailLink.Recipients(contact.Email);
            if (to.Count == 0)
            {
                await Dialogs.ShowAlert(this, "No email address to use",
                    $"I can't find an email address in what's written for {contact.DisplayName} " +
                    $"(\"{(contact.Email ?? "").Trim()}\"). Edit the contact and check it.",
                    "OK");
                return;
            }

            if (await OpenMailAppAsync(to))
                return;

            var address = string.Join(", ", to);
            bool copied = false;
            // If copying to the clipboard fails, the address is still shown in the alert; only the
            // clipboard wording is left out.
            try { await Clipboard.Default.SetTextAsync(address); copied = true; }
            catch (System.Exception) { /* the address is still shown below */ }
            await Dialogs.ShowAlert(this, "Couldn't open an email app",
                $"Nothing on this phone would open an email. The address is {address}" +
                (copied ? ", and it's on your clipboard." : "."),
                "OK");
        }
        catch (System.Exception err) { CrashLog.Record("Contacts: Email", err); }
    }

    // Compose first: it builds the message in an actual email app rather than
    // leaning entirely on a mailto: link. mailto: is the fallback for devices
    // whose email app doesn't take the compose hand-off. Returns false when
    // neither worked; the caller says so rather than doing nothing.
    private static async System.Threading.Tasks.Task<bool> OpenMailAppAsync(IReadOnlyList<string> to)
    {
        // A compose failure is held back rather than logged straight away. It is only recorded if
        // the mailto fallback also fails, so a failure that the fallback recovers from leaves
        // nothing in the log.
        System.Exception? composeError = null;
        try
        {
            // When compose isn't supported, nothing is thrown and composeError stays null. The
            // code falls through to mailto without logging anything.
            if (Email.Default.IsComposeSupported)
            {
                await Email.Default.ComposeAsync(new EmailMessage
                {
                    To = to.ToList(),
                });
                return true;
            }
        }
        catch (System.Exception err) { composeError = err; }
        try
        {
            if (await Launcher.Default.OpenAsync(new System.Uri(EmailLink.MailtoUri(to))))
                return true;
        }
        catch (System.Exception err) { CrashLog.Record("Contacts: opening a mailto link", err); }

        if (composeError is not null)
            CrashLog.Record("Contacts: composing an email", composeError);
        return false;
    }

    // The two-letter code and display name of this phone's region setting,
    // offered to WhatsAppLink as a guess for numbers without a country code.
    // The code is null when the region can't be read.
    private static (string ISOCode, string DisplayName) PhoneRegion()
    {
        try
        {
            var region = System.Globalization.RegionInfo.CurrentRegion;
            return (region.TwoLetterISORegionName, region.DisplayName);
        }
        catch (System.Exception) { return (null!, ""); }
    }

    private async void OnSuggestClicked(object sender, System.EventArgs e)
    {
        if ((sender as Button)?.BindingContext is not ContactRow row)
            return;
        // Looked up fresh, not from the list row -- the contact could have
        // been changed or deleted since this page last refreshed.
        var contact = FileManager.LoadContacts().FirstOrDefault(c => c.Id == row.Id);
        if (contact is null)
        {
            Refresh();
            return;
        }
        // A false result shows LastError when the service sets one, otherwise a general
        // connectivity hint.
        if (await BoatSuggestionService.SuggestAsync(contact))
        {
            await Dialogs.ShowAlert(this, "Sent",
                $"{contact.DisplayName} has been passed on to the skipper.", "OK");
        }
        else
        {
            await Dialogs.ShowAlert(this, "Not sent yet",
                BoatSuggestionService.LastError ?? "Something went wrong. Try again when this phone has internet, or on the same WiFi as the host phone.", "OK");
        }
    }

    private void OnShowAddFormClicked(object sender, System.EventArgs e)
        => SetAddFormOpen(true);

    private void OnCancelAddClicked(object sender, System.EventArgs e)
    {
        ClearNewFields();
        SetAddFormOpen(false);
    }

    private void SetAddFormOpen(bool open)
    {
        AddContactCard.IsVisible = open;
        AddContactButton.IsVisible = !open;
    }

    private void ClearNewFields()
    {
        NewNameEntry.Text = "";
        NewSurnameEntry.Text = "";
        NewPhoneEntry.Text = "";
        NewEmailEntry.Text = "";
        NewNotesEntry.Text = "";
    }

    private async void OnAddClicked(object sender, System.EventArgs e)
    {
        // Only the first name is required. Every field is trimmed before saving, and an empty
        // optional field is stored as an empty string, never null.
        var name = (NewNameEntry.Text ?? "").Trim();
        if (name.Length == 0)
        {
            await Dialogs.ShowAlert(this, "Add a contact", "Give them a first name first.", "OK");
            return;
        }

        var entries = FileManager.LoadContacts();
        entries.Add(new ContactEntry
        {
            Name = name,
            Surname = (NewSurnameEntry.Text ?? "").Trim(),
            Phone = (NewPhoneEntry.Text ?? "").Trim(),
            Email = (NewEmailEntry.Text ?? "").Trim(),
            Notes = (NewNotesEntry.Text ?? "").Trim(),
        });
        FileManager.SaveContacts(entries);

        ClearNewFields();
        SetAddFormOpen(false);
        Refresh();
    }

    private void OnEditClicked(object sender, System.EventArgs e)
    {
        if ((sender as Button)?.BindingContext is not ContactRow row)
            return;
        editingIds.Add(row.Id);
        Refresh();
    }

    // Leaves edit mode; Refresh() rebuilds the row from storage, so any
    // unsaved changes in the form are dropped.
    private void OnCancelEditClicked(object sender, System.EventArgs e)
    {
        if ((sender as Button)?.BindingContext is not ContactRow row)
            return;
        editingIds.Remove(row.Id);
        Refresh();
    }

    private async void OnSaveEditClicked(object sender, System.EventArgs e)
    {
        if ((sender as Button)?.BindingContext is not ContactRow row)
            return;

        // EditName is set from item.Name when the row is built and updated by the TwoWay binding.
        // Trim is called on it directly, with no null check.
        var name = row.EditName.Trim();
        if (string.IsNullOrWhiteSpace(name))
        {
            await Dialogs.ShowAlert(this, "Edit contact", "Give them a first name first.", "OK");
            return;
        }

        var entries = FileManager.LoadContacts();
        var entry = entries.FirstOrDefault(c => c.Id == row.Id);
        // If the contact was deleted elsewhere while this form was open, nothing is saved, but the
        // row still leaves edit mode below.
        if (entry is not null)
        {
            // Remembered before overwriting, for ContactLink.CarryNameToCrewList
            // and ContactLink.CarryDetailsToCrewList.
            var oldName = entry.Name;
            var oldSurname = entry.Surname;
            var oldPhone = entry.Phone;
            var oldEmail = entry.Email;
            entry.Name = name;
            entry.Surname = row.EditSurname.Trim();
            entry.Phone = row.EditPhone.Trim();
            entry.Email = row.EditEmail.Trim();
            entry.Notes = row.EditNotes.Trim();
            FileManager.SaveContacts(entries);
            try
            {
                // The rename is only carried over when the name or surname actually changed,
                // compared case-sensitively after trimming. The phone and email step below runs on
                // every save.
                if (oldName != entry.Name || oldSurname != entry.Surname)
                    ContactLink.CarryNameToCrewList(entry, oldName, oldSurname);
            }
            catch (System.Exception err) { CrashLog.Record("Contacts: carrying a rename to the crew list", err); }
            // Also carries phone and email to a linked crew list entry.
            try { ContactLink.CarryDetailsToCrewList(entry, oldPhone, oldEmail); }
            catch (System.Exception err) { CrashLog.Record("Contacts: carrying phone and email to the crew list", err); }
        }

        editingIds.Remove(row.Id);
        Refresh();
    }

    private async void OnDeleteClicked(object sender, System.EventArgs e)
    {
        if ((sender as Button)?.BindingContext is not ContactRow row)
            return;

        if (!await Dialogs.ShowAlert(this, "Delete contact?", row.DisplayName, "Delete", "Cancel"))
            return;

        var entries = FileManager.LoadContacts();
        // Only the contact is removed. Crew entries that were copied from it or linked to it stay
        // on their boats.
        entries.RemoveAll(c => c.Id == row.Id);
        FileManager.SaveContacts(entries);

        // The id is also dropped from editingIds, so a later contact can't open in edit mode under
        // a stale entry.
        editingIds.Remove(row.Id);
        Refresh();
    }
}
