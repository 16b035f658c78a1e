/*
 * Drives the app's crew features end to end through a simulated phone. Each test welcomes a new
 * user and sends text commands such as menu, tap, type, pick, check and go to a Device. It then
 * checks both the screen text each command returns and the data read back through FileManager and
 * AppSettings. The private helpers build shared setups in a fixed order: AddBob adds a helm to the
 * Crew Directory, and PlanRace plans a race and can start it. RaceCrew needs both before it can
 * pick the race crew, and GenerateSchedule expects to begin on that race crew page with no watch
 * system chosen. Since AppSettings and FileManager are reached by type name, each assertion reads
 * whichever Device is open, so the export tests close the first phone before opening the second.
 */
namespace SyneVan.Tests;

/// <summary>The crew jobs (issue 7), each tried through the app as a new user would.</summary>
public class CrewTests
{
    /// <summary>
    /// Finds the welcomed user's own record among all known crew by the id AppSettings holds;
    /// Single throws if no record or more than one has that id, so a test fails here rather than
    /// checking the wrong person.
    /// </summary>
    static CrewMember Me() => FileManager.LoadAllKnownCrew().Single(c => c.Id == AppSettings.MyCrewId);

    /// <summary>Bob Smith joins the Crew Directory from a new contact, as a Helm.</summary>
    static void AddBob(Device phone)
    {
        // Each step depends on the page the one before opened: the new contact is made from inside
        // the add crew form, and the role and the final add are tapped after the contact form's
        // Add.
        phone.Send("menu Crew Directory");
        phone.Send("tap AddCrewButton");
        phone.Send("tap ChooseContactButton");
        phone.Send("tap NewContactButton");
        phone.Send("type NewNameEntry Bob");
        phone.Send("type NewSurnameEntry Smith");
        phone.Send("type NewPhoneEntry 07700900123");
        phone.Send("tap Add");
        phone.Send("tap Helm");
        phone.Send("tap AddCrewMemberButton");
    }

    /// <summary>An upcoming race on the Race calendar (Cowes to Cherbourg); started when asked.</summary>
    static void PlanRace(Device phone, bool start)
    {
        // Starts from the race route so Set up is on screen; the two ports typed here are what the
        // crew manifest test later finds, by the arrival port's label.
        phone.Send("go //race");
        phone.Send("tap Set up");
        phone.Send("tap AddUpcomingButton");
        phone.Send("type RaceNameEntry Autumn Cup");
        phone.Send("pick CoursePicker Offshore Passage");
        phone.Send("type LastPortEntry Cowes");
        phone.Send("type NextPortEntry Cherbourg");
        phone.Send("tap Save");
        // With start false the race stays upcoming, which the availability test relies on when it
        // expects the race listed under My availability.
        if (!start) return;
        // The taps after Start answer the prompts that follow it, leaving a started race for
        // RaceCrew to open the crew page of.
        phone.Send("tap Start");
        phone.Send("tap StartNewRaceButton");
        phone.Send("tap Start new");
        phone.Send("tap OK");
    }

    /// <summary>Anna and Bob on the started race's crew.</summary>
    static void RaceCrew(Device phone)
    {
        // The member is added before the race is started so both names can be picked from the
        // available crew list, where the welcomed user appears by first name only.
        AddBob(phone);
        PlanRace(phone, start: true);
        phone.Send("go //race/racecrew");
        phone.Send("tap AvailableCrewButton");
        phone.Send("tap Bob Smith");
        phone.Send("tap Anna");
        phone.Send("tap AddSelectedButton");
    }

    /// <summary>From the race crew: no watch system yet, so Watch Setup picks 4x4 and generates the schedule.</summary>
    static string GenerateSchedule(Device phone)
    {
        // This assertion is the helper's precondition: the schedule button must first report that
        // no watch system is set, so a second call, or a call after a system is chosen, fails
        // here.
        Assert.Contains("No watch system", phone.Send("tap PrimaryScheduleButton"));
        phone.Send("tap OK");
        phone.Send("tap ChangeSystemButton");
        phone.Send("tap 4x4");
        phone.Send("tap Choose this system");
        // The reply to Generate is kept before OK dismisses it, so callers can check its wording,
        // such as the shifts created message.
        var said = phone.Send("tap GenerateButton");
        phone.Send("tap OK");
        return said;
    }

