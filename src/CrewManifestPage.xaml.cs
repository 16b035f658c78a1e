using Microsoft.Maui.ApplicationModel.DataTransfer;
using Microsoft.Maui.Controls;

namespace SyneVan;

/// <summary>
/// The crew manifest: everyone's passport details and emergency contacts, as a
/// table on screen and as a PDF to share. Two roles only: the boat's owner and
/// admins. The screen re-checks on appearing.
/// </summary>
public partial class CrewManifestPage : ContentPage
{
    /// <summary>Fixed width of the caption column, one device-independent length.</summary>
    private const double LabelColumnWidth = 132;

    public CrewManifestPage()
    {
        InitializeComponent();
    }

    protected override void OnAppearing()
    {
        base.OnAppearing();
        // OnAppearing is async-void territory for the framework, so a throw here is logged rather
        // than allowed to take the page down.
        try
        {
            Render();
        }
        catch (Exception ex)
        {
            CrashLog.Record("Crew manifest", ex);
        }
    }

    /// <summary>Shows the refusal card or builds the manifest.</summary>
    private void Render()
    {
        bool allowed = Capabilities.CanSeeCrewManifest;
        NotAllowedCard.IsVisible = !allowed;
        ManifestStack.IsVisible = allowed;
        VesselRows.Children.Clear();
        VoyageRows.Children.Clear();
        CrewRows.Children.Clear();
        // Hiding the refusal card and the manifest together, and emptying all three row stacks
        // before the role check, means a phone that lost its role since the last visit shows no
        // leftover passport rows.
        if (!allowed)
        {
            return;
        }
        RenderDetailsCard();
        FillRows(VesselRows, CrewManifest.Vessel());
        FillRows(VoyageRows, CrewManifest.Voyage());
        var people = CrewManifest.People();
        // The header count comes from People(), so "CREW (0)" and the no-crew hint always appear
        // together.
        CrewHeader.Text = $"CREW ({people.Count})";
        NoCrewHint.IsVisible = people.Count == 0;
        foreach (var person in people)
        {
            CrewRows.Children.Add(PersonView(person));
        }
    }

    /// <summary>Adds the rows to their collection.</summary>
    private static void FillRows(VerticalStackLayout host, IReadOnlyList<CrewManifest.Row> rows)
    {
        foreach (var row in rows)
        {
            host.Children.Add(RowView(row));
        }
    }

    /// <summary>Fills the passport details card: who is still missing details, what
    /// was last cleared, and whether the crew can be asked.</summary>
    private void RenderDetailsCard()
    {
        int members = CrewManifest.ManifestMembers().Count;
        List<string> missing = CrewDetailsRequest.MissingNames();
        bool anyMissing = missing.Count > 0;
        // With no manifest members there is nobody to ask, so the whole card hides even though its
        // labels are still filled.
        DetailsCard.IsVisible = members > 0;
        MissingLabel.Text = anyMissing
            ? "Passport details not all on this phone yet: " + string.Join(", ", missing) + "."
            : "Everyone on this manifest has all their passport details on this phone.";
        if (PassportRetention.TryGetLastNotice(out DateTime cleared, out string names))
        {
            ClearedLabel.IsVisible = true;
            ClearedLabel.Text = $"Cleared on {cleared:d MMM}: {names}. This phone keeps other people's "
                + "passport details for three months after they last arrived.";
        }
        else
        {
            ClearedLabel.IsVisible = false;
        }
        AskButton.IsVisible = anyMissing;
        AskCaption.IsVisible = anyMissing;
        if (anyMissing)
        {
            AskCaption.Text = "Crew phones hear the request the next time they sync with this phone, which has to be sharing (Settings ▸ Sharing ▸ Start sharing) for them to reach it. Anyone who hasn't got everything filled in is asked on their own screen; anyone who has already sent theirs isn't bothered. Passport details stay on the phone they were sent to, and are cleared after three months.";
        }
        DateTime? raisedAt = CrewDetailsRequest.RaisedAt;
        // The last-asked time shows only while someone is still missing, so an old request isn't
        // listed once everyone has sent theirs.
        LastAskedLabel.IsVisible = anyMissing && raisedAt.HasValue;
        if (LastAskedLabel.IsVisible)
        {
            // The null-forgiving Value is fine because IsVisible was just set from
            // raisedAt.HasValue.
            LastAskedLabel.Text = $"Last asked {raisedAt!.Value:ddd d MMM HH:mm}.";
        }
    }

