using System.Text.Json;

namespace SyneVan;

// Linking the contact book to the crew list.
//
// The link is a GUID in each direction — `CrewMember.ContactId` and
// `ContactEntry.SourceCrewId`. Your own crew row (`AppSettings.MyCrewId`)
// is never linked to a contact.

internal static class ContactLink
{
    /// <summary>
    /// Bring linked crew rows in line with their contacts: your own row is
    /// unlinked (and a contact made from it removed), a row pointing at a
    /// contact that no longer exists is unlinked, and a linked row takes the
    /// contact's name, with blank phone and email filled in either direction.
    ///
    /// <para>
    /// Returns whether the race crew list and the contact book need saving.
    /// </para>
    /// </summary>
    public static (bool crewChanged, bool contactsChanged) EnsureLinked(
        List<CrewMember> allCrew, List<ContactEntry> contacts)
    {
        bool crewChanged = false;
        bool contactsChanged = false;

        // Read once for the whole pass, so every row is checked against the same setting.
        Guid? mine = AppSettings.MyCrewId;
        foreach (var row in allCrew)
        {
            // YOU — never linked to a contact. A contact made from this row
            // is removed.
            if (mine.HasValue && row.Id == mine.Value)
            {
                if (row.ContactId is Guid selfContactId)
                {
                    // Only a contact made from this very row is deleted; a contact the row was
                    // merely pointed at stays in the book.
                    if (contacts.FirstOrDefault(c => c.Id == selfContactId) is { } own
                        && own.SourceCrewId == row.Id)
                    {
                        contacts.Remove(own);
                        contactsChanged = true;
                    }
                    // Cleared even when the contact is kept or no longer exists, so the own row
                    // ends every pass unlinked.
                    row.ContactId = null;
                    crewChanged = true;
                }
                continue;
            }

            if (row.ContactId is Guid id)
            {
                var contact = contacts.FirstOrDefault(c => c.Id == id);
                if (contact == null)
                {
                    // Pointing at a contact that has since gone.
                    row.ContactId = null;
                    crewChanged = true;
                }
                else
                {
                    // The name follows the contact.
                    if (row.Name != contact.Name || row.Surname != contact.Surname)
                    {
                        row.Name = contact.Name;
                        row.Surname = contact.Surname;
                        crewChanged = true;
                    }
                    // Runs after the name copy, so a row whose name changed is still checked for
                    // blank details.
                    var (fromRow, fromContact) = FillBlanks(row, contact);
                    if (fromRow) crewChanged = true;
                    if (fromContact) contactsChanged = true;
                }
            }
        }

        return (crewChanged, contactsChanged);
    }

    /// <summary>
    /// Link one crew row to the contact book: to a contact that carries its
    /// name, creating that contact if none does. The row takes the contact's
    /// name, and blank phone and email are filled in either direction.
    /// Returns false for YOU, and for a row already linked to an existing
    /// contact.
    /// </summary>
    public static bool LinkOne(CrewMember row, List<ContactEntry> contacts, out bool contactsChanged)
    {
        contactsChanged = false;

        // YOU — never a contact, and never made one.
        Guid? mine = AppSettings.MyCrewId;
        // Checked before anything else, so no contact is ever made from the own row.
        if (mine.HasValue && row.Id == mine.Value) return false;

        // Already linked to a contact that still exists.
        if (row.ContactId is Guid existing &&
            contacts.Any(c => c.Id == existing)) return false;

        // Find the contact by name, or make one.
        var contact = contacts.FirstOrDefault(c =>
            string.Equals(c.Name.Trim(), (row.Name ?? "").Trim(), StringComparison.OrdinalIgnoreCase) &&
            string.Equals(c.Surname.Trim(), (row.Surname ?? "").Trim(), StringComparison.OrdinalIgnoreCase));
        if (contact == null)
        {
            contact = new ContactEntry
            {
                Name = string.IsNullOrWhiteSpace(row.Name) ? "(unnamed)" : row.Name.Trim(),
                Surname = (row.Surname ?? "").Trim(),
                Phone = (row.Phone ?? "").Trim(),
                Email = (row.Email ?? "").Trim(),
                SourceCrewId = row.Id,
            };
            contacts.Add(contact);
            contactsChanged = true;
        }

        row.ContactId = contact.Id;

        // The row takes the contact's spelling, which may differ in case or spacing from its own.
        row.Name = contact.Name;
        row.Surname = contact.Surname;

        // `contactsChanged` is set only when the contact lacked a phone or an
        // email that the row had.
        var (_, fromContact) = FillBlanks(row, contact);
        if (fromContact) contactsChanged = true;
        return true;
    }

