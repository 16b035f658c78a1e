namespace SyneVan;

public partial class CrewDetailsPage : ContentPage
{
    readonly CrewMember member;
    /// <summary>True when this page is the first step after Settings → Set up, so Save
    /// carries straight on to Your boats rather than going back.</summary>
    readonly bool isFirstTimeSetup;

    // Day / month / year dropdowns for the two dates here.
    readonly DirtyGuard dirty = new DirtyGuard();
    readonly List<int> dobYears = new();
    readonly List<int> expiryYears = new();
    const int DobYearOpensAt = 1990; // where the date-of-birth year dropdown opens

    // Only a crew member's own record claims the name fields. Adding or
    // editing someone else's record just saves their details on this phone.
    bool IsOwnRecord => member.Id == AppSettings.MyCrewId;

    public CrewDetailsPage(CrewMember member, bool isFirstTimeSetup = false)
    {
        InitializeComponent();
        NavBarView.ConfirmLeave = () => dirty.ConfirmLeaveAsync(this, SaveAsync);
        Shell.SetBackButtonBehavior(this, new BackButtonBehavior { Command = new Command(async () => await LeaveIfConfirmedAsync()) });

        this.member = member;
        this.isFirstTimeSetup = isFirstTimeSetup;

        CrewNameLabel.Text = string.IsNullOrWhiteSpace(member.DisplayName) ? "Crew member" : member.DisplayName;
        AvatarHost.Content = IconDecor.Initials(CrewNameLabel.Text, 52);

        // Their own record claims the name; someone else's record doesn't
        // have one here. Hide the card rather than show two empty fields.
        NameCard.IsVisible = IsOwnRecord;

        NameEntry.Text = member.Name;
        SurnameEntry.Text = member.Surname;

        BuildDateDropdowns();
        SetDatePickers(DobDayPicker, DobMonthPicker, DobYearPicker, dobYears, member.DateOfBirth);
        SetDatePickers(ExpiryDayPicker, ExpiryMonthPicker, ExpiryYearPicker, expiryYears, member.PassportExpiry);
        DobYearPicker.Focused += OnDobYearFocused;

        NationalityEntry.Text = member.Nationality;
        PassportEntry.Text = member.PassportNumber;
        PlaceOfBirthEntry.Text = member.PlaceOfBirth;

        PhoneEntry.Text = member.Phone;
        EmailEntry.Text = member.Email;

        IceNameEntry.Text = member.EmergencyContactName;
        IceRelationshipEntry.Text = member.EmergencyContactRelationship;
        IcePhoneEntry.Text = member.EmergencyContactPhone;

        // Filling the fields above raises TextChanged before these handlers exist, so loading the
        // record does not mark the form dirty.
        foreach (var entry in new[] { NameEntry, SurnameEntry, PhoneEntry, EmailEntry,
                                      NationalityEntry, PassportEntry, PlaceOfBirthEntry,
                                      IceNameEntry, IceRelationshipEntry, IcePhoneEntry })
        {
            entry.TextChanged += (_, _) => dirty.MarkDirty();
        }
        foreach (var picker in new[] { DobDayPicker, DobMonthPicker, DobYearPicker,
                                       ExpiryDayPicker, ExpiryMonthPicker, ExpiryYearPicker })
        {
            picker.SelectedIndexChanged += (_, _) => dirty.MarkDirty();
        }
    }

    async void OnSaveClicked(object? sender, EventArgs e)
    {
        // SaveAsync returns false after it shows its own alert, and the page stays open.
        if (!await SaveAsync()) return;

        if (isFirstTimeSetup)
            await Navigation.PushAsync(new MyBoatsPage());
        else
            await Navigation.PopAsync();
    }

    // Returns false (leaving the form open) if the name is missing on the
    // member's own record, or a date is incomplete or impossible.
    async Task<bool> SaveAsync()
    {
        if (IsOwnRecord)
        {
            // On the member's own record a first name is required; the surname may be empty.
            var name = (NameEntry.Text ?? "").Trim();
            if (string.IsNullOrWhiteSpace(name))
            {
                await Dialogs.ShowAlert(this, "Name needed", "Enter your name.", "OK");
                return false;
            }
            // Someone else's record keeps the Name and Surname it already has, because the name
            // card is hidden and its fields are never read.
            member.Name = name;
            member.Surname = (SurnameEntry.Text ?? "").Trim();
        }

        // Both dates are checked before any field is written, so a bad date leaves the member
        // untouched.
        if (!TryReadDatePickers(DobDayPicker, DobMonthPicker, DobYearPicker, dobYears, out var dob))
        {
            await Dialogs.ShowAlert(this, "Check the date of birth",
                "Pick the day, month and year — or leave all three blank.", "OK");
            return false;
        }

        if (!TryReadDatePickers(ExpiryDayPicker, ExpiryMonthPicker, ExpiryYearPicker, expiryYears, out var expiry))
        {
            await Dialogs.ShowAlert(this, "Check the passport expiry",
                "Pick the day, month and year — or leave all three blank.", "OK");
            return false;
        }

        member.DateOfBirth = dob;
        member.PassportExpiry = expiry;
        member.Nationality = NationalityEntry.Text?.Trim() ?? "";
        member.PassportNumber = PassportEntry.Text?.Trim() ?? "";
        member.PlaceOfBirth = PlaceOfBirthEntry.Text?.Trim() ?? "";

        member.Phone = PhoneEntry.Text?.Trim() ?? "";
        member.Email = EmailEntry.Text?.Trim() ?? "";

        member.EmergencyContactName = IceNameEntry.Text?.Trim() ?? "";
        member.EmergencyContactRelationship = IceRelationshipEntry.Text?.Trim() ?? "";
        member.EmergencyContactPhone = IcePhoneEntry.Text?.Trim() ?? "";

        PersistIdDocs();
        // Clear comes after persisting, so the guard still reports unsaved changes if saving
        // throws.
        dirty.Clear();

        // Push the updated name back to the host, if this phone has been accepted.
        if (IsOwnRecord) BoatProfileService.PushSoon();
        return true;
    }

