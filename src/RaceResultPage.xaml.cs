/*
 * Edits the race result stored in WatchSystemConfig preferences and shows a live preview of the
 * text that gets shared. The constructor loads the config, fills the controls and wires change
 * handlers, which mark the DirtyGuard and rebuild the preview. The preview reloads a fresh config,
 * writes the on-screen values into it with ApplyToConfig, and formats it with BuildResultText
 * without saving anything. SaveAsync runs the same steps, then persists the config and clears the
 * dirty flag. Every way of leaving the page goes through DirtyGuard.ConfirmLeaveAsync, with
 * SaveAsync passed in as the save action.
 */
using Microsoft.Maui.ApplicationModel.DataTransfer;
using Microsoft.Maui.Controls;

namespace SyneVan;

/// <summary>
/// Captures how a race ended and where the boat finished, for the shared
/// result summary. Status always applies; positional results only for a
/// completed (Finished) race. Fleet counts are 0 = not entered.
/// </summary>
public partial class RaceResultPage : ContentPage
{
    /// <summary>
    /// Threshold for the review counter's colour change only; the text itself is never truncated.
    /// </summary>
    private const int ReviewGuideLength = 500;
    /// <summary>
    /// Read once at construction; elapsed time derived from the finish pickers is measured from
    /// this value.
    /// </summary>
    private readonly DateTime raceStart;
    private readonly DirtyGuard dirty = new();
    /// <summary>
    /// Stays false until the constructor ends, so the status change caused by setting SelectedIndex
    /// while loading does not mark the page dirty.
    /// </summary>
    private bool _ready;
    private readonly bool isRegatta;

    public RaceResultPage()
    {
        InitializeComponent();

        // The nav bar's leave action uses the same guard and save action as the back buttons.
        NavBarView.ConfirmLeave = () =>
            dirty.ConfirmLeaveAsync(this, SaveAsync);

        // Sends the Shell back button through the confirm-or-save prompt instead of popping
        // straight away.
        Shell.SetBackButtonBehavior(this, new BackButtonBehavior
        {
            Command = new Command(async () => await LeaveIfConfirmedAsync())
        });

        var c = WatchSystemConfig.LoadFromPreferences();
        raceStart = c.EffectiveRaceStart;
        isRegatta = CourseTypes.IsRegatta(c.CourseType);

        // Regattas race a course, not a race to a course — no boat finish
        // line or finish time to record, just how many races were sailed.
        FinishTimeSection.IsVisible = !isRegatta;
        RacesSection.IsVisible = isRegatta;

        // Uses the stored race count if it is positive; otherwise a regatta falls back to its race
        // number (at least 1) and other courses get 0, shown blank. For example, a regatta with
        // RegattaRaceNumber 0 shows "1".
        RacesCountEntry.Text = NumOrBlank(c.ResultRaceCount > 0 ? c.ResultRaceCount
            : isRegatta ? Math.Max(1, c.RegattaRaceNumber) : 0);

        // Picker index i stands for status value i+1; NotSet is shown as index 0.
        StatusPicker.SelectedIndex = StatusToIndex(c.ResultStatus);
        OverallPosEntry.Text = NumOrBlank(c.ResultOverallPosition);
        OverallFleetEntry.Text = NumOrBlank(c.ResultOverallFleet);
        ClassPosEntry.Text = NumOrBlank(c.ResultClassPosition);
        ClassFleetEntry.Text = NumOrBlank(c.ResultClassFleet);
        ReviewEditor.Text = c.RaceReview;
        ResultsLinkEntry.Text = c.ResultsLink;
        NewsLinkEntry.Text = c.NewsLink;
        SharePhotosButton.IsVisible = !string.IsNullOrWhiteSpace(c.WhatsAppGroupLink);

        // A default (unset) finish time is replaced by the current time, so the pickers always
        // hold a value.
        var finish = c.ResultFinishTime == default ? DateTime.Now : c.ResultFinishTime;
        FinishDatePicker.Date = finish.Date;
        FinishTimePicker.Time = finish.TimeOfDay;
        // A stored elapsed time takes priority; if there is none, it is computed from the finish
        // pickers just set, minus the race start.
        var elapsed = c.ResultElapsedMinutes > 0
            ? TimeSpan.FromMinutes(c.ResultElapsedMinutes)
            : ElapsedFromFinish();
        SetElapsedEntries(elapsed);

        // Any edit in these numeric entries marks the page dirty and rebuilds the preview.
        foreach (var entry in new[]
        {
            OverallPosEntry,
            OverallFleetEntry,
            ClassPosEntry,
            ClassFleetEntry,
            RacesCountEntry
        })
        {
            entry.TextChanged += (_, _) =>
            {
                dirty.MarkDirty();
                RefreshPreview();
            };
        }

        ReviewEditor.TextChanged += (_, _) =>
        {
                                    dirty.MarkDirty();
            RefreshPreview();
        };
        // A separate handler keeps the counter in step on every change; the call below sets its
        // starting state for the loaded text.
        ReviewEditor.TextChanged += (_, e) =>
            UpdateReviewCounter(e.NewTextValue);
        UpdateReviewCounter(ReviewEditor.Text);

        ResultsLinkEntry.TextChanged += (_, _) =>
        {
            dirty.MarkDirty();
            RefreshPreview();
        };
        NewsLinkEntry.TextChanged += (_, _) =>
        {
            dirty.MarkDirty();
            RefreshPreview();
        };
        ElapsedHoursEntry.TextChanged += (_, _) =>
        {
            dirty.MarkDirty();
            RefreshPreview();
        };
        ElapsedMinutesEntry.TextChanged += (_, _) =>
        {
            dirty.MarkDirty();
            RefreshPreview();
        };

        // Changing the finish date or time overwrites the elapsed entries with a recomputed value,
        // which discards any hand-edited elapsed time.
        FinishDatePicker.DateSelected += (_, _) =>
        {
            dirty.MarkDirty();
            SyncElapsedFromFinish();
        };
        FinishTimePicker.PropertyChanged += (_, e) =>
        {
            // PropertyChanged fires for every property of the picker, so only changes to Time are
            // handled here.
            if (e.PropertyName != TimePicker.TimeProperty.PropertyName)
            {
                return;
            }

            dirty.MarkDirty();
            SyncElapsedFromFinish();
        };

        // Shows the positions section to match the loaded status and draws the first preview
        // before _ready allows status changes to mark the page dirty.
        ApplyStatusVisibility();
        RefreshPreview();
        _ready = true;
    }