    /// <summary>
    /// Where one of the two lacks a phone or email the other holds, fill it
    /// in. Returns which were filled: (the row, the contact).
    /// </summary>
    private static (bool fromRow, bool fromContact) FillBlanks(CrewMember row, ContactEntry contact)
    {
        bool fromRow = false, fromContact = false;
        // Phone and email are handled apart: one may flow to the contact while the other flows to
        // the row. When both are filled, neither is touched, even if they differ.
        if (string.IsNullOrWhiteSpace(contact.Phone) && !string.IsNullOrWhiteSpace(row.Phone))
        {
            contact.Phone = row.Phone.Trim();
            fromContact = true;
        }
        else if (string.IsNullOrWhiteSpace(row.Phone) && !string.IsNullOrWhiteSpace(contact.Phone))
        {
            row.Phone = contact.Phone.Trim();
            fromRow = true;
        }
        if (string.IsNullOrWhiteSpace(contact.Email) && !string.IsNullOrWhiteSpace(row.Email))
        {
            contact.Email = row.Email.Trim();
            fromContact = true;
        }
        else if (string.IsNullOrWhiteSpace(row.Email) && !string.IsNullOrWhiteSpace(contact.Email))
        {
            row.Email = contact.Email.Trim();
            fromRow = true;
        }
        return (fromRow, fromContact);
    }

    // Carrying edits across between the two lists

    /// <summary>
    /// What a correction from `<paramref name="editedOld"/>` to
    /// `<paramref name="editedNew"/>` makes of `<paramref name="otherNow"/>`:
    /// the new value, or null to leave it alone.
    ///
    /// <para>
    /// It carries when the other side is blank or still holds the old value,
    /// and does not already hold the new one. An emptied value is not carried.
    /// </para>
    /// </summary>
    private static string? Follow(string? otherNow, string? editedOld, string? editedNew)
    {
        string now = (editedNew ?? "").Trim();
        // An edit that empties a value never clears the other side.
        if (now.Length == 0) return null;

        string old = (editedOld ?? "").Trim();
        // A change of case or spacing only is not a correction and is not carried.
        if (string.Equals(now, old, StringComparison.OrdinalIgnoreCase)) return null;

        string other = (otherNow ?? "").Trim();
        // The other side is overwritten only if it is blank or still equal to the old value, so a
        // value it set for itself survives. Example: old "111", new "222", other "111" gives
        // "222"; other "333" gives null.
        if (!(other.Length == 0 || string.Equals(other, old, StringComparison.OrdinalIgnoreCase)) ||
            string.Equals(other, now, StringComparison.OrdinalIgnoreCase)) return null;

        return now;
    }

