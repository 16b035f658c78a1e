/*
 * Lets the user pick a stored contact, minus those whose ids are in the excluded set, or create
 * one inline. Either way the contact goes to the caller's callback and the page pops itself. The
 * list is reloaded from storage each time the page appears, and new contacts are saved before
 * being returned.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Maui.Controls;

namespace SyneVan;

public partial class ContactPickerPage : ContentPage
{
    /// <summary>
    /// Held by reference and read on each refresh, so caller changes show when the page next
    /// appears.
    /// </summary>
    private readonly HashSet<Guid> excludeIds;
    private readonly Action<ContactEntry> onPicked;

    public ContactPickerPage(HashSet<Guid> excludeIds, Action<ContactEntry> onPicked)
    {
        InitializeComponent();
        FloatingAdd.Attach(this, NewContactButton, NewContactCard);
        this.excludeIds = excludeIds;
        this.onPicked = onPicked;
    }

    protected override void OnAppearing()
    {
        base.OnAppearing();
        Refresh();
    }

    private void Refresh()
    {
        // Case is ignored, so "Anna" sorts before "bob"; equal first names fall back to surname.
        var contacts = FileManager.LoadContacts()
            .Where(c => !excludeIds.Contains(c.Id))
            .OrderBy(c => c.Name, StringComparer.OrdinalIgnoreCase)
            .ThenBy(c => c.Surname, StringComparer.OrdinalIgnoreCase)
            .ToList();
        EmptyHint.IsVisible = contacts.Count == 0;
        BindableLayout.SetItemsSource(ContactsList, contacts);
    }

    private void OnContactTapped(object sender, EventArgs e)
    {
        // Taps from anything but a Border bound to a ContactEntry are ignored.
        if ((sender as Border)?.BindingContext is not ContactEntry contact) return;
        onPicked(contact);
        _ = Navigation.PopAsync();
    }

    private void OnShowNewFormClicked(object sender, EventArgs e) => SetNewFormOpen(true);
    private void OnCancelNewClicked(object sender, EventArgs e)
    {
        ClearNewFields();
        SetNewFormOpen(false);
    }

    /// <summary>
    /// Keeps the form and its open button mutually exclusive.
    /// </summary>
    private void SetNewFormOpen(bool open)
    {
        NewContactCard.IsVisible = open;
        NewContactButton.IsVisible = !open;
    }

    private void ClearNewFields()
    {
        NewNameEntry.Text = "";
        NewSurnameEntry.Text = "";
        NewPhoneEntry.Text = "";
        NewEmailEntry.Text = "";
    }

    private async void OnAddNewClicked(object sender, EventArgs e)
    {
        var name = (NewNameEntry.Text ?? "").Trim();
        // A whitespace-only name trims to empty and is rejected; the other fields may stay blank.
        if (name.Length == 0)
        {
            await Dialogs.ShowAlert(this, "New contact", "Give them a first name first.", "OK");
            return;
        }
        var contact = new ContactEntry
        {
            Name = name,
            Surname = (NewSurnameEntry.Text ?? "").Trim(),
            Phone = (NewPhoneEntry.Text ?? "").Trim(),
            Email = (NewEmailEntry.Text ?? "").Trim()
        };
        // Reloads the full list because the displayed one omits excluded contacts, which saving it
        // would drop.
        var contacts = FileManager.LoadContacts();
        contacts.Add(contact);
        FileManager.SaveContacts(contacts);
        onPicked(contact);
        await Navigation.PopAsync();
    }
}