    protected override bool OnBackButtonPressed()
    {
        // With nothing unsaved, the default back behaviour applies unchanged.
        if (!dirty.IsDirty)
        {
            return base.OnBackButtonPressed();
        }

        // Returning true cancels the default navigation; the prompt then decides whether to pop
        // the page.
        _ = LeaveIfConfirmedAsync();
        return true;
    }

    private async Task LeaveIfConfirmedAsync()
    {
        if (await dirty.ConfirmLeaveAsync(this, SaveAsync))
        {
            await Navigation.PopAsync();
        }
    }

    protected override async void OnAppearing()
    {
        base.OnAppearing();

        // A crew member doesn't own the result — read-only entirely.
        if (!CrewReadOnly.IsReadOnly && !await AdminGate.GuardAsync(this))
        {
            return;
        }
        ReadOnlyLock.Apply(this);
    }

    /// <summary>
    /// Zero or negative values show as blank, which ParseInt reads back as 0.
    /// </summary>
    private static string NumOrBlank(int n) => n <= 0 ? "" : n.ToString();

    private static int StatusToIndex(RaceResultStatus s) => s == RaceResultStatus.NotSet ? 0 : (int)s - 1;

    /// <summary>
    /// Reverses StatusToIndex: index 0 gives status value 1, index 1 gives value 2, and so on.
    /// </summary>
    private RaceResultStatus SelectedStatus() => (RaceResultStatus)(StatusPicker.SelectedIndex + 1);

    private void OnStatusChanged(object sender, EventArgs e)
    {
        // Status changes made during construction are not counted as user edits.
        if (_ready)
            dirty.MarkDirty();
        ApplyStatusVisibility();
        RefreshPreview();
    }