    [Fact]
    public void CrewHubShowsTheProfileAndEachTileOpensItsPage()
    {
        // Welcome sets up the user and returns the device; using disposes it when the test ends,
        // so the next test starts with a new app.
        using var phone = new Device().Welcome("Anna");
        Assert.Contains("Label \"Anna\"", phone.Send("menu Crew"));
        // Each tile must open its own page, shown in brackets in the screen text, and back must
        // return to the hub, so a broken tile fails on its own pair.
        foreach (var (tile, page) in new[] { ("Personal", "CrewDetailsPage"), ("My availability", "MyAvailabilityPage"),
                     ("Sailing CV", "SailingCvPage"), ("My boats", "MyBoatsPage"), ("My diary", "MyDiaryPage"),
                     ("Roles", "MyRolesPage"), ("Reminders", "CrewRemindersPage"), ("Contacts", "ContactsPage") })
        {
            Assert.Contains($"({page})", phone.Send("tap " + tile));
            Assert.Contains("(MyDetailsPage)", phone.Send("back"));
        }
    }

    [Fact]
    public void PersonalDetailsAreSavedAndClearKeepsOnlyTheName()
    {
        using var phone = new Device().Welcome("Anna");
        phone.Send("menu Crew");
        phone.Send("tap Personal");
        phone.Send("type SurnameEntry Berg");
        phone.Send("type PhoneEntry +44 7700 900001");
        phone.Send("type EmailEntry anna@sea.org");
        phone.Send("pick DobDayPicker 3");
        phone.Send("pick DobMonthPicker Mar");
        phone.Send("pick DobYearPicker 1990");
        phone.Send("type IceNameEntry Bob");
        phone.Send("type PassportEntry 123456789");
        // Saving returns to the hub, whose label joins the first name and the typed surname.
        Assert.Contains("Label \"Anna Berg\"", phone.Send("tap Save"));
        var me = Me();
        // The three pickers combine into one saved date of birth, compared together with the other
        // saved fields in a single tuple.
        Assert.Equal(("+44 7700 900001", "anna@sea.org", "123456789", new DateTime(1990, 3, 3)),
            (me.Phone, me.Email, me.PassportNumber, me.DateOfBirth));

        phone.Send("tap Personal");
        // Clear all asks first; nothing is cleared until the confirming Clear.
        Assert.Contains("Clear personal details?", phone.Send("tap Clear all"));
        phone.Send("tap Clear");
        me = Me();
        // After clearing, the name and surname stay while phone, email and passport number are
        // emptied.
        Assert.Equal(("Anna", "Berg", "", "", ""), (me.Name, me.Surname, me.Phone, me.Email, me.PassportNumber));
    }

    [Fact]
    public void PersonalDetailsRefuseAnImpossibleOrHalfDateOfBirth()
    {
        using var phone = new Device().Welcome("Anna");
        phone.Send("menu Crew");
        phone.Send("tap Personal");
        // The phone number is typed first so the last check can tell whether anything was written:
        // it must still be empty.
        phone.Send("type PhoneEntry 0123");
        // Day 31 with February gives no real date, so Save must refuse it though each picker holds
        // a valid value.
        phone.Send("pick DobDayPicker 31");
        phone.Send("pick DobMonthPicker Feb");
        phone.Send("pick DobYearPicker 1990");
        Assert.Contains("Check the date of birth", phone.Send("tap Save"));
        phone.Send("tap OK");
        // Day 1 makes the birth date valid, so the second refusal can only come from the passport
        // expiry.
        phone.Send("pick DobDayPicker 1");
        phone.Send("pick ExpiryMonthPicker Jan");   // an expiry with no day or year
        Assert.Contains("Check the passport expiry", phone.Send("tap Save"));
        phone.Send("tap OK");
        Assert.Equal("", Me().Phone);               // nothing written while a date is wrong
    }