    async void OnPolicyLinkTapped(object? sender, TappedEventArgs e) => await PrivacyPolicy.OpenAsync(this, "https://crew-app.example/privacy#details");

    protected override bool OnBackButtonPressed()
    {
        // Going back with no changes skips the prompt.
        if (!dirty.IsDirty) return base.OnBackButtonPressed();
        _ = LeaveIfConfirmedAsync();
        // Returning true cancels the system back; LeaveIfConfirmedAsync pops the page itself once
        // the user confirms.
        return true;
    }

    async Task LeaveIfConfirmedAsync()
    {
        if (await dirty.ConfirmLeaveAsync(this, SaveAsync))
            await Navigation.PopAsync();
    }

    // Opens on 1990 rather than scrolling all 110 years first.
    void OnDobYearFocused(object? sender, FocusEventArgs e)
    {
        // A year already chosen wins; otherwise the list opens at DobYearOpensAt. That year is in
        // the list only while it falls inside the 110-year span (or a stored year widens it).
        int i = DobYearPicker.SelectedIndex >= 0 ? DobYearPicker.SelectedIndex : dobYears.IndexOf(DobYearOpensAt);
        PickerOpenAt.Show(DobYearPicker, i);
    }

    // ── Date dropdowns ───────────────────────────────────────────────
    // Month is text, so nobody has to work out which number a month is.
    static readonly string[] MonthNames =
        { "Jan", "Feb", "Mar", "Apr", "May", "Jun", "Jul", "Aug", "Sep", "Oct", "Nov", "Dec" };

    void BuildDateDropdowns()
    {
        var days = Enumerable.Range(1, 31).Select(d => d.ToString()).ToList();
        DobDayPicker.ItemsSource = new List<string>(days);
        DobMonthPicker.ItemsSource = new List<string>(MonthNames);
        ExpiryDayPicker.ItemsSource = new List<string>(days);
        ExpiryMonthPicker.ItemsSource = new List<string>(MonthNames);

        // Year range. The upper end has to stretch to whatever is stored —
        // otherwise a passport already past its old upper bound could not be re-saved.
        int nowYear = DateTime.Today.Year;
        // The year lists have to be filled before SetDatePickers runs, because it finds the
        // selected row with IndexOf on these lists.
        FillYears(dobYears, nowYear - 110, nowYear, member.DateOfBirth.Year);
        FillYears(expiryYears, nowYear - 15, nowYear + 20, member.PassportExpiry.Year);
        DobYearPicker.ItemsSource = dobYears.Select(y => y.ToString()).ToList();
        ExpiryYearPicker.ItemsSource = expiryYears.Select(y => y.ToString()).ToList();
    }

    // A date already stored that sits outside the default span stretches the list
    // to fit it — otherwise there is no row to highlight and re-saving the record
    // would silently blank that field.
    static void FillYears(List<int> target, int min, int max, int storedYear)
    {
        // A default DateTime has year 1, so an empty stored date never widens the range. Example
        // with the year at 2025: the expiry list runs 2010–2045, and a stored 2048 stretches it to
        // 2010–2048.
        if (storedYear > 1)
        {
            min = Math.Min(min, storedYear);
            max = Math.Max(max, storedYear);
        }
        target.Clear();
        for (int y = min; y <= max; y++) target.Add(y);
    }

    static void SetDatePickers(Picker day, Picker month, Picker year, List<int> years, DateTime value)
    {
        // A default value means no date is stored, so all three dropdowns stay blank; blank
        // dropdowns also read back as default on save.
        if (value == default)
        {
            day.SelectedIndex = month.SelectedIndex = year.SelectedIndex = -1;
            return;
        }
        // Day and month items start at 1, so their indexes are the value minus one.
        day.SelectedIndex = value.Day - 1;
        month.SelectedIndex = value.Month - 1;
        // FillYears has already widened the list to take the stored year, so this index is found
        // and a re-save keeps the date.
        year.SelectedIndex = years.IndexOf(value.Year);
    }

