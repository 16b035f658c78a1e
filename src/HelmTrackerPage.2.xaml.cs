using System.Diagnostics;

namespace SyneVan;

public partial class HelmTrackerPage : ContentPage
{
    private DateTime _takenAt;
    private bool _hasHelmrroorTimer;
    private System.Timers.Timer? _uiTimer;

    private Frame CurrentCard = null!;
    private Label CurrentHelmLabel = null!;
    private IconView ElapsedIcon = null!;
    private Label ElapsedLabel = null!;
    private Label WarningLabel = null!;
    private Button ChangeHelmButton = null!;
    private Button TakeOffButton = null!;
    private Label EmptyHint = null!;
    private Entry ThresholdEntry = null!;
    private Button ThresholdUpButton = null!;
    private Button ThresholdDownButton = null!;
    private Label ThresholdLockedNote = null!;
    private Label NoTotalsLabel = null!;
    private VerticalStackLayout TotalsList = null!;
    private Label NoLogLabel = null!;
    private VerticalStackLayout LogList = null!;
    private Button FullLogButton = null!;

    public HelmTrackerPage()
    {
        InitializeComponent();
    }

    private void InitializeComponent()
    {
        static Style StyleResource(string key) => (Style)Microsoft.Maui.Controls.Application.Current!.Resources[key];
        static double SizeResource(string key) => (double)Microsoft.Maui.Controls.Application.Current!.Resources[key];

        Title = "Helm";
        var navBar = new NavBar();
        navBar.SetValue(NavBar.PageTitleProperty, "Helm");
        Shell.SetTitleView(this, navBar);

        // ── ON THE HELM ─────────────────────────────────────────────────

        CurrentHelmLabel = new Label
        {
            Text = "Nobody on the helm",
            FontFamily = "OpenSansSemibold",
            FontSize = SizeResource("FontSizeSubtitle"),
        };
        ElapsedIcon = new IconView
        {
            Icon = MenuIcon.Stopwatch,
            Size = 16,
            VerticalOptions = LayoutOptions.Center,
            IsVisible = false,
        };
        ElapsedLabel = new Label
        {
            Text = "",
            Style = StyleResource("Caption"),
            VerticalOptions = LayoutOptions.Center,
        };
        WarningLabel = new Label
        {
            Text = "",
            FontFamily = "OpenSansSemibold",
            FontSize = SizeResource("FontSizeLabel"),
            IsVisible = false,
        };
        WarningLabel.SetDynamicResource(Label.TextColorProperty, "BrandCoral");
        ChangeHelmButton = new Button
        {
            Text = "Change helm",
            Margin = new Thickness(0, 4, 0, 0),
        };
        ChangeHelmButton.Clicked += OnChangeHelmClicked;
        TakeOffButton = new Button
        {
            Text = "Take off the helm",
            Style = StyleResource("SecondaryButton"),
            IsVisible = false,
        };
        TakeOffButton.Clicked += OnTakeOffClicked;

        CurrentCard = new Frame
        {
            Style = StyleResource("Card"),
            Content = new VerticalStackLayout
            {
                Spacing = 6,
                Children =
                {
                    new HorizontalStackLayout
                    {
                        Spacing = 8,
                        Children =
                        {
                            new IconView { Icon = MenuIcon.Wheel, VerticalOptions = LayoutOptions.Center },
                            new Label { Text = "ON THE HELM", Style = StyleResource("SectionHeader") },
                        },
                    },
                    CurrentHelmLabel,
                    new HorizontalStackLayout
                    {
                        Spacing = 6,
                        Children = { ElapsedIcon, ElapsedLabel },
                    },
                    WarningLabel,
                    ChangeHelmButton,
                    TakeOffButton,
                },
            },
        };

        EmptyHint = new Label
        {
            Text = "Add race crew first (Race ▸ Race crew), then log who takes the helm here.",
            Style = StyleResource("Caption"),
            LineBreakMode = LineBreakMode.WordWrap,
            IsVisible = false,
        };

        // ── THRESHOLD ───────────────────────────────────────────────────

        ThresholdEntry = new Entry
        {
            Keyboard = Keyboard.Numeric,
            WidthRequest = 64,
            HorizontalTextAlignment = TextAlignment.Center,
            VerticalOptions = LayoutOptions.Center,
        };
        ThresholdEntry.Completed += OnThresholdChanged;
        ThresholdEntry.Unfocused += OnThresholdChanged;

        ThresholdUpButton = new Button
        {
            Text = "",
            Style = StyleResource("SecondaryButton"),
            WidthRequest = 36,
            HeightRequest = 26,
            MinimumWidthRequest = 36,
            MinimumHeightRequest = 26,
            Padding = new Thickness(0),
            CornerRadius = 8,
        };
        SemanticProperties.SetDescription(ThresholdUpButton, "Five minutes more");
        ThresholdUpButton.Clicked += OnThresholdUpClicked;

        ThresholdDownButton = new Button
        {
            Text = "",
            Style = StyleResource("SecondaryButton"),
            WidthRequest = 36,
            HeightRequest = 26,
            MinimumWidthRequest = 36,
            MinimumHeightRequest = 26,
            Padding = new Thickness(0),
            CornerRadius = 8,
        };
        SemanticProperties.SetDescription(ThresholdDownButton, "Five minutes less");
        ThresholdDownButton.Clicked += OnThresholdDownClicked;

        var thresholdGrid = new Grid
        {
            ColumnDefinitions =
            {
                new ColumnDefinition(GridLength.Auto),
                new ColumnDefinition(GridLength.Star),
                new ColumnDefinition(GridLength.Auto),
                new ColumnDefinition(GridLength.Auto),
            },
            ColumnSpacing = 10,
            VerticalOptions = LayoutOptions.Center,
        };
        thresholdGrid.Add(new IconView
        {
            Icon = MenuIcon.Bell,
            Size = 40,
            Disc = true,
            VerticalOptions = LayoutOptions.Center,
        }, 0);
        thresholdGrid.Add(new VerticalStackLayout
        {
            Spacing = 2,
            VerticalOptions = LayoutOptions.Center,
            Children =
            {
                new Label
                {
                    Text = "Warn after (minutes on helm)",
                    LineBreakMode = LineBreakMode.WordWrap,
                },
                new Label
                {
                    Text = "You'll get an alert when the time is reached.",
                    Style = StyleResource("Caption"),
                    FontSize = SizeResource("FontSizeMicro"),
                    LineBreakMode = LineBreakMode.WordWrap,
                },
            },
        }, 1);
        thresholdGrid.Add(ThresholdEntry, 2);
        thresholdGrid.Add(new VerticalStackLayout
        {
            Spacing = 4,
            VerticalOptions = LayoutOptions.Center,
            Children = { ThresholdUpButton, ThresholdDownButton },
        }, 3);

        var thresholdCard = new Frame
        {
            Style = StyleResource("Card"),
            Content = thresholdGrid,
        };

        ThresholdLockedNote = new Label
        {
            Text = "Set by the skipper — read-only on this device.",
            Style = StyleResource("Caption"),
            IsVisible = false,
        };

        // ── TIME ON HELM ────────────────────────────────────────────────

        NoTotalsLabel = new Label
        {
            Text = "No helm time logged yet.",
            Style = StyleResource("Caption"),
            IsVisible = false,
        };
        TotalsList = new VerticalStackLayout { Spacing = 6 };
        BindableLayout.SetItemTemplate(TotalsList, new DataTemplate(CreateTotalsItem));

        var totalsCard = new Frame
        {
            Style = StyleResource("Card"),
            Content = new VerticalStackLayout
            {
                Spacing = 8,
                Children =
                {
                    new HorizontalStackLayout
                    {
                        Spacing = 8,
                        Children =
                        {
                            new IconView { Icon = MenuIcon.Stopwatch, VerticalOptions = LayoutOptions.Center },
                            new Label { Text = "TIME ON HELM", Style = StyleResource("SectionHeader") },
                        },
                    },
                    NoTotalsLabel,
                    TotalsList,
                },
            },
        };

        // ── HELM LOG ────────────────────────────────────────────────────

        NoLogLabel = new Label
        {
            Text = "Nothing logged yet.",
            Style = StyleResource("Caption"),
            IsVisible = false,
        };
        LogList = new VerticalStackLayout { Spacing = 8 };
        BindableLayout.SetItemTemplate(LogList, new DataTemplate(CreateLogItem));
        FullLogButton = new Button
        {
            Style = StyleResource("SecondaryButton"),
            IsVisible = false,
        };
        FullLogButton.Clicked += OnFullLogClicked;

        var logCard = new Frame
        {
            Style = StyleResource("Card"),
            Content = new VerticalStackLayout
            {
                Spacing = 8,
                Children =
                {
                    new HorizontalStackLayout
                    {
                        Spacing = 8,
                        Children =
                        {
                            new IconView { Icon = MenuIcon.Doc, VerticalOptions = LayoutOptions.Center },
                            new Label { Text = "HELM LOG", Style = StyleResource("SectionHeader") },
                        },
                    },
                    NoLogLabel,
                    LogList,
                    FullLogButton,
                },
            },
        };

        Content = new ScrollView
        {
            Content = new VerticalStackLayout
            {
                Padding = new Thickness(16),
                Spacing = 16,
                Children =
                {
                    CurrentCard,
                    EmptyHint,
                    thresholdCard,
                    ThresholdLockedNote,
                    totalsCard,
                    logCard,
                },
            },
        };
    }