    [Fact]
    public void RolesAreSavedAndLeavingWithUnsavedChangesAsksFirst()
    {
        using var phone = new Device().Welcome("Anna");
        phone.Send("menu Crew");
        phone.Send("tap Roles");
        // Ticking a role without saving makes back ask before leaving, and Keep editing must stay
        // on the roles page with the tick kept.
        phone.Send("tap Helm");
        Assert.Contains("You have unsaved changes", phone.Send("back"));
        Assert.Contains("(MyRolesPage)", phone.Send("tap Keep editing"));
        phone.Send("tap Navigator");
        Assert.Contains("(MyDetailsPage)", phone.Send("tap Save"));
        // Both ticked roles are saved, in the order they were ticked.
        Assert.Equal(["Helm", "Navigator"], Me().Roles);
    }

    [Fact]
    public void SavingRemindersRearmsThePhonesAlertsAndPushesToTheWatch()
    {
        using var phone = new Device().Welcome("Anna");
        // A schedule is generated first so the watch has something to receive, and the first
        // alerts check shows no medication alert exists before the save.
        RaceCrew(phone);
        GenerateSchedule(phone);
        Assert.DoesNotContain("Medication", phone.Send("alerts"));
        phone.Send("menu Crew");
        phone.Send("tap Reminders");
        phone.Send("check Medication reminder on");
        phone.Send("type \"Medication hours\" 8");
        phone.Send("tap Save");
        // the watch gets the schedule again, now with the two medication reminders beside the 6 handovers
        Assert.Contains("6 shifts, 2 crew, 8 events", phone.WaitFor("[watch] received", 8));
        var alerts = phone.Send("alerts");
        // The phone's alerts now hold the medication reminder at the eight hour interval typed,
        // beside the handover alert, which keeps its twelve minute lead.
        Assert.Contains("Anna: Medication — Time for meds (every 8h)", alerts);
        Assert.Contains("handover — You're on watch in 12 min", alerts);
    }

    [Fact]
    public void RemindersAreSavedWithTheirIntervalsAndTheWakeUpLead()
    {
        using var phone = new Device().Welcome("Anna");
        phone.Send("menu Crew");
        phone.Send("tap Reminders");
        phone.Send("check Medication reminder on");
        phone.Send("type \"Medication hours\" 8");
        phone.Send("type LeadMinutesEntry 30");
        phone.Send("tap AddCustomReminderButton");
        phone.Send("type NewReminderLabelEntry Stretch");
        phone.Send("type NewReminderIntervalEntry 0");   // not a real interval: 4 hours
        phone.Send("tap Add");
        Assert.Contains("(MyDetailsPage)", phone.Send("tap Save"));
        var me = Me();
        // The lead typed as 30 is saved in minutes.
        Assert.Equal(30, me.WakeUpLeadMinutes);
        // Reminders come back in the order added: medication at 8 hours with a null label read as
        // "", then the custom one, whose typed interval of 0 is stored as 4.
        Assert.Equal([(WatchEventKind.Medication, 8, ""), (WatchEventKind.Custom, 4, "Stretch")],
            me.Reminders.Select(r => (r.Kind, r.IntervalHours, r.CustomLabel ?? "")));
    }

    [Fact]
    public void SailingCvTakesABioAQualificationAndARaceAndSharesThemAsText()
    {
        using var phone = new Device().Welcome("Anna");
        phone.Send("menu Crew");
        phone.Send("tap Sailing CV");
        phone.Send("tap Add about");
        phone.Send("type BioEditor Ten seasons offshore.");
        phone.Send("tap Save");
        phone.Send("tap OK");
        phone.Send("tap AddQualificationButton");
        Assert.Contains("Label \"RYA Yachtmaster Offshore\"", phone.Send("tap RYA Yachtmaster Offshore"));
        phone.Send("tap AddQualificationButton");
        phone.Send("tap Other…");
        // The pattern takes the handle after the at sign of the first empty Entry, as the prompt's
        // field has no name to type into.
        var field = System.Text.RegularExpressions.Regex.Match(phone.Screen, "Entry \"\" (@\\d+)").Groups[1].Value;   // the prompt's own field
        phone.Send($"type {field} Tall Ships Watch Leader");
        Assert.Contains("Label \"Tall Ships Watch Leader\"", phone.Send("tap Add"));
        Assert.Equal(["RYA Yachtmaster Offshore", "Tall Ships Watch Leader"], Me().Qualifications);
        phone.Send("tap ShowRaceFormButton");
        phone.Send("pick RaceNamePicker Fastnet");
        phone.Send("type RaceYearEntry 2023");
        phone.Send("type RaceLengthEntry 695");
        phone.Send("type RaceOverallPosEntry 2");
        phone.Send("type RaceOverallFleetEntry 40");
        // Second place in a fleet of 40 counts as a podium finish, so the summary reads 1.
        Assert.Contains("1 podium finish", phone.Send("tap AddRaceButton"));
        var screen = phone.Send("tap ShareButton");
        var shared = screen[screen.IndexOf("[share] ")..screen.IndexOf("\n== ")];   // the share, not the page printed after it
        // The shared line joins the race name, year and length with "2nd overall of 40", built
        // from the two position entries.
        Assert.Contains("Fastnet — 2023 · 695 nm — 2nd overall of 40", shared);
        Assert.Contains("Ten seasons offshore.", shared);
    }