    /// <summary>
    /// Give a contact's phone and email to the crew rows it belongs to (see
    /// `CrewFor`), in the whole crew book and in the race crew list.
    /// Returns whether any row changed.
    /// </summary>
    public static bool CarryDetailsToCrewList(ContactEntry contact, string? oldPhone, string? oldEmail)
    {
        // While the crew book is read-only nothing is loaded or written.
        if (CrewReadOnly.IsReadOnly) return false;

        var all = FileManager.LoadAllKnownCrew();
        var changed = new List<CrewMember>();
        // The contact's current name is passed as the old name, since only the details changed
        // here.
        foreach (var row in CrewFor(contact, contact.Name, contact.Surname, all))
        {
            bool rowChanged = false;

            var phone = Follow(row.Phone, oldPhone, contact.Phone);
            if (phone != null) { row.Phone = phone; rowChanged = true; }

            var email = Follow(row.Email, oldEmail, contact.Email);
            if (email != null) { row.Email = email; rowChanged = true; }

            if (rowChanged) changed.Add(row);
        }

        if (changed.Count == 0) return false;

        // Written to the whole book, then to the race list by id.
        FileManager.SaveAllKnownCrew(all);

        var race = FileManager.LoadRaceCrew();
        bool raceChanged = false;
        foreach (var row in changed)
        {
            var rr = race.FirstOrDefault(c => c.Id == row.Id);
            if (rr != null)
            {
                // Both fields are copied even if only one followed, so the race row matches the
                // book row exactly.
                rr.Phone = row.Phone;
                rr.Email = row.Email;
                raceChanged = true;
            }
        }
        if (raceChanged) FileManager.SaveRaceCrew(race);

        // True even when no race row matched, since the whole book did change.
        return true;
    }

    /// <summary>
    /// Give a row's phone and email to the contact it belongs to (see
    /// `ContactFor`). Returns whether the contact changed.
    /// </summary>
    public static bool CarryDetailsToContact(
        CrewMember row, string? oldPhone, string? oldEmail, List<ContactEntry> contacts)
    {
        // Your own crew row is never a contact.
        Guid? mine = AppSettings.MyCrewId;
        if (mine.HasValue && row.Id == mine.Value) return false;

        // Name fields default to "" so a null name still matches a contact with a blank name.
        var contact = ContactFor(row, row.Name ?? "", row.Surname ?? "", contacts);
        if (contact == null) return false;

        bool changed = false;

        var phone = Follow(contact.Phone, oldPhone, row.Phone);
        if (phone != null) { contact.Phone = phone; changed = true; }

        var email = Follow(contact.Email, oldEmail, row.Email);
        if (email != null) { contact.Email = email; changed = true; }

        return changed;
    }