    protected override void OnAppearing()
    {
        base.OnAppearing();
        RefreshHelm();
        RefreshElapsed();
        RefreshThreshold();
        LoadTotals();
        LoadLog();
        StartUiTimer();
    }

    protected override void OnDisappearing()
    {
        base.OnDisappearing();
        StopUiTimer();
    }

    // ── RESTORE ─────────────────────────────────────────────────────

    private void RefreshHelm()
    {
        if (RaceSession.CurrentHelm is { } helm)
        {
            CurrentCard.IsVisible = true;
            CurrentHelmLabel.Text = helm.Name?.Trim();
            // With no stored hand-over time the stint is taken to start now, so the clock reads
            // from zero rather than from MinValue.
            _takenAt = RaceSession.CurrentHelmTakenAt ?? DateTime.Now;
            ChangeHelmButton.IsVisible = true;
            TakeOffButton.IsVisible = true;
            EmptyHint.IsVisible = false;
            return;
        }

        CurrentCard.IsVisible = true;
        CurrentHelmLabel.Text = "Nobody on the helm";
        ChangeHelmButton.IsVisible = true;
        TakeOffButton.IsVisible = false;
        EmptyHint.IsVisible = true;
    }

    private void RefreshElapsed()
    {
        if (RaceSession.CurrentHelm is null)
        {
            ElapsedLabel.Text = "";
            ElapsedIcon.IsVisible = false;
            ElapsedLabel.IsVisible = false;
            WarningLabel.IsVisible = false;
            return;
        }

        // Elapsed time is wall-clock now minus the hand-over time; a clock set back below _takenAt
        // would give a negative span, which is shown as zero instead.
        var span = DateTime.Now - _takenAt;
        if (span < TimeSpan.Zero) span = TimeSpan.Zero;
        // Hours come from TotalHours so a stint past a day keeps counting, e.g. 25h 3m 7s shows as
        // 25:03:07 rather than wrapping to 01:03:07.
        int hrs = (int)span.TotalHours;
        ElapsedLabel.Text = $"{hrs:D2}:{span.Minutes:D2}:{span.Seconds:D2}";
        ElapsedIcon.IsVisible = true;
        ElapsedLabel.IsVisible = true;

        // The warning shows only once the timer tick has seen a helm timer on the active race;
        // _takenAt equal to MinValue counts as never set, so no warning is raised from it.
        if (_hasHelmrroorTimer && _takenAt != DateTime.MinValue
            && DateTime.Now >= _takenAt.AddMinutes(RaceSession.HelmAlertMinutes))
        {
            WarningLabel.Text = "HELMrror on the water — change helm now";
            WarningLabel.IsVisible = true;
        }
        else
        {
            WarningLabel.IsVisible = false;
        }
    }