    [Fact]
    public void SailingCvListsARaceWhoseYearWasMistypedWithAnExtraDigit()
    {
        using var phone = new Device().Welcome("Anna");
        phone.Send("menu Crew");
        phone.Send("tap Sailing CV");
        phone.Send("tap ShowRaceFormButton");
        phone.Send("pick RaceNamePicker Fastnet");
        phone.Send("type RaceYearEntry 20233");
        // A five digit year must not keep the race off the list, and the stored record holds 20233
        // exactly as typed.
        Assert.Contains("Label \"Fastnet\"", phone.Send("tap AddRaceButton"));
        Assert.Equal(20233, Assert.Single(Me().ManualRaces).Year);
    }

    [Fact]
    public void AvailabilityForAnUpcomingRaceIsSavedOnTheTap()
    {
        using var phone = new Device().Welcome("Anna");
        // The race is planned but not started, so it is listed under My availability.
        PlanRace(phone, start: false);
        phone.Send("menu Crew");
        Assert.Contains("Autumn Cup", phone.Send("tap My availability"));
        // Tapping the Maybe option writes at once, with no Save, and exactly one availability
        // record must exist, for the welcomed user.
        phone.Send("tap ?  Maybe");
        var said = Assert.Single(FileManager.LoadAvailability());
        Assert.Equal((AppSettings.MyCrewId, AvailabilityStatus.Maybe), (said.CrewId, said.Status));
    }

    [Fact]
    public void DiaryTakesAnEventShowsItAndExportsItAsCalendarFile()
    {
        using var phone = new Device().Welcome("Anna");
        phone.Send("menu Crew");
        phone.Send("tap My diary");
        phone.Send("tap AddToggle");
        phone.Send("type TitleEntry Club dinner");
        phone.Send("pick DatePick 2030-06-20");
        phone.Send("pick TimePick 19:30");
        phone.Send("type HoursEntry 3");
        // A start at 19:30 plus 3 hours gives the 22:30 end shown in the listing and written as
        // DTEND.
        Assert.Contains("Thu 20 Jun 2030 19:30–22:30", phone.Send("tap Save"));
        Assert.Contains("[share file] SyneVan diary", phone.Send("tap ExportButton"));
        // The export writes the calendar file into the device's Cache folder, and the test reads
        // it from there rather than from the share.
        var ics = File.ReadAllText(Path.Combine(phone.DataDir, "Cache", "synevan-diary.ics"));
        Assert.Contains("DTSTART:20300620T193000", ics);
        Assert.Contains("DTEND:20300620T223000", ics);
        // The title typed with a lower case word comes back in SUMMARY with each word capitalised.
        Assert.Contains("SUMMARY:Club Dinner", ics);

        phone.Send("tap Delete");
        phone.Send("tap Delete");   // the confirmation
        // After the confirmed delete the stored diary is empty.
        Assert.Empty(FileManager.LoadDiary());
    }

    [Fact]
    public void MyBoatsAddsAnEmptyBoatAndSwitchesToIt()
    {
        using var phone = new Device().Welcome("Anna");
        phone.Send("menu Crew");
        phone.Send("tap My boats");
        phone.Send("tap AddBoatButton");
        phone.Send("type NewBoatNameEntry Sea Otter");
        // Add and switch first asks, naming the boat; confirming with Add switches to it, and its
        // name is then shown.
        Assert.Contains("Add Sea Otter?", phone.Send("tap Add and switch"));
        Assert.Contains("Label \"Sea Otter\"", phone.Send("tap Add"));
        phone.Send("menu Crew");
        var boats = phone.Send("tap My boats");
        // Reopening My boats lists the new boat marked as the current one.
        Assert.Contains("Sea Otter", boats);
        Assert.Contains("Your boat", boats);
    }