    private void ApplyStatusVisibility()
    {
        // Position and fleet entries only matter for a Finished race, so they are hidden for every
        // other status.
        PositionsSection.IsVisible = SelectedStatus() == RaceResultStatus.Finished;
    }

    // Guideline only — the editor isn't capped — so nudge past 500 rather than
    // hard-stop.
    private void UpdateReviewCounter(string text)
    {
        // Null text counts as length 0.
        var length = (text ?? "").Length;
        ReviewCounter.Text = $"{length}/{ReviewGuideLength}";
        ReviewCounter.SetDynamicResource(
            Label.TextColorProperty,
            length > ReviewGuideLength ? "BrandAmber" : "BrandMuted");
    }

    private void RefreshPreview()
    {
        // Works on a freshly loaded copy, so unsaved edits change only the preview and never the
        // stored values.
        var preview = WatchSystemConfig.LoadFromPreferences();
        ApplyToConfig(preview);
        PreviewLabel.Text = BuildResultText(preview);
    }

    private void ApplyToConfig(WatchSystemConfig config)
    {
        config.ResultStatus = SelectedStatus();
        config.ResultOverallPosition = ParseInt(OverallPosEntry.Text);
        config.ResultOverallFleet = ParseInt(OverallFleetEntry.Text);
        config.ResultClassPosition = ParseInt(ClassPosEntry.Text);
        config.ResultClassFleet = ParseInt(ClassFleetEntry.Text);
        config.RaceReview = ReviewEditor.Text?.Trim() ?? "";
        config.ResultsLink =
            BoatLinks.NormaliseWebsite(ResultsLinkEntry.Text);
        config.NewsLink =
            BoatLinks.NormaliseWebsite(NewsLinkEntry.Text);

        // Regattas never keep a finish or elapsed time, and their race count survives only when
        // the status is Finished.
        if (isRegatta)
        {
            config.ResultFinishTime = default;
            config.ResultElapsedMinutes = 0;
            config.ResultRaceCount = SelectedStatus() == RaceResultStatus.Finished
                ? ParseInt(RacesCountEntry.Text)
                : 0;
        }
        else if (SelectedStatus() == RaceResultStatus.Finished)
        {
            // The picked date plus the picked time of day. The elapsed value comes from the
            // entries, not from this time, so hand edits are kept.
            config.ResultFinishTime = PickerValues.DateOrToday(FinishDatePicker) + PickerValues.TimeOrZero(FinishTimePicker);
            config.ResultElapsedMinutes = ParseElapsedMinutes();
            config.ResultRaceCount = 0;
        }
        else
        {
            // For any non-Finished status on a non-regatta course, all timing and race-count
            // fields are cleared.
            config.ResultFinishTime = default;
            config.ResultElapsedMinutes = 0;
            config.ResultRaceCount = 0;
        }
    }

    private TimeSpan ElapsedFromFinish()
    {
        // Example: race start 10:00 and finish 13:25 on the same day gives 3h 25m; a finish before
        // the start is clamped to zero.
        var elapsed = PickerValues.DateOrToday(FinishDatePicker) + PickerValues.TimeOrZero(FinishTimePicker) - raceStart;

        return elapsed > TimeSpan.Zero ? elapsed : TimeSpan.Zero;
    }

    private void SyncElapsedFromFinish()
    {
        SetElapsedEntries(ElapsedFromFinish());
        RefreshPreview();
    }

    private void SetElapsedEntries(TimeSpan elapsed)
    {
        // TotalHours is truncated, so whole days fold into the hour count (26h 5m shows "26" and
        // "5") and seconds are dropped.
        ElapsedHoursEntry.Text = ((int)elapsed.TotalHours).ToString();
        ElapsedMinutesEntry.Text = elapsed.Minutes.ToString();
    }

    private int ParseElapsedMinutes()
    {
        var hours = ParseInt(ElapsedHoursEntry.Text);
        var minutes = ParseInt(ElapsedMinutesEntry.Text);

        // Minutes are not range-checked: 2 hours and 75 minutes gives 195.
        return hours * 60 + minutes;
    }

    private async void OnSaveClicked(object sender, EventArgs e)
    {
        // Always saves first; the alert is shown only after the save step returns.
        await SaveAsync();
        await Dialogs.ShowAlert(this, "Saved", "Race result saved.", "OK");
    }