    private void RefreshThreshold()
    {
        ThresholdEntry.Text = RaceSession.HelmAlertMinutes.ToString();
        // Only a device allowed to clone races may edit the threshold; on others the steppers are
        // hidden and the entry is disabled.
        bool editable = RaceSession.CanCloneRaces;
        ThresholdUpButton.IsVisible = editable;
        ThresholdDownButton.IsVisible = editable;
        ThresholdEntry.IsEnabled = editable;
        ThresholdLockedNote.IsVisible = !editable;
    }

    private void LoadTotals()
    {
        // Totals count only closed entries, so the stint still on the helm adds nothing until it
        // ends.
        var entries = RaceSession.ActiveRaceResult?.HelmLog
            .Where(e => e.WentOffAt.HasValue)
            .ToList() ?? [];
        BindableLayout.SetItemsSource(TotalsList, RaceSession.BuildHelmTotals(entries));
        NoTotalsLabel.IsVisible = entries.Count == 0;
    }

    private void LoadLog()
    {
        var entries = RaceSession.ActiveRaceResult?.HelmLog.ToList() ?? [];
        BindableLayout.SetItemsSource(LogList, RaceSession.LastHelmEntries(entries));
        NoLogLabel.IsVisible = entries.Count == 0;
        // The full-log button appears only when there are more entries than the short list shows.
        FullLogButton.IsVisible = entries.Count > HelmRowsForDisplay;
    }