    [Fact]
    public void ContactsAreAddedAndMessagedAndABadEmailIsRefused()
    {
        using var phone = new Device().Welcome("Anna");
        phone.Send("menu Crew");
        phone.Send("tap Contacts");
        phone.Send("tap AddContactButton");
        phone.Send("type NewNameEntry Bob");
        phone.Send("type NewSurnameEntry Smith");
        phone.Send("type NewPhoneEntry +44 7700 900123");
        // The email has no dot in its domain, yet the contact is still added with it shown; only
        // the Email action refuses it.
        phone.Send("type NewEmailEntry bob@sea");
        Assert.Contains("+44 7700 900123 · bob@sea", phone.Send("tap Add"));
        Assert.Contains("No email address to use", phone.Send("tap Email"));
        phone.Send("tap OK");
        // WhatsApp opens with the typed number cut to digits, the plus sign and spaces dropped.
        Assert.Contains("[opens] https://wa.me/447700900123", phone.Send("tap WhatsApp"));

        phone.Send("tap Edit");
        phone.Send("type Email bob@sea.org");
        phone.Send("tap Save");
        // Editing stores the corrected email, and still only one contact exists.
        Assert.Equal("bob@sea.org", Assert.Single(FileManager.LoadContacts()).Email);

        phone.Send("tap Invite to this boat");
        Assert.Contains("(BoatInvitePage)", phone.Send("tap Add and invite"));
        // Inviting from a contact also adds them to the known crew under their full display name.
        Assert.Contains(FileManager.LoadAllKnownCrew(), c => c.DisplayName == "Bob Smith");
    }

    [Fact]
    public void TextTypedInOneContactsFormIsKeptWhenAnotherIsOpenedAndSaved()
    {
        using var phone = new Device().Welcome("Anna");
        phone.Send("menu Crew");
        phone.Send("tap Contacts");
        foreach (var name in new[] { "Bob", "Cat" })
        {
            phone.Send("tap AddContactButton");
            phone.Send("type NewNameEntry " + name);
            phone.Send("tap Add");
        }
        phone.Send("tap Edit");                 // Bob's form
        phone.Send("type Surname Smith");
        // The second Edit opens the other form while the surname typed in the first still shows;
        // the Save that follows belongs to the first contact, as the check on its stored surname
        // confirms.
        Assert.Contains("Entry \"Smith\" placeholder \"Surname\"", phone.Send("tap Edit"));   // Cat's form opens too
        phone.Send("tap Save");                 // Bob's
        Assert.Equal("Smith", FileManager.LoadContacts().Single(c => c.Name == "Bob").Surname);
    }

    [Fact]
    public void CrewDirectoryAddsAMemberFromAContactOnlyWithARole()
    {
        using var phone = new Device().Welcome("Anna");
        phone.Send("menu Crew Directory");
        phone.Send("tap AddCrewButton");
        phone.Send("tap ChooseContactButton");
        phone.Send("tap NewContactButton");
        phone.Send("type NewNameEntry Bob");
        phone.Send("type NewSurnameEntry Smith");
        // Choosing the new contact fills the chosen label, but adding with no role is refused with
        // a prompt.
        Assert.Contains("ChosenContactLabel \"Bob Smith\"", phone.Send("tap Add"));
        Assert.Contains("Select at least one role.", phone.Send("tap AddCrewMemberButton"));
        phone.Send("tap OK");
        phone.Send("tap Helm");
        // Exclude is checked here, so the saved member has InWatch false.
        phone.Send("check NewExcludeCheck on");
        var page = phone.Send("tap AddCrewMemberButton");
        Assert.Contains("Label \"Bob Smith\"", page);
        Assert.Contains("Button \"B\"", page);   // the letter index
        var bob = FileManager.LoadAllKnownCrew().Single(c => c.DisplayName == "Bob Smith");
        Assert.Equal(["Helm"], bob.Roles);
        Assert.False(bob.InWatch);

        phone.Send("tap Edit");                      // Anna's card, the first
        phone.Send("type Surname Berg");
        phone.Send("tap Done");
        Assert.Equal("Berg", Me().Surname);
        // Sorting by surname puts the renamed user's card before the added member's; the test
        // compares their positions in the returned screen text.
        var bySurname = phone.Send("pick SortPicker surname");
        Assert.True(bySurname.IndexOf("Anna Berg") < bySurname.IndexOf("Bob Smith"));
        phone.Send("tap Edit");
        // A crew card's Edit leads to the same Personal details page as the Crew hub tile.
        Assert.Contains("(CrewDetailsPage)", phone.Send("tap Personal"));
    }

