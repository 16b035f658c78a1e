using System.Collections.Generic;

namespace SyneVan;

/// <summary>
/// Skipper settings for the Boat hub's chat and social area: the boat's WhatsApp
/// group invite link, preset social site handles (website, Instagram, Facebook, X,
/// YouTube), and a list of any other links the crew should have to hand — each
/// non-empty link gets its own square button on the Boat hub.
/// </summary>
public partial class BoatSocialPage : ContentPage
{
    private bool _loaded;
    private List<BoatExtraLink> _extraLinks = new();

    public BoatSocialPage() => InitializeComponent();

    protected override async void OnAppearing()
    {
        base.OnAppearing();
        // Read-only crew skip the admin gate and just see locked fields; anyone else who fails the
        // gate leaves the page unloaded, so OnDisappearing writes nothing.
        if (!CrewReadOnly.IsReadOnly && !await AdminGate.GuardAsync(this)) return;
        Refresh();
        // Applied after Refresh so the freshly filled fields get locked too.
        ReadOnlyLock.Apply(this);
    }

    /// <summary>
    /// Fills every field from settings, and renders the saved extra-link list.
    /// </summary>
    private void Refresh()
    {
        WhatsAppEntry.Text = AppSettings.BoatWhatsAppGroupLink;
        WebsiteEntry.Text = AppSettings.BoatWebsite;
        InstagramEntry.Text = AppSettings.BoatInstagram;
        FacebookEntry.Text = AppSettings.BoatFacebook;
        TwitterEntry.Text = AppSettings.BoatTwitter;
        YouTubeEntry.Text = AppSettings.BoatYouTube;
        _extraLinks = FileManager.LoadBoatExtraLinks();
        RebuildExtraLinks();
        _loaded = true;
    }

    /// <summary>
    /// Renders one row per saved extra link — label, URL, and a delete button each.
    /// </summary>
    private void RebuildExtraLinks()
    {
        // Clears and rebuilds every row, so the list always mirrors _extraLinks after each change.
        ExtraLinksList.Children.Clear();
        foreach (var link in _extraLinks)
        {
            var urlLabel = new Label
            {
                Text = link.Url,
                LineBreakMode = LineBreakMode.TailTruncation
            };
            HubStatusCard.ApplyStyle(urlLabel, "Caption");

            var info = new VerticalStackLayout
            {
                Spacing = 0,
                HorizontalOptions = LayoutOptions.StartAndExpand,
                Children =
                {
                    new Label { Text = link.Label, FontFamily = "OpenSansSemibold" },
                    urlLabel,
                }
            };

            var deleteBtn = new Button { Text = "Delete", VerticalOptions = LayoutOptions.Center };
            HubStatusCard.ApplyStyle(deleteBtn, "DangerButton");
            // Copies the loop variable so each delete handler removes the link of its own row.
            var captured = link;
            deleteBtn.Clicked += (_, _) => OnDeleteExtraLinkClicked(captured);

            var row = new Grid
            {
                ColumnDefinitions =
                {
                    new ColumnDefinition { Width = GridLength.Star },
                    new ColumnDefinition { Width = GridLength.Auto }
                },
                ColumnSpacing = 10,
            };
            row.Add(info, 0, 0);
            row.Add(deleteBtn, 1, 0);
            ExtraLinksList.Children.Add(row);
        }
    }

    /// <summary>Shows or hides the "add a link" form, resetting its fields when hidden.</summary>
    private void SetExtraLinkFormOpen(bool open)
    {
        ExtraLinkForm.IsVisible = open;
        AddExtraLinkButton.IsVisible = !open;
        if (!open)
        {
            ExtraLinkLabelEntry.Text = "";
            ExtraLinkUrlEntry.Text = "";
        }
    }

    private void OnAddExtraLinkClicked(object? sender, EventArgs e) => SetExtraLinkFormOpen(true);

    private void OnCancelExtraLinkClicked(object? sender, EventArgs e) => SetExtraLinkFormOpen(false);

    /// <summary>Adds the new label/URL pair to the saved list and re-renders it.</summary>
    private async void OnSaveExtraLinkClicked(object? sender, EventArgs e)
    {
        var label = (ExtraLinkLabelEntry.Text ?? "").Trim();
        var url = (ExtraLinkUrlEntry.Text ?? "").Trim();
        // Both parts are trimmed before the check, so whitespace-only input counts as empty and
        // nothing is saved.
        if (label.Length == 0 || url.Length == 0)
        {
            await Dialogs.ShowAlert(this, "Both needed", "Give the link a label and a URL.", "OK");
            return;
        }

        _extraLinks.Add(new BoatExtraLink { Label = label, Url = url });
        // Extra links are written to file at once on add or delete, unlike the preset fields,
        // which wait for Save or leaving the page.
        FileManager.SaveBoatExtraLinks(_extraLinks);
        RebuildExtraLinks();
        SetExtraLinkFormOpen(false);
    }

    /// <summary>Removes the tapped extra link from the saved list and re-renders it.</summary>
    private void OnDeleteExtraLinkClicked(BoatExtraLink link)
    {
        // Matches by Id rather than reference, so removing one of two links with the same label
        // and URL deletes only the tapped one.
        _extraLinks.RemoveAll(l => l.Id == link.Id);
        FileManager.SaveBoatExtraLinks(_extraLinks);
        RebuildExtraLinks();
    }

    protected override void OnDisappearing()
    {
        base.OnDisappearing();
        // Runs only after Refresh has filled the entries; saving before that would overwrite
        // stored settings with blank fields. Read-only crew never write back.
        if (!_loaded || CrewReadOnly.IsReadOnly) return;
        PersistForm();
    }

    private async void OnSaveClicked(object? sender, EventArgs e)
    {
        PersistForm();
        await Dialogs.ShowAlert(this, "Saved", "Boat chat and social links updated.", "OK");
    }

    private void PersistForm()
    {
        // Null entry text is stored as an empty string, which counts as unset, so no hub button
        // appears for it.
        AppSettings.BoatWhatsAppGroupLink = WhatsAppEntry.Text ?? "";
        AppSettings.BoatWebsite = WebsiteEntry.Text ?? "";
        AppSettings.BoatInstagram = InstagramEntry.Text ?? "";
        AppSettings.BoatFacebook = FacebookEntry.Text ?? "";
        AppSettings.BoatTwitter = TwitterEntry.Text ?? "";
        AppSettings.BoatYouTube = YouTubeEntry.Text ?? "";
    }
}