    private void StartUiTimer()
    {
        // A fresh timer is made on every appearance; OnDisappearing stops and disposes it so ticks
        // never pile up across visits.
        _uiTimer = new System.Timers.Timer(1000);
        // System.Timers.Timer fires on a pool thread, so the label update and the helm-timer flag
        // are marshalled to the page dispatcher before touching UI state.
        _uiTimer.Elapsed += (_, _) =>
            Dispatcher.Dispatch(() =>
            {
                RefreshElapsed();
                if (RaceSession.ActiveRaceResult is { } race)
                    _hasHelmrroorTimer = race.RaceDocumentHelmTimer != null;
            });
        _uiTimer.AutoReset = true;
        _uiTimer.Start();
    }

    private void StopUiTimer()
    {
        _uiTimer?.Stop();
        _uiTimer?.Dispose();
        _uiTimer = null;
    }

    private async void OnFullLogClicked(object? sender, EventArgs e)
    {
        var race = RaceSession.ActiveRaceResult;
        if (race == null) { _ = SmallToast.Show(RaceSession.NoActiveRaceMessage); return; }
        await Shell.Current.Navigation.PushAsync(new HelmLogPage(race));
    }

    // ── CHANGE HELM (hail + assign) ─────────────────────────────────

    private void OnChangeHelmClicked(object? sender, EventArgs e)
    {
        var race = RaceSession.ActiveRaceResult;
        if (race == null || RaceSession.ActiveRaceCrew.Count == 0)
        {
            _ = SmallToast.Show("No race crew set up");
            return;
        }

        // The nav bar's tint, title tap and page-action flag are saved here and put back by
        // RestoreTitle when the dialog closes on any path.
        Color? prevTint = null;
        Action? prevTap = null;
        bool prevClear = false;
        if (NavBar.Instance is { } nb)
        {
            prevTint = nb.TitleTintColor;
            prevTap = nb.OnTitleTap;
            prevClear = nb.ClearsPageAction;
            nb.TitleTintColor = null;
            nb.ClearsPageAction = false;
            nb.OnTitleTap = () => _ = Shell.Current.GoToAsync("///MenuPage", true);
        }

        NavigationAssist.OfferActionBarBack();

        var ch = new CrewHail();

        var listView = new CollectionView
        {
            SelectionMode = SelectionMode.Single,
            ItemsLayout = new LinearItemsLayout(ItemsLayoutOrientation.Vertical) { ItemSpacing = 4 },
            ItemsSource = RaceSession.ActiveRaceCrew.OrderBy(c => c.Name).ToList(),
        };
        listView.ItemTemplate = new DataTemplate(() =>
        {
            var nameLabel = new Label { TextColor = AppColors.ActionBarText, FontSize = AppFonts.Label };
            nameLabel.SetBinding(Label.TextProperty, "Name");
            var g = new Grid { Padding = new Thickness(8, 6), Children = { nameLabel } };
            var v = new ContentView { Content = g };
            v.BindingContext = nameLabel;
            return v;
        });

        var emptyLabel = new Label
        {
            Text = "Add race crew first (Race ▸ Race crew), then log who takes the helm here.",
            Style = (Style)Microsoft.Maui.Controls.Application.Current!.Resources["Caption"],
        };
        var listCard = new Frame
        {
            Style = (Style)Microsoft.Maui.Controls.Application.Current!.Resources["Card"],
            Padding = new Thickness(16),
            Content = new VerticalStackLayout { Children = { listView, emptyLabel } },
        };

        // The crew list is ordered by name and copied to a List, so an empty crew is caught here
        // and no dialog is built.
        if (listView.ItemsSource is System.Collections.IList l && l.Count == 0)
        {
            listCard.IsVisible = false;
            _ = SmallToast.Show("Add race crew first (Race ▸ Race crew)");
            return;
        }

        var confirmBtn = new Button { Text = "Change helm", FontSize = AppFonts.Label, Style = (Style)Microsoft.Maui.Controls.Application.Current!.Resources["SecondaryButton"] };
        var cancelBtn = new Button { Text = "Cancel", FontSize = AppFonts.Label, Style = (Style)Microsoft.Maui.Controls.Application.Current!.Resources["SecondaryButton"] };
        var buttonRow = new Grid
        {
            ColumnDefinitions = { new ColumnDefinition(GridLength.Star), new ColumnDefinition(GridLength.Star) },
            Children = { confirmBtn, cancelBtn },
        };
        Grid.SetColumn(confirmBtn, 0);
        Grid.SetColumn(cancelBtn, 1);

        var content = new VerticalStackLayout
        {
            Spacing = 8,
            Children = { listCard, buttonRow },
        };

        CrewHailDialog.RegisterHailUp(content);

        ContentView? dim = null;
        Grid? root = null;

        void RestoreTitle()
        {
            if (NavBar.Instance is { } nb)
            {
                nb.TitleTintColor = prevTint;
                nb.OnTitleTap = prevTap;
                nb.ClearsPageAction = prevClear;
            }
        }

        async Task DismissAsync()
        {
            ch.HandleClose.Cancel();
            // The close handler is unhooked so a later close request from the hail cannot dismiss
            // twice and remove the overlay again.
            ch.OnClosePage -= DismissAll;
            RestoreTitle();
            root!.Remove(dim!);
            await Task.CompletedTask;
        }

        async void DismissAll() => await DismissAsync();

        ch.OnClosePage = DismissAll;

        dim = new ContentView
        {
            BackgroundColor = Color.FromArgb("#80000000"),
            Opacity = 0,
            ZIndex = AppZ.Overlay + 1,
            Content = new Grid
            {
                VerticalOptions = LayoutOptions.Center,
                Padding = new Thickness(20, 8),
                BackgroundColor = Colors.Transparent,
                Children = { content },
            },
        };

        // The trigger sets opacity to 1 whenever the overlay is visible, so it does not stay at
        // its starting opacity of 0.
        dim.Triggers.Add(new Trigger(typeof(ContentView))
        {
            Property = ContentView.IsVisibleProperty,
            Value = true,
            Setters = { new Setter { Property = VisualElement.OpacityProperty, Value = 1d } },
        });

        // The dim overlay needs a Grid to stack over the page; if the content is not one, the
        // existing body is wrapped in a new Grid first.
        if (Content is not Grid grid)
        {
            var body = Content;
            grid = new Grid();
            Content = grid;
            grid.Add(body);
        }
        root = grid;
        root.Add(dim);

        confirmBtn.Clicked += async (_, _) =>
        {
            if (listView.SelectedItem is not RaceCrewEntry chosen) return;
            // The overlay is dismissed before the helm changes, so the title bar settings are
            // restored even though the steps below await.
            await DismissAsync();

            // The open log entry, the last one with no WentOffAt, is closed and flushed before the
            // new helm is taken, so the log never holds two open stints at once.
            var old = RaceSession.ActiveRaceResult?.HelmLog
                .LastOrDefault(e => !e.WentOffAt.HasValue);
            if (old != null)
            {
                old.WentOffAt = DateTime.Now;
                await RaceSession.FlushActiveRaceResultAsync();
            }

            RaceSession.TakeOverHelm(chosen);
            RefreshHelm();
            RefreshElapsed();
            NotificationService.SyncAll(silentCrewTrigger: true);
            SessionHeartbeatScheduler.Sync();
        };

        cancelBtn.Clicked += async (_, _) => await DismissAsync();
    }