    [Fact]
    public void RaceCrewTakesCrewAndStartPositionsAndSharesTheStartingRoles()
    {
        using var phone = new Device().Welcome("Anna");
        RaceCrew(phone);
        // RaceCrew leaves the race crew page on screen, so its count label can be read without
        // another command.
        Assert.Contains("CrewCountLabel \"2 crew\"", phone.Screen);
        // A picker inside a crew row is named by the row and the field, quoted because the name
        // holds spaces.
        phone.Send("pick \"Anna > Starting position\" Helm");
        phone.Send("pick \"Bob Smith > Starting position\" Bow");
        phone.Send("type WhatsAppLinkEntry https://chat.whatsapp.com/AbCdEf");
        // The shared text lists first names with their starting positions, one per line, in crew
        // order.
        Assert.Contains("Anna : Helm\nBob : Bow", phone.Send("tap Share starting roles"));
        Assert.Contains("[opens] https://chat.whatsapp.com/AbCdEf", phone.Send("tap WhatsAppButton"));
        // Each race crew record keeps its starting position, in the order the crew is listed.
        Assert.Equal(["Helm", "Bow"], FileManager.LoadRaceCrew().Select(c => c.StartingPosition));
        // Sharing leaves the page, so the test goes back to race crew before GenerateSchedule,
        // which expects to start there.
        phone.Send("go //race/racecrew");
        Assert.Contains("shifts created. Handover alerts armed.", GenerateSchedule(phone));
        Assert.NotEmpty(FileManager.LoadSchedule());
    }

    [Fact]
    public void CrewManifestListsWhoIsMissingAsksTheCrewAndSharesAReadablePdf()
    {
        using var phone = new Device().Welcome("Anna");
        RaceCrew(phone);
        var manifest = phone.Send("tap ManifestButton");
        // Neither crew member has passport details on the phone, so both are named, in crew order.
        Assert.Contains("Passport details not all on this phone yet: Anna, Bob Smith.", manifest);
        Assert.Contains("Label \"Cherbourg\"", manifest);
        Assert.Contains("Asked", phone.Send("tap AskButton"));
        phone.Send("tap Not now");
        var shared = phone.Send("tap Share crew manifest as PDF");
        // The PDF path is the rest of the share line after its fixed prefix; Single fails unless
        // exactly one such line appears.
        var path = shared.Split('\n').Single(l => l.StartsWith("[share file] Crew manifest "))["[share file] Crew manifest ".Length..];
        // Latin1 maps each byte to one character, so the binary PDF can be searched as text
        // without decoding errors.
        var pdf = System.Text.Encoding.Latin1.GetString(File.ReadAllBytes(path));
        Assert.StartsWith("%PDF-1.", pdf);
        Assert.Contains("/MediaBox [0 0 842 595]", pdf);   // A4 landscape
        Assert.Contains("%%EOF", pdf);
    }

    [Fact]
    public void OwnerMakesACrewMemberAdminAndHandsThemTheBoat()
    {
        using var phone = new Device().Welcome("Anna");
        AddBob(phone);
        phone.Send("go //boatsettings");
        phone.Send("tap Owner & admins");
        // Switching admin on lists the member under the admins heading and stores the flag at
        // once.
        Assert.Contains("ADMINS NOW", phone.Send("check Admin: Bob Smith on"));
        var bob = FileManager.LoadAllKnownCrew().Single(c => c.DisplayName == "Bob Smith");
        Assert.True(bob.IsBoatAdmin);

        phone.Send("tap TransferButton");
        phone.Send("tap Bob Smith");
        // Make owner shows the new owner's name and stores their crew id as the boat's owner.
        Assert.Contains("OwnerLabel \"Bob Smith\"", phone.Send("tap Make owner"));
        Assert.Equal(bob.Id, AppSettings.BoatOwnerCrewId);
    }