    private static bool SameName(string? name, string? surname,
        string? otherName, string? otherSurname) =>
        string.Equals((name ?? "").Trim(), (otherName ?? "").Trim(), StringComparison.OrdinalIgnoreCase) &&
        string.Equals((surname ?? "").Trim(), (otherSurname ?? "").Trim(), StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Give a row's name to the contact it belongs to (see `ContactFor`).
    /// Never for your own row. Returns whether the contact changed.
    /// </summary>
    public static bool CarryNameToContact(
        CrewMember row, string oldName, string oldSurname, List<ContactEntry> contacts)
    {
        // Your own crew row is never a contact.
        Guid? mine = AppSettings.MyCrewId;
        if (mine.HasValue && row.Id == mine.Value) return false;

        // Looked up by the old name, since the row already carries the new one.
        var contact = ContactFor(row, oldName, oldSurname, contacts);
        if (contact == null) return false;
        // Exact comparison, so a change of case alone is still written to the contact.
        if (contact.Name == row.Name && contact.Surname == row.Surname) return false;

        contact.Name = row.Name;
        contact.Surname = row.Surname;
        return true;
    }

    /// <summary>
    /// The contact a row edit is about: the one it points at, else the one
    /// made from it that still carries the old name, else the only contact
    /// with the old name. Null when none of these gives a single answer.
    /// </summary>
    private static ContactEntry? ContactFor(
        CrewMember row, string oldName, string oldSurname, List<ContactEntry> contacts)
    {
        if (row.ContactId is Guid linked)
        {
            var own = contacts.FirstOrDefault(c => c.Id == linked);
            if (own != null) return own;
        }

        // Only while the contact still carries the old name; once renamed elsewhere it is no
        // longer taken as this row's contact.
        var origin = contacts.FirstOrDefault(c =>
            c.SourceCrewId is Guid s && s == row.Id &&
            SameName(c.Name, c.Surname, oldName, oldSurname));
        if (origin != null) return origin;

        var matching = contacts
            .Where(c => SameName(c.Name, c.Surname, oldName, oldSurname))
            .Take(2).ToList();
        // Ambiguous or missing names give null, so no edit reaches a contact chosen by guesswork.
        return matching.Count == 1 ? matching[0] : null;
    }

    /// <summary>
    /// Give a contact's name to the crew rows it belongs to (see `CrewFor`),
    /// in the whole crew book and in the race crew list. Returns whether any
    /// row changed.
    /// </summary>
    public static bool CarryNameToCrewList(ContactEntry contact, string oldName, string oldSurname)
    {
        if (CrewReadOnly.IsReadOnly) return false;

        var all = FileManager.LoadAllKnownCrew();
        var changed = new List<CrewMember>();
        foreach (var row in CrewFor(contact, oldName, oldSurname, all))
        {
            // Unchanged rows are left out of the list, so no save happens when nothing differs.
            if (row.Name == contact.Name && row.Surname == contact.Surname) continue;
            row.Name = contact.Name;
            row.Surname = contact.Surname;
            changed.Add(row);
        }

        if (changed.Count == 0) return false;

        FileManager.SaveAllKnownCrew(all);
        CarryNamesToRaceCrew(changed);

        return true;
    }

    /// <summary>
    /// The rows a contact edit is about: those that point at it; failing
    /// that, the unlinked row it was made from while it still carries the old
    /// name; failing that, the only unlinked row with the old name. Your own
    /// row is never included.
    /// </summary>
    private static List<CrewMember> CrewFor(
        ContactEntry contact, string oldName, string oldSurname, List<CrewMember> crew)
    {
        // Every row pointing at the contact is included, not only the first.
        var rows = crew.Where(r => r.ContactId == contact.Id).ToList();

        if (rows.Count == 0)
        {
            if (contact.SourceCrewId is Guid origin &&
                crew.FirstOrDefault(r => r.Id == origin) is { } source &&
                source.ContactId == null &&
                SameName(source.Name, source.Surname, oldName, oldSurname))
                rows.Add(source);
        }

        if (rows.Count == 0)
        {
            // Linked rows are excluded so a row belonging to another contact is never renamed by
            // name alone.
            var matching = crew.Where(r => r.ContactId == null &&
                    SameName(r.Name, r.Surname, oldName, oldSurname))
                .Take(2).ToList();
            if (matching.Count == 1) rows.Add(matching[0]);
        }

        // Removed last, so the own row cannot be picked by any of the three rules.
        if (AppSettings.MyCrewId is Guid mine)
            rows.RemoveAll(r => r.Id == mine);

        return rows;
    }

    /// <summary>
    /// Copy the names of the given rows over the race list's copies of them,
    /// matched by `Id`, and save only when something actually differed.
    /// </summary>
    public static void CarryNamesToRaceCrew(IEnumerable<CrewMember> rows)
    {
        var crew = FileManager.LoadRaceCrew();
        bool changed = false;

        foreach (var row in rows)
        {
            // Rows missing from the race list are skipped; nothing is added to it.
            var rr = crew.FirstOrDefault(c => c.Id == row.Id);
            if (rr != null && (rr.Name != row.Name || rr.Surname != row.Surname))
            {
                rr.Name = row.Name;
                rr.Surname = row.Surname;
                changed = true;
            }
        }

        if (changed) FileManager.SaveRaceCrew(crew);
    }

    /// <summary>
    /// A crew row for someone from the contact book, linked to them, with the
    /// contact's name, phone and email copied.
    /// </summary>
    public static CrewMember NewCrewMemberFrom(ContactEntry contact) => new()
    {
        Name = contact.Name,
        Surname = contact.Surname,
        Phone = (contact.Phone ?? "").Trim(),
        Email = (contact.Email ?? "").Trim(),
        ContactId = contact.Id,
    };
}