    // ── TAKE OFF ────────────────────────────────────────────────────

    private async void OnTakeOffClicked(object? sender, EventArgs e)
    {
        bool confirmed = await Shell.Current.DisplayAlert(
            "Take off the helm?",
            $"{(RaceSession.CurrentHelm?.Name?.Trim() ?? "")} will be logged as off the helm. Continue?",
            "Take off", "Cancel");
        if (!confirmed) return;

        // The take-off runs on the main thread; the card and clock are refreshed before the result
        // is checked, so the screen matches the session even when the save fails.
        var result = await MainThread.InvokeOnMainThreadAsync(() => RaceSession.TakeOffHelmAsync());
        RefreshHelm();
        RefreshElapsed();

        // On failure, notifications and heartbeat are not resynced; a cloud write failure gets its
        // own message and other failures show the note only when there is one.
        if (!result.Ok)
        {
            if (result.CloudWriteFailed)
                _ = SmallToast.Show("Saved on this device — couldn't reach the cloud yet (retrying)");
            else if (result.Note is not null)
                _ = SmallToast.Show(result.Note);
            return;
        }

        NotificationService.SyncAll(silentCrewTrigger: true);
        SessionHeartbeatScheduler.Sync();
    }

    // ── THRESHOLD ───────────────────────────────────────────────────