    /// <summary>Asks the crew for any passport details this phone doesn't yet have;
    /// their phones hear it on their next sync, and a message can be sent to hurry that along.</summary>
    private async void OnAskClicked(object sender, EventArgs e)
    {
        // Same re-check as sharing: raising a request stays with roles that can see the manifest.
        if (!Capabilities.CanSeeCrewManifest)
        {
            return;
        }
        try
        {
            CrewDetailsRequest.Raise();
            // Re-rendering after Raise shows the new "Last asked" time before the dialog opens
            // over the card.
            RenderDetailsCard();
            // Crew phones can only reach this one while it is sharing, so say so when it isn't.
            bool sharing = BoatServer.IsRunning;
            if (await Dialogs.ShowAlert(this, "Asked",
                "Crew phones will ask for their passport details the next time they sync with this phone"
                + (sharing
                    ? "."
                    : ", but this phone isn't sharing at the moment: press Start sharing (Settings ▸ Sharing) so they can reach it.")
                + "\n\nSend the crew a message now, so they sync straight away?",
                "Send a message", "Not now"))
            {
                await Share.Default.RequestAsync(new ShareTextRequest
                {
                    Title = "Ask the crew to sync",
                    Text = CrewDetailsRequest.NudgeText(),
                });
            }
        }
        catch (Exception ex)
        {
            CrashLog.Record("Ask the crew to send details", ex);
            await Dialogs.ShowAlert(this, "Couldn't ask", ex.Message, "OK");
        }
    }

    /// <summary>Builds one person's heading and their caption/answer rows.</summary>
    private static View PersonView(CrewManifest.Person person)
    {
        VerticalStackLayout block = new() { Spacing = 4 };
        block.Children.Add(new Label
        {
            Text = person.Heading,
            FontFamily = "OpenSansSemibold",
            FontSize = AppFonts.Size("FontSizeSubtitle"),
            LineBreakMode = LineBreakMode.WordWrap,
        });
        foreach (var row in person.Rows)
        {
            block.Children.Add(RowView(row));
        }
        return block;
    }

    /// <summary>One caption/answer row: the caption muted, the answer full contrast.</summary>
    private static View RowView(CrewManifest.Row row)
    {
        // A fixed first column keeps every caption lined up across the vessel, voyage and crew
        // cards; a long caption wraps inside its 132 units instead of widening the column.
        Grid grid = new()
        {
            ColumnDefinitions =
            {
                new ColumnDefinition(new GridLength(LabelColumnWidth)),
                new ColumnDefinition(GridLength.Star),
            },
            ColumnSpacing = 10,
        };
        Label caption = new()
        {
            Text = row.Label,
            FontSize = AppFonts.Size("FontSizeCaption"),
            VerticalOptions = LayoutOptions.Start,
            LineBreakMode = LineBreakMode.WordWrap,
        };
        // A dynamic resource lets the muted caption colour follow a theme change without a
        // rebuild.
        caption.SetDynamicResource(Label.TextColorProperty, "BrandMuted");
        Label answer = new()
        {
            Text = string.IsNullOrWhiteSpace(row.Value) ? "—" : row.Value,
            FontSize = AppFonts.Size("FontSizeCompact"),
            LineBreakMode = LineBreakMode.WordWrap,
        };
        grid.Add(caption, 0, 0);
        grid.Add(answer, 1, 0);
        return grid;
    }

    /// <summary>Opens the privacy policy's crew details section in the browser.</summary>
    private async void OnPolicyLinkTapped(object sender, EventArgs e)
    {
        await PrivacyPolicy.OpenAsync(this, "https://sailing-app.example/privacy#details");
    }

    /// <summary>Builds the manifest PDF and hands it to the phone's share UI.</summary>
    private async void OnShareClicked(object sender, EventArgs e)
    {
        // The role is checked again here, not just by hiding the stack, so a tap that lands after
        // the role changes builds no PDF.
        if (!Capabilities.CanSeeCrewManifest)
        {
            return;
        }
        try
        {
            var pdf = CrewManifest.BuildPdf();
            // LettersLost counts characters the PDF drew as "?", so zero skips the dialog, and
            // Cancel returns before any file is written to the cache.
            if (pdf.LettersLost > 0 && !await Dialogs.ShowAlert(this,
                "Some letters can't be shown",
                "The PDF can only draw Western European letters. Names or details written in another alphabet (Greek, Cyrillic, Chinese, Arabic and so on) come out as ? in it. Look at the PDF before you hand it in.",
                "Share anyway",
                "Cancel"))
            {
                return;
            }
            // The file is written only after the user agrees, because the share sheet needs a path
            // rather than the bytes.
            string path = CrewManifest.WritePdfToCache(pdf.Bytes);
            await Share.Default.RequestAsync(new ShareFileRequest
            {
                Title = "Crew manifest",
                File = new ShareFile(path, "application/pdf"),
            });
        }
        catch (Exception ex)
        {
            CrashLog.Record("Share crew manifest", ex);
            await Dialogs.ShowAlert(this, "Couldn't share", ex.Message, "OK");
        }
    }
}
