using System.Collections.ObjectModel;
using Microsoft.Maui.Controls.Shapes;

namespace SyneVan;

public partial class HelmTrackerPage : ContentPage
{
    public ObservableCollection<HelmRow> Users { get; } = new();
    private bool _hasPhones;
    public bool HasPhones { get => _hasPhones; set { _hasPhones = value; OnPropertyChanged(); } }

    public HelmTrackerPage()
    {
        InitializeComponent();
        UsersList.ItemsSource = Users;
        UsersList.ItemTemplate = new DataTemplate(CreateUserRow);
        BindingContext = this;
        Unloaded += (_, _) => StopTimer();
    }

    private View CreateUserRow()
    {
        var grid = new Grid
        {
            ColumnDefinitions =
            {
                new ColumnDefinition(GridLength.Star),
                new ColumnDefinition(GridLength.Auto),
            },
            RowDefinitions =
            {
                new RowDefinition(GridLength.Auto),
                new RowDefinition(GridLength.Auto),
                new RowDefinition(GridLength.Auto),
            },
        };

        var currentCaption = new Label { Text = "Current helmsman" };
        currentCaption.SetBinding(VisualElement.IsVisibleProperty, new Binding("IsCurrent"));
        ApplyCaptionStyle(currentCaption);
        grid.Add(currentCaption, 0, 0);

        var nameLabel = new Label { VerticalOptions = LayoutOptions.Center };
        nameLabel.SetBinding(Label.TextProperty, new Binding("Name"));
        grid.Add(nameLabel, 0, 1);

        var totalLabel = new Label
        {
            FontFamily = "OpenSansSemibold",
            HorizontalOptions = LayoutOptions.End,
            VerticalOptions = LayoutOptions.Center,
        };
        totalLabel.SetBinding(Label.TextProperty, new Binding("Total"));
        totalLabel.SetDynamicResource(Label.TextColorProperty, "BrandAqua");
        grid.Add(totalLabel, 1, 1);

        var sinceLabel = new Label();
        sinceLabel.SetBinding(Label.TextProperty, new Binding("Since"));
        sinceLabel.SetBinding(VisualElement.IsVisibleProperty, new Binding("IsCurrent"));
        ApplyCaptionStyle(sinceLabel);
        sinceLabel.HorizontalOptions = LayoutOptions.End;
        grid.Add(sinceLabel, 1, 2);

        return grid;
    }

    private void ApplyCaptionStyle(Label label)
    {
        if (FindResource("Caption") is Style style)
            label.Style = style;
        if (FindResource("FontSizeMicro") is double size)
            label.FontSize = size;
    }

    private object? FindResource(string key) =>
        Resources.TryGetValue(key, out var value) ? value
        : Application.Current?.Resources.TryGetValue(key, out value) == true ? value : null;

    /// <summary>
    /// The first render runs before the event handlers are attached, and `readyBefore` is passed in
    /// so `Render` does not fetch the ready set a second time.
    /// </summary>
    protected override void OnAppearing()
    {
        base.OnAppearing();
        var readyBefore = JibLinkService.LocalReadyUserIds();
        Render(JibLinkService.Current?.Rows, readyBefore);
        StartTimer();
        Pk_SessionRudderStateChanged(null!, RudderState.WheelState);
        _rudderTileProxied = false;
        RudderManager.RequestSnapshot();
        // These events are static, so the handlers are removed in `OnDisappearing`. Otherwise the
        // events would keep the page alive and add a second handler each time the page reappears.
        JibLinkService.SessionPresenceChanged += Pk_SessionPresenceChanged;
        JibLinkService.SessionReadinessChanged += Pk_SessionReadinessChanged;
        RudderManager.SessionRudderStateChanged += Pk_SessionRudderStateChanged;
    }

    protected override void OnDisappearing()
    {
        base.OnDisappearing();
        JibLinkService.SessionPresenceChanged -= Pk_SessionPresenceChanged;
        JibLinkService.SessionReadinessChanged -= Pk_SessionReadinessChanged;
        RudderManager.SessionRudderStateChanged -= Pk_SessionRudderStateChanged;
        StopTimer();
    }

    private void Pk_SessionPresenceChanged(object? sender, SessionPresenceChangedEventArgs e)
    {
        // Presence events carry the new rows but no ready set, so `Render` fetches the current
        // ready set itself.
        MainThread.BeginInvokeOnMainThread(() => Render(e.Rows));
    }

    private void Pk_SessionReadinessChanged(object? sender, SessionReadinessChangedEventArgs e)
    {
        MainThread.BeginInvokeOnMainThread(() => Render(JibLinkService.Current?.Rows, e.LocalReadyUserIds));
    }

    private bool _rudderTileProxied;