    private async void SetThreshold(int newMins)
    {
        // Any typed or stepped value is clamped into the allowed range before it is stored, so the
        // entry always shows a value that is kept.
        var clamped = Math.Clamp(newMins, HelmThresholdMin, HelmThresholdMax);
        // When this device may not change the threshold, the entry is reset from the session so
        // the rejected value does not stay on screen.
        if (!RaceSession.TrySetHelmAlertMinutes(clamped))
        {
            _ = SmallToast.Show(RaceSession.HelmAlertReadOnlyMessage);
            RefreshThreshold();
            return;
        }

        // The race is flushed before the entry text and notifications are updated so the scheduled
        // alerts use the saved threshold.
        await RaceSession.FlushActiveRaceResultAsync();
        ThresholdEntry.Text = clamped.ToString();
        RaceSession.SaveHelmAlertMinutesDebounced();
        NotificationService.SyncAll();
        RefreshElapsed();
    }

    /// <summary>
    /// The buttons step by five minutes from the stored value, not from the text in the entry.
    /// </summary>
    private void OnThresholdUpClicked(object? sender, EventArgs e)
        => SetThreshold(RaceSession.HelmAlertMinutes + 5);

    private void OnThresholdDownClicked(object? sender, EventArgs e)
        => SetThreshold(RaceSession.HelmAlertMinutes - 5);

    private void OnThresholdChanged(object? sender, EventArgs e)
    {
        // Text that is not a whole number is ignored and leaves the stored threshold as it is;
        // Completed and Unfocused can both fire for one edit.
        if (sender is not Entry tb || !int.TryParse(tb.Text, out var m)) return;
        SetThreshold(m);
    }
}