    // All three blank reads as "no date"; any other partial combination is an error.
    static bool TryReadDatePickers(Picker day, Picker month, Picker year, List<int> years, out DateTime date)
    {
        date = default;
        bool anyBlank = day.SelectedIndex < 0 || month.SelectedIndex < 0 || year.SelectedIndex < 0;
        // Some blank: the result is true only when all three are blank, with date left as default,
        // which the callers store as "no date".
        if (anyBlank) return day.SelectedIndex < 0 && month.SelectedIndex < 0 && year.SelectedIndex < 0;

        int d = day.SelectedIndex + 1, m = month.SelectedIndex + 1, y = years[year.SelectedIndex];
        // DaysInMonth uses the chosen year, so 29 Feb is accepted only in a leap year; every day
        // picker lists 1–31 whatever the month.
        if (d > DateTime.DaysInMonth(y, m)) return false; // 31 February
        date = new(y, m, d);
        return true;
    }

    async void OnClearClicked(object? sender, EventArgs e)
    {
        string message = $"Remove {member.DisplayName}'s phone, email, emergency contact, DOB, nationality, " +
                         $"passport, and place of birth?";
        // The note about the host copy appears only on the member's own record, and only when
        // BoatClaimService.CanClaim is true.
        if (IsOwnRecord && BoatClaimService.CanClaim)
            message += "\n\nThis only clears this phone. A copy already sent to the host phone " +
                       "stays there until whoever runs the boat removes it.";

        if (!await Dialogs.ShowAlert(this, "Clear personal details?", message, "Clear", "Cancel"))
            return;

        // Name and Surname are kept, so PersistIdDocs still writes the name while it blanks
        // everything else.
        member.DateOfBirth = default;
        member.PassportExpiry = default;
        member.Nationality = "";
        member.PassportNumber = "";
        member.PlaceOfBirth = "";
        member.Phone = "";
        member.Email = "";
        member.EmergencyContactName = "";
        member.EmergencyContactRelationship = "";
        member.EmergencyContactPhone = "";

        PersistIdDocs();
        dirty.Clear();
        // Clearing always goes back, even during first-time setup.
        await Navigation.PopAsync();
    }

    void PersistIdDocs()
    {
        var all = FileManager.LoadAllKnownCrew();
        int idx = all.FindIndex(c => c.Id == member.Id);
        // phoneSource stays null for a member not yet saved, so the contact carry-over below runs
        // only when a saved record exists.
        CrewMember? phoneSource = null;   // the saved record, to carry phone and email from
        string contactPhone = "", contactEmail = "";
        if (idx >= 0)
        {
            var existing = all[idx];
            // The old phone and email are captured before they are overwritten, so ContactLink can
            // match the contact by the previous values.
            contactPhone = existing.Phone ?? "";
            contactEmail = existing.Email ?? "";
            phoneSource = existing;
            existing.Name = member.Name;
            existing.Surname = member.Surname;
            existing.DateOfBirth = member.DateOfBirth;
            existing.PassportExpiry = member.PassportExpiry;
            existing.Nationality = member.Nationality;
            existing.PassportNumber = member.PassportNumber;
            existing.PlaceOfBirth = member.PlaceOfBirth;
            existing.Phone = member.Phone;
            existing.Email = member.Email;
            existing.EmergencyContactName = member.EmergencyContactName;
            existing.EmergencyContactRelationship = member.EmergencyContactRelationship;
            existing.EmergencyContactPhone = member.EmergencyContactPhone;
            // The typed time is stamped on the stored instance that gets saved, not on the page's
            // copy.
            PassportDetails.MarkTyped(existing, DateTime.Now);
        }
        else
        {
            // With no matching Id, this page's own instance is added to the list and saved.
            PassportDetails.MarkTyped(member, DateTime.Now);
            all.Add(member);
        }
        FileManager.SaveAllKnownCrew(all);

        // A phone or email typed here for someone else is carried to their
        // contact, so it shows on the People page too.
        if (phoneSource != null && !IsOwnRecord)
        {
            // A failed contact update is only logged; the crew record has already been saved
            // above.
            try
            {
                var contacts = FileManager.LoadContacts();
                if (ContactLink.CarryDetailsToContact(phoneSource, contactPhone, contactEmail, contacts))
                    FileManager.SaveContacts(contacts);
            }
            catch (Exception ex) { CrashLog.Record("Personal: carrying phone and email to the contact", ex); }
        }

        // Keep a race-crew copy current too if this member happens to be aboard.
        // Name only — the ID documents live solely on the main record above.
        var race = FileManager.LoadRaceCrew();
        // The race list gets the name only. The ID fields here are never written to it.
        var raceCopy = race.FirstOrDefault(c => c.Id == member.Id);
        if (raceCopy != null)
        {
            raceCopy.Name = member.Name;
            raceCopy.Surname = member.Surname;
            FileManager.SaveRaceCrew(race);
        }
    }
}