    private Task<bool> SaveAsync()
    {
        var config = WatchSystemConfig.LoadFromPreferences();
        ApplyToConfig(config);
        // The preview is refreshed after saving so it matches what is now stored.
        WatchSystemConfig.SaveToPreferences(config, true);
        RefreshPreview();
                dirty.Clear();

        // Always reports success, so the leave guard treats a save as completed.
        return Task.FromResult(true);
    }

    private async void OnShareResultClicked(object sender, EventArgs e)
    {
        // Share what's on screen, so save first
        await SaveAsync();

        // Rebuilds from the just-saved preferences, so the shared text matches the preview.
        var text = BuildResultText(WatchSystemConfig.LoadFromPreferences());
        if (string.IsNullOrWhiteSpace(text))
        {
            await Dialogs.ShowAlert(this, "Nothing to share",
                "Set the race or boat name first (Race details / Boat details).", "OK");
            return;
        }

        try
        {
            // Any failure from the platform share sheet is shown to the user rather than thrown.
            await Share.Default.RequestAsync(new ShareTextRequest
            {
                Title = "Race result",
                Text = text
            });
        }
        catch (Exception ex)
        {
            await Dialogs.ShowAlert(this, "Couldn't share",
                ex.Message, "OK");
        }
    }

    private async void OnSharePhotosClicked(
        object sender, EventArgs e)
    {
        await PhotoShare.ShareAsync(this);
    }

    /// <summary>
    /// The same content the result message is built from (shown as Preview, and
    /// the publish/share text). Empty until a boat or race name is set.
    /// </summary>
    private static string BuildResultText(WatchSystemConfig config)
    {
        // The boat name comes from app settings, not from the race config passed in.
        var boat = AppSettings.BoatName;
        var race = config.RaceName;

        if (string.IsNullOrWhiteSpace(boat) && string.IsNullOrWhiteSpace(race))
        {
            return "";
        }

        // Opens with the race/boat identity rather than a greeting.
        var sb = new System.Text.StringBuilder();
        sb.Append("Sailing");

        if (!string.IsNullOrWhiteSpace(race))
        {
            sb.Append(' ').Append(race);
        }

        if (!string.IsNullOrWhiteSpace(boat))
        {
            sb.Append(" on ").Append(boat);
        }

        sb.AppendLine();

        if (config.ResultStatus == RaceResultStatus.Finished)
        {
            // Places are listed class first, then overall; either one is left out when its
            // position is 0.
            var overall = FormatPlace(config.ResultOverallPosition, config.ResultOverallFleet);
            var cls = FormatPlace(config.ResultClassPosition, config.ResultClassFleet);

            if (!string.IsNullOrEmpty(cls))
            {
                sb.Append("Class: ").AppendLine(cls);
            }

            if (!string.IsNullOrEmpty(overall))
            {
                sb.Append("Overall: ").AppendLine(overall);
            }

            if (CourseTypes.IsRegatta(config.CourseType) && config.ResultRaceCount > 0)
            {
                sb.Append("Races: ").AppendLine(config.ResultRaceCount.ToString());
            }
        }
        else if (config.ResultStatus != RaceResultStatus.NotSet)
        {
            // Any other set status gives one descriptive line, and an unknown status gives an
            // empty line.
            sb.AppendLine(StatusText(config.ResultStatus));
        }

        // Regattas race a course, not a race to a finish line (no recorded
        // elapsed time) — race count is the only number in the result then.
        var elapsed = config.EffectiveElapsed;
        // Elapsed and corrected times appear only for a Finished, non-regatta race with a positive
        // elapsed time.
        if (config.ResultStatus == RaceResultStatus.Finished
            && elapsed > TimeSpan.Zero
            && !CourseTypes.IsRegatta(config.CourseType))
        {
            sb.Append("Elapsed: ").AppendLine(FormatTime(elapsed));

            // Racing on the boat's own certificate → also show corrected time.
            var rating = AppSettings.OurBoatRating;
            if (rating > 0)
            {
                // Example: IRC rating 1.05 and an elapsed time of 2h (7200s) gives 7560s, shown as
                // "2h 06m". PHRF rating 90 over 10 NM subtracts 900s.
                var corrected = Correct(
                    AppSettings.OurBoatRatingType, rating,
                    elapsed, config.RaceDistanceNm);
                sb.Append("Corrected: ").AppendLine(FormatTime(corrected));
            }
        }

        // Review, then links.
        if (!string.IsNullOrWhiteSpace(config.RaceReview))
        {
            sb.AppendLine().AppendLine(config.RaceReview.Trim());
        }

        if (!string.IsNullOrWhiteSpace(config.ResultsLink))
        {
            sb.AppendLine().Append("Results: ")
                .AppendLine(config.ResultsLink.Trim());
        }

        if (!string.IsNullOrWhiteSpace(config.NewsLink))
        {
            // The blank line goes before News only when there is no Results line, so both links
            // sit together in one block.
            if (string.IsNullOrWhiteSpace(config.ResultsLink))
            {
                sb.AppendLine();
            }

            sb.Append("News: ").AppendLine(config.NewsLink.Trim());
        }

        // The boat's website.
        var site = BoatLinks.NormaliseWebsite(AppSettings.BoatWebsite);
        // The website is normalised here as well, so an empty result leaves the line out.
        if (!string.IsNullOrWhiteSpace(site))
        {
            sb.AppendLine().AppendLine(site);
        }

        // Keep the hashtags on their own final line.
        sb.Append("#sailing #synevan");

        return sb.ToString();
    }