    [Fact]
    public void TheOwnerWhoHandsTheBoatOnStaysAnAdmin()
    {
        using var phone = new Device().Welcome("Anna");
        AddBob(phone);
        phone.Send("go //boatsettings");
        phone.Send("tap Owner & admins");
        phone.Send("tap TransferButton");
        phone.Send("tap Bob Smith");
        var page = phone.Send("tap Make owner");
        // The former owner keeps an admin switch that is on and no read-only label, and race
        // details shows no read-only banner for them.
        Assert.Contains("Label \"Anna\"\nSwitch on", page);
        Assert.DoesNotContain("#ReadOnlyLabel", page);
        Assert.True(Me().IsBoatAdmin);
        Assert.DoesNotContain("#ReadOnlyBanner", phone.Send("go //racedetails"));
    }

    /// <summary>Backup and restore ▸ Export my data; the shared file's path.</summary>
    static string ExportMyData(Device phone)
    {
        phone.Send("menu Backup and restore");
        // The pattern keeps what follows the fixed share prefix up to the first whitespace; if no
        // such line appears the result is an empty string.
        return System.Text.RegularExpressions.Regex.Match(phone.Send("tap ExportMyDataButton"), @"\[share file\] SyneVan crew backup (\S+)").Groups[1].Value;
    }

    [Fact]
    public void PersonalDataIsExportedAndImportedOnANewPhoneAsTheSamePerson()
    {
        // Declared outside the using block, since the first device is disposed before the second
        // is made and both values are needed after.
        string file; Guid person;
        using (var old = new Device().Welcome("Anna"))
        {
            old.Send("menu Crew");
            old.Send("tap Personal");
            old.Send("type PhoneEntry +44 7700 900001");
            old.Send("type PassportEntry 123456789");
            old.Send("tap Save");
            file = ExportMyData(old);
            // The person id is read while the first device is still open, because AppSettings then
            // answers for it.
            person = AppSettings.PersonId;
        }
        using var phone = new Device().Welcome("Anna");
        phone.Send("menu Crew");
        phone.Send("tap Contacts");
        phone.Send("tap AddContactButton");
        phone.Send("type NewNameEntry Bob");
        phone.Send("tap Add");               // written on the new phone before the import
        phone.Send("menu Backup and restore");
        phone.Send("file " + file);
        Assert.Contains("Label \"Imported\"", phone.Send("tap ImportMyDataButton"));
        phone.Send("tap OK");
        Assert.Equal(person, AppSettings.PersonId);   // the same person, not the new phone's
        phone.Send("go //crew");
        var details = phone.Send("tap Personal");
        Assert.Contains("PhoneEntry \"+44 7700 900001\"", details);
        Assert.Contains("PassportEntry \"123456789\"", details);
        phone.Send("back");
        // Data written before the import survives it: the contact added on the new phone is still
        // listed.
        Assert.Contains("Label \"Bob\"", phone.Send("tap Contacts"));
    }

    [Fact]
    public void AnImportThatTurnsPhoneAlarmsOnArmsTheHandoversWithTheImportedWakeUpLead()
    {
        string file;
        using (var old = new Device().Welcome("Anna"))
        {
            old.Send("menu Crew");
            old.Send("tap Reminders");
            old.Send("type LeadMinutesEntry 30");
            old.Send("tap Save");
            // The phone alarms switch sits on the data settings page; turning it on becomes part
            // of the exported data.
            old.Send("tap Your data, and this device's watch pairing");
            old.Send("check PhoneAlarmsSwitch on");
            file = ExportMyData(old);
        }
        using var phone = new Device().Welcome("Anna");
        RaceCrew(phone);
        GenerateSchedule(phone);
        // Before the import the handover alert uses the twelve minute lead.
        Assert.Contains("You're on watch in 12 min", phone.Send("alerts"));
        phone.Send("menu Backup and restore");
        phone.Send("file " + file);
        Assert.Contains("Label \"Imported\"", phone.Send("tap ImportMyDataButton"));
        // The import turns phone alarms on and brings the 30 minute lead, so the handovers are
        // armed again with it.
        Assert.Contains("You're on watch in 30 min", phone.Send("alerts"));
    }
}