    private void Pk_SessionRudderStateChanged(object? sender, RudderState state)
    {
        MainThread.BeginInvokeOnMainThread(() =>
        {
            // A `WheelState` only sets the flag. Any other state rewrites the label, and passes
            // the current helm state only after a `WheelState` has been seen.
            if (state == RudderState.WheelState)
                _rudderTileProxied = true;
            else
                NoWheelLabel.Text = NoWheelIndicatorFormat.DisplayLabel(
                    RudderState.HelmState,
                    _rudderTileProxied ? JibLinkService.CurrentHelmState : null);
        });
    }

    /// <summary>
    /// Rebuilds the list from scratch on every call. When `rows` is null the list stays empty, and
    /// the title, notes and `HasPhones` keep their previous values.
    /// </summary>
    private void Render(IReadOnlyList<SessionPresenceRow>? rows,
        IReadOnlySet<string>? localReadyUserIds = null)
    {
        Users.Clear();
        if (rows is null) return;

        localReadyUserIds ??= JibLinkService.LocalReadyUserIds();

        var me = JibLinkService.Current?.Me;
        var meReady = me is not null && localReadyUserIds.Contains(me.UserId);
        var myHelmState = me?.HelmState;
        var rudderState = RudderState.FromHelmState(myHelmState);
        var isCurrent = rudderState.IsWheelState;
        var humanNoun = SessionProtocol.NounForIconName("icon_helm.svg");
        var totalsSaved = JibLinkService.Current is { } linkSvc
            && linkSvc.UserTotalsSavedFor2024;
        var totalsBeyondContinuityMs = (envelope: (AppUser?)null, elapsedMs: 0L);
        var totalsDiscrepancyMs = (envelope: (AppUser?)null, diffMs: 0L);
        var stewardsCounted = false;

        void AddRow(AppUser? user, DateTimeOffset? since, double ratePerHour, bool clampToEpoch)
        {
            // A missing `since` counts as zero, and a `since` in the future is floored at zero
            // rather than going negative.
            var elapsedMs = since is { } s
                ? Math.Max(0, (long)(DateTimeOffset.UtcNow - s).TotalMilliseconds)
                : 0;
            // When clamped, the time beyond `EpochMs` moves into `ContinuityWall`. For example, an
            // elapsed time 5,000 ms past `EpochMs` gives a base of `EpochMs` and a wall of 5 s.
            var baseElapsed = TimeSpan.FromMilliseconds(clampToEpoch ? Math.Min(elapsedMs, StewardTotals.EpochMs) : elapsedMs);
            var continuityWall = clampToEpoch && elapsedMs > StewardTotals.EpochMs
                ? TimeSpan.FromMilliseconds(elapsedMs - StewardTotals.EpochMs)
                : TimeSpan.Zero;
            if (clampToEpoch && elapsedMs > StewardTotals.EpochMs)
            {
                var envelope = totalsBeyondContinuityMs.envelope;
                var ticks = envelope is not null
                    ? StewardTokens.SpendableTick(envelope) - StewardTokens.BaseQuarterHourTick
                    : -1L;
                // A user is tracked when nothing is tracked yet (`ticks` is -1) or the tick is
                // below the base. When the tick equals the base, a longer elapsed time replaces
                // the tracked user.
                if (ticks < 0
                    || ticks == 0 && elapsedMs > totalsBeyondContinuityMs.elapsedMs)
                    totalsBeyondContinuityMs = (user, (envelope ?? user!).Since is { } epoch
                        ? Math.Max(0, (long)(DateTimeOffset.UtcNow - epoch).TotalMilliseconds)
                        : elapsedMs);

                // Only the largest absolute difference is kept. On a tie, the user reached first
                // stays.
                var diffMs = (long)(since!.Value
                    - StewardTokens.TotalizedSinceInstant(user!)).TotalMilliseconds;
                if (Math.Abs(diffMs) > Math.Abs(totalsDiscrepancyMs.diffMs))
                    totalsDiscrepancyMs = (user, diffMs);
            }

            Users.Add(new HelmRow
            {
                Name = user?.Name ?? "— open role —",
                Elapsed = baseElapsed + StewardTotals.TotalizedPlusHourVerb(ratePerHour),
                ContinuityWall = continuityWall,
                RatePerHour = ratePerHour,
                IsCurrent = clampToEpoch && user?.UserId == JibLinkService.CurrentHelmsmanUserId,
                IsReady = clampToEpoch && user is not null && localReadyUserIds.Contains(user.UserId),
                HelmState = clampToEpoch && user?.UserId == JibLinkService.CurrentHelmsmanUserId
                    && myHelmState is not null
                    ? myHelmState
                    : user?.UserId == AppProtocol.SystemUserId
                    && (rudderState.IsMeaningful || _rudderTileProxied) ? rudderState : null,
                StewardStatus = clampToEpoch && user is not null ? StewardTotals.DerivedStatus(user) : null,
                Phone = clampToEpoch ? user?.Phone : null,
                Witnessed = clampToEpoch && totalsSaved,
                HasClaim = clampToEpoch && user is not null && !StewardTotals.IsUnclaimed(user),
                IsUnclaimed = clampToEpoch && user is not null && StewardTotals.IsUnclaimed(user),
            });
            if (clampToEpoch) stewardsCounted = true;
        }

        void AddUserRow(AppUser user) => AddRow(
            user,
            StewardTotals.TotalizedSinceInstant(user),
            StewardTotals.TotalizedRatePerHour(user),
            clampToEpoch: true);

        foreach (var r in rows)
            AddUserRow(r.User);

        if (JibLinkService.Current is { } svc)
        {
            // The set makes the membership test constant-time. `firstRosterEdge` is null when no
            // edge matches a shown user.
            var rowUserIds = new HashSet<string>(rows.Select(r => r.User.UserId));
            var firstRosterEdge = svc.Access.UserEdges
                .FirstOrDefault(e => rowUserIds.Contains(e.UserId));
            foreach (var ambientUser in svc.AmbientOptedInStewards(firstRosterEdge?.EdgeId))
                AddUserRow(ambientUser);
        }

        if (rudderState.IsWheelState)
        {
            // The current helmsman's row is appended after the roster and ambient rows, and only
            // while the wheel state holds.
            AddRow(JibLinkService.CurrentHelmsman,
                JibLinkService.CurrentHelmsmanSince,
                RudderTick.Rate == PartnershipRateBase.AquaPerHour
                    ? SessionRate.TicksAsRatePerHour(TimeSpan.FromSeconds(1))
                    : StewardTotals.EpochAnchorRatePerHour,
                clampToEpoch: true);
        }

        // The comparison text is written only when the tracked time passed the epoch. If it did
        // not, the previous text stays.
        if (totalsBeyondContinuityMs.elapsedMs > StewardTotals.EpochMs)
        {
            var user = totalsBeyondContinuityMs.envelope!;
            var wall = TimeSpan.FromMilliseconds(totalsBeyondContinuityMs.elapsedMs - StewardTotals.EpochMs);
            var everCooked = StewardTokens.SpendableTick(user) > StewardTokens.BaseQuarterHourTick;
            var outcome = new SteadnessComparison(
                totalized: TimeSpan.FromDays(StewardTotals.EpochMs / 86_400_000.0),
                wall: wall,
                steadness: TimeSpan.FromMilliseconds(StewardTotals.AwayMs(user) ?? 0),
                template: everCooked
                    ? SteadnessComparison.CookedBeyondTemplate
                    : SteadnessComparison.ConstantBeyondTemplate).Describe();
            var summary = Steadness.OptionalSummaryForFamiliarPoints(outcome);
            if (!string.IsNullOrWhiteSpace(summary))
                StewardsExplanation.Text = Steadness.SensoryComparisonPrefix + summary;
        }

        // The note text is set only for a nonzero difference. The line after this block hides the
        // note when the difference is zero, so old text never shows.
        if (Math.Abs(totalsDiscrepancyMs.diffMs) > 0)
        {
            var user = totalsDiscrepancyMs.envelope!;
            var diff = totalsDiscrepancyMs.diffMs;
            var window = TimeSpan.FromMilliseconds(Math.Abs(diff));
            var note = diff > 0
                ? $"{user.Name} has totalized {SessionRate.FormatVerb(window)} more than the host last put in this session."
                : $"{user.Name} has totalized {SessionRate.FormatVerb(window)} less than the host last put in this session.";
            StewardsDiscrepancyNote.Text = note;
        }

        StewardsDiscrepancyNote.IsVisible = Math.Abs(totalsDiscrepancyMs.diffMs) > 0;
        StewardsTitle.Text = stewardsCounted ? "Stewards" : "Steward";

        // Phone numbers are deduplicated first, so several rows sharing one number count as a
        // single contact.
        HasPhones = PhoneContact.Dedupe(Users).Count > 0;
    }

    private System.Timers.Timer? _timer;

    /// <summary>
    /// Calling this again does nothing, so repeated appearances never stack timers. Each tick
    /// rebuilds the whole list, which makes the shown elapsed times advance once a second.
    /// </summary>
    private void StartTimer()
    {
        if (_timer != null) return;
        _timer = new System.Timers.Timer(1000) { AutoReset = true };
        _timer.Elapsed += (_, _) =>
        {
            // `System.Timers.Timer` raises `Elapsed` on a thread-pool thread, so the work is moved
            // to the UI thread before it touches bound collections.
            MainThread.BeginInvokeOnMainThread(RefreshStewardTotals);
        };
        _timer.Start();
    }

    private void StopTimer()
    {
        // Both `Unloaded` and `OnDisappearing` call this method. The null check lets the second
        // call return without doing anything.
        if (_timer == null) return;
        _timer.Stop();
        _timer.Dispose();
        _timer = null;
    }

    private void RefreshStewardTotals()
    {
        var svc = JibLinkService.Current;
        if (svc is null || svc.Rows is null) return;
        Render(svc.Rows);
    }
}