    private static string FormatPlace(int position, int fleet)
    {
        // Example: (3, 12) gives "3rd of 12", (3, 0) gives "3rd", and a position of 0 gives an
        // empty string.
        if (position <= 0)
        {
            return "";
        }

        return fleet > 0 ? $"{Ordinal(position)} of {fleet}" : Ordinal(position);
    }

    private static string Ordinal(int n)
    {
        if (n <= 0)
        {
            return n.ToString();
        }

        var mod100 = n % 100;
        // The teens take "th" whatever their last digit is: 112 gives "112th", while 21 gives
        // "21st" and 22 gives "22nd".
        if (mod100 is 11 or 12 or 13)
        {
            return $"{n}th";
        }

        return (n % 10) switch
        {
            1 => $"{n}st",
            2 => $"{n}nd",
            3 => $"{n}rd",
            _ => $"{n}th"
        };
    }

    private static string StatusText(RaceResultStatus s) => s switch
    {
        RaceResultStatus.Retired => "Retired (RET)",
        RaceResultStatus.DidNotFinish => "Did not finish (DNF)",
        RaceResultStatus.DidNotStart => "Did not start (DNS)",
        RaceResultStatus.Disqualified => "Disqualified (DSQ)",
        _ => ""
    };

    /// <summary>
    /// Example: 1h 5m gives "1h 05m", 90s gives "1m 30s" and 45s gives "45s"; hours are truncated
    /// from TotalHours.
    /// </summary>
    private static string FormatTime(TimeSpan t) =>
        t.TotalHours >= 1
            ? $"{(int)t.TotalHours}h {t.Minutes:00}m"
            : t.TotalMinutes >= 1
                ? $"{t.Minutes}m {t.Seconds:00}s"
                : $"{t.Seconds}s";

    /// <summary>
    /// Correct elapsed time for the boat's own certificate: IRC multiplies by
    /// the TCC (seconds × TCC); PHRF subtracts rating × distance (seconds per
    /// NM), floored at zero. Other types → elapsed unchanged.
    /// </summary>
    private static TimeSpan Correct(
        HandicapType type, double rating, TimeSpan elapsed, double distanceNm) => type switch
        {
            HandicapType.IRC => TimeSpan.FromSeconds(elapsed.TotalSeconds * rating),
            HandicapType.PHRF => TimeSpan.FromSeconds(
                Math.Max(0, elapsed.TotalSeconds - (rating * distanceNm))),
            _ => elapsed
        };

    private static int ParseInt(string? text)
    {
        // Blank, non-numeric, zero and negative input all give 0, matching the "0 = not entered"
        // rule; " 7 " gives 7.
        return int.TryParse(text?.Trim(), out var n) && n > 0 ? n : 0;
    }
}
