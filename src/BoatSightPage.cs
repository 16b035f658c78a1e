using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;
using Microsoft.Maui.Layouts;

namespace SyneVan;

public partial class BoatSightPage : ContentPage
{
    private readonly string _boatName;
    private readonly double _mastM;
    private readonly bool _mastIsDefault;
    private readonly string _mastSource;
    private double? _distanceNm;        // total sight distance (incl. lateral offset)
    private double? _sogKnots;          // the rival's speed the distance is worked out at
    private readonly TimeSpan _delta;   // how far behind or ahead we are
    private double? _alongNm;           // the along-course share alone
    private double _offsetNm;           // how far off the line the sight is taken
    private readonly HandicapCalc.Standing _standing;
    private readonly bool _versusUs;    // is this the boat we're racing?
    private bool _cameraLive;           // is the camera preview showing?
    private bool _pingMode;             // drag the two lines, then press Use these lines
    private double? _pingRangeNm;       // result of the last measurement
    private string? _pingFailNote;             // why the lines couldn't be turned into a range
    private double _pingErrorNm;        // the ± on the last measurement
    private CommunityToolkit.Maui.Views.CameraView? _camera;
    private CancellationTokenSource? _cameraCts;
    private readonly IReadOnlyList<(HandicapCalc.Standing Standing, TimeSpan Delta, double? DeltaSeconds)>? _fleetOrder;
    private readonly int _fleetIndex;
    private readonly double? _rawSogKnots;   // the speed as passed in, before SightSpeed
    private bool _leaving;                   // OnDisappearing ran — don't report back after the page has gone
    private bool _cameraSafeMode;            // last session ended without a clean camera teardown
    private string? _cameraNote;             // why the camera didn't come up
    private double? _mastheadY;              // screen Y of where the amber line sits
    private double? _waterlineY;             // screen Y of where the teal line sits
    private double _panStartY;               // line position at pan start
    private const double LineBandHeight = 48;
    private const double LinePlacementErrorDips = 4;
    private bool _suppressFinishSpeedSwitch;

    private const double DefaultOpenZoom = 4;
    private const double ManualZoomMax = 10;

    private double _pinchStartZoom = 1, _pinchScale = 1;
    private double _zoom = 1;
    private double _preferredZoom = DefaultOpenZoom;

    /// <summary>
    /// Sets up the scope for one rival. The rival's speed, rig height and sideways offset are
    /// worked out first, then the expected sight distance. After that the handlers are wired and
    /// the text and mode are drawn once. The defaults versusUs = true and fleetIndex = -1 give a
    /// single-boat page with no fleet stepping.
    /// </summary>
    public BoatSightPage(HandicapCalc.Standing standing, TimeSpan delta, double? sogKnots, bool versusUs = true,
        IReadOnlyList<(HandicapCalc.Standing Standing, TimeSpan Delta, double? DeltaSeconds)>? fleetOrder = null,
        int fleetIndex = -1)
    {
        InitializeComponent();
        _boatName = standing.Name;
        _standing = standing;
        _delta = delta;
        _versusUs = versusUs;
        _rawSogKnots = sogKnots;
        _fleetOrder = fleetOrder;
        _fleetIndex = fleetIndex;
        // SightSpeed reads _standing and _delta, so this must come after both are assigned.
        _sogKnots = SightSpeed(sogKnots);

        // The third argument is passed as null. The result says whether the height is a fallback,
        // and BuildPingText uses that to show the rig with a leading "~".
        var mast = MastHeight.Of(standing.MastHeightM, standing.Class, null, standing.Type, standing.Rating);
        _mastM        = mast.Metres;
        _mastIsDefault = mast.IsDefault;
        _mastSource    = mast.Source;
        // The sideways offset is looked up per boat Id, so each rival keeps its own offset across
        // visits to the page.
        _offsetNm      = SightOffsets.For(standing.Id);

        // Needs _sogKnots and _offsetNm already set, because both distances are derived from them.
        RefreshDistance();

        TitleBar.PageTitle = "Scope";
        BoatNameHeading.Text = _boatName;
        RefreshFleetNav();

        // Only matters while measuring. A new host size means the dragged lines and the reading
        // built from them have to be placed and worked out again.
        SightHost.SizeChanged += (_, _) => { if (_pingMode) { PlaceLines(false); BuildText(); } };
        // NoteFor takes the view's width and height, so a resize can change which TooFar or
        // TooClose note the panel shows.
        SightView.SizeChanged += (_, _) => RefreshSightPanel();
        SightHost.SizeChanged += (_, _) => UpdateSightHostClip();
        BuildText();
        RefreshMode();
    }

    private void RefreshFleetNav()
    {
        // Stepping needs a list, a real index and at least two boats. With index 0 of 3 boats,
        // Prev is disabled and Next is enabled, and with index 2 of 3 it is the other way round.
        bool enabled = _fleetOrder != null && _fleetIndex >= 0 && _fleetOrder.Count > 1;
        FleetNavBar.IsVisible = enabled;
        if (!enabled) return;
        PrevBoatButton.IsEnabled = _fleetIndex > 0;
        NextBoatButton.IsEnabled = _fleetIndex < _fleetOrder!.Count - 1;
    }

    private async void OnPrevBoatClicked(object? sender, EventArgs e) => await StepFleetAsync(-1);
    private async void OnNextBoatClicked(object? sender, EventArgs e) => await StepFleetAsync(1);

    // Replaces this page with one for the next boat in the fleet order, so the
    // back button leads one way rather than building a stack. Carries the
    // chosen zoom forward so it doesn't reset on every swap.
    private async Task StepFleetAsync(int direction)
    {
        if (_fleetOrder == null) return;
        int next = _fleetIndex + direction;
        // A step past either end of the list is ignored, even though the buttons should already be
        // disabled there.
        if (next < 0 || next >= _fleetOrder.Count) return;

        var (standing, delta, _) = _fleetOrder[next];
        // Navigation is captured before the push so that the same stack is used to remove this
        // page afterwards.
        var navigation = Navigation;
        // The next page is given the current RaceSpeed.Knots, not this page's stored speed, so it
        // works from whatever speed source is live at the moment of the swap.
        var page = new BoatSightPage(standing, delta, RaceSpeed.Knots, _versusUs, _fleetOrder, next);
        page.CarryZoomFrom(_preferredZoom);
        await navigation.PushAsync(page);
        // This page is removed only after the new one is on the stack, so there is always a page
        // on top during the swap.
        navigation.RemovePage(this);
    }

    /// <summary>
    /// The rival's speed is derived from our speed, our rating type and rating, their type and
    /// rating, and the corrected-time gap. It can be null when no speed is known.
    /// </summary>
    private double? SightSpeed(double? ourSogKnots) => HorizonSight.RivalSogKnots(
        ourSogKnots, AppSettings.OurBoatRatingType, AppSettings.OurBoatRating,
        _standing.Type, _standing.Rating, _delta);

    private void RefreshDistance()
    {
        // The along-course distance comes from the time gap and the rival's speed, and stays null
        // when there is no speed.
        _alongNm      = HorizonSight.DistanceNm(_delta, _sogKnots);
        // The lateral offset is then added to give the full sight distance, which is the value the
        // drawing and the verdicts compare against.
        _distanceNm   = HorizonSight.SightDistanceNm(_alongNm, _offsetNm);
    }

    private async void OnRefreshSogClicked(object? sender, EventArgs e)
    {
        try
        {
            // The GPS is read only when the dialog leaves live SOG in use. Otherwise a new reading
            // would not change the drawing.
            if (await ResolveSpeedSourceAsync())
            {
                RefreshSogButton.IsEnabled = false;
                RefreshSogButton.Text = "Reading GPS...";
                await LocationService.RefreshSpeedAsync();
            }

            // Recomputed even when no GPS read happened, because the dialog may have switched the
            // speed source that RaceSpeed.Knots reflects.
            _sogKnots = SightSpeed(RaceSpeed.Knots);
            RefreshDistance();
            BuildText();
            RefreshMode();
        }
        catch { }
        finally
        {
            RefreshSogButton.Text = "Refresh SOG";
            RefreshSogButton.IsEnabled = true;
        }
    }

    // Asked rather than switched silently: pressing this button reads like the
    // user asked for a fresh reading, which the drawing only uses on live SOG.
    // Returns true when the caller should go on and read the GPS.
    private async Task<bool> ResolveSpeedSourceAsync()
    {
        // The speed offered when no finish speed exists. Accepting it stores 6 kt as the finish
        // speed.
        const double typicalFinishKnots = 6;
        double finish = AppSettings.FinishSpeedKnots;

        // Case 1, finish speed in use. Switching to live returns true so the caller reads the GPS.
        // Keeping the finish speed returns false.
        if (RaceSpeed.UsingFinishSpeed)
        {
            bool toLive = await Dialogs.ShowAlert(this,
                "Using the finish speed",
                $"Distances here are worked out at the {finish:0.0} kt you expect to average to the finish, " +
                "not at what the GPS is reading. Refreshing won't change the drawing unless you switch.",
                "Switch to live SOG", "Keep finish speed");
            if (!toLive)
                return false;

            AppSettings.UseFinishSpeed = false;
            return true;
        }

        // Case 2, live SOG with no finish speed set (zero or less). Keeping live returns true.
        // Accepting the 6 kt default turns the finish speed on and returns false, since the GPS is
        // then not needed.
        if (finish <= 0)
        {
            string live = _sogKnots is double k ? $"{k:0.0} kt" : "no current reading";
            bool useDefault = await Dialogs.ShowAlert(this,
                "No finish speed set",
                $"Distances here are worked out using the current speed ({live}), " +
                "and no expected finish speed has been set to use instead. " +
                $"{typicalFinishKnots:0.#} kt is a typical passage average — " +
                "you can change it on the Handicap page.",
                $"Use {typicalFinishKnots:0.#} kt", "Keep live SOG");
            if (!useDefault)
                return true;

            AppSettings.FinishSpeedKnots = typicalFinishKnots;
            AppSettings.UseFinishSpeed = true;
            return false;
        }

        // Case 3, live SOG with a finish speed set. Switching returns false and staying returns
        // true, which mirrors case 1.
        string using_ = _sogKnots is double k2 ? $"{k2:0.0} kt" : "no current reading";
        bool switched = await Dialogs.ShowAlert(this,
            "Using the SOG",
            $"Distances here are worked out using the current speed ({using_}), not what you " +
            $"might expect to average from here to the finish. " +
            "Refreshing won't change the drawing unless you switch.",
            "Switch to finish speed", "Keep live SOG");
        if (!switched)
            return true;

        AppSettings.UseFinishSpeed = true;
        return false;
    }

    protected override async void OnAppearing()
    {
        base.OnAppearing();
        // The page can appear again after OnDisappearing, so the flag is cleared here or later
        // camera alerts would stay suppressed.
        _leaving = false;
        // A camera start that never finished last time: open on the drawn
        // horizon once instead of trying the camera again.
        try
        {
            if (AppSettings.SightCameraStartPending)
            {
                // Both settings are cleared so the next appearance neither trips this branch again
                // nor retries the camera. _cameraSafeMode only changes the instruction text.
                AppSettings.SightCameraStartPending = false;
                AppSettings.SightUseCamera = false;
                _cameraSafeMode = true;
            }
            else if (AppSettings.SightUseCamera)
            {
                await TryStartCameraAsync();
            }
        }
        catch { }
        // Runs even when the camera start threw, so the page always reflects whatever _cameraLive
        // ended up as.
        RefreshMode();
    }

    protected override void OnDisappearing()
    {
        base.OnDisappearing();
        // Checked after an awaited camera start, so no alert is raised on a page that is already
        // going away.
        _leaving = true;
        StopCamera();
    }

    private async void OnToggleModeClicked(object? sender, EventArgs e)
    {
        try
        {
            // Turning the camera off also leaves measure mode and drops any result, since the
            // lines are dragged over the live preview.
            if (_cameraLive)
            {
                StopCamera();
                AppSettings.SightUseCamera = false;
                _cameraNote = null;
                if (_pingMode)
                {
                    _pingMode = false;
                    ResetPing();
                }
            }
            else
            {
                // The preference is saved before the attempt, so a start that fails still leaves
                // the choice recorded.
                AppSettings.SightUseCamera = true;
                await TryStartCameraAsync();
                // An alert is shown only when the start failed, the page is still showing and a
                // reason was recorded.
                if (!_cameraLive && !_leaving && _cameraNote is string note)
                    await Dialogs.ShowAlert(this, "The camera didn't start", note, "OK");
            }
        }
        catch
        {
            // Any exception is treated as the camera being off, so the mode UI does not show a
            // dead preview as live.
            _cameraLive = false;
        }
        RefreshMode();
    }

    /// <summary>
    /// True when this is not the boat we race, or when _delta is positive. With _delta at +90 s it
    /// is true, and the panel reads "Sailing away".
    /// </summary>
    private bool SternOn => !_versusUs || _delta > TimeSpan.Zero;

    private string HeelSideWord(int heel)
    {
        bool toPort = heel < 0;
        // Negative heel means port when SternOn and starboard otherwise. For example, a heel of
        // -10 gives "port" stern-on and "starboard" bow-on.
        return (SternOn ? toPort : !toPort) ? "port" : "starboard";
    }

    private void RefreshSightDrawable()
    {
        var watch = WatchSystemConfig.LoadFromPreferences();
        // Night is judged at the boat clock's time under the saved watch system, and is passed to
        // the drawable.
        bool night = watch.IsNightAt(BoatClock.Now(watch));
        // A new drawable is built on every refresh. The mast is shortened for the current heel and
        // the zoom is included, so the drawing scales with the preview.
        SightView.Drawable = new SightDrawable(
            HorizonSight.EffectiveMastM(_mastM, AppSettings.SightHeelDegrees), _distanceNm, _cameraLive,
            CameraOptics.EffectiveSensorFovDegrees, _zoom, _pingMode, AppSettings.SightHeelDegrees, SternOn, night);
        SightView.Invalidate();
        // The panel's note is read from this new drawable, so it has to be refreshed after the
        // drawable is replaced.
        RefreshSightPanel();
    }

    private void RefreshSightPanel()
    {
        try
        {
            // In measure mode the result panel and lines take this space, so the scope panel is
            // hidden.
            bool show = !_pingMode;
            SightPanel.IsVisible = show;
            if (!show) return;

            // If the view does not hold a SightDrawable, the enum's default value is used, which
            // here leads to no body text.
            SightDrawable.SightNote note = SightView.Drawable is SightDrawable drawable
                ? drawable.NoteFor((float)SightView.Width, (float)SightView.Height)
                : default;
            double heel = HorizonSight.ClampHeelDegrees(AppSettings.SightHeelDegrees);
            string course = (SternOn ? "Sailing away" : "Coming towards us")
                + (HorizonSight.ShowsSpinnaker(heel) ? " — downwind" : " — upwind");
            string heading = note == SightDrawable.SightNote.NoDistance ? "No distance to scope at" : course;
            string? body = note switch
            {
                SightDrawable.SightNote.TooFar => "Too far to scope — shown at the smallest size that draws.",
                SightDrawable.SightNote.TooClose => "Too close to display, use camera to mark the waterline and masthead for a more accurate calculation.",
                _ => null,
            };

            // Each label is written only when its value differs, because this runs on every
            // SightView resize.
            if (SightPanelHeading.Text != heading)
                SightPanelHeading.Text = heading;
            bool hasBody = body != null;
            if (SightPanelBody.IsVisible != hasBody)
                SightPanelBody.IsVisible = hasBody;
            if (hasBody && SightPanelBody.Text != body)
                SightPanelBody.Text = body;
        }
        catch (Exception ex)
        {
            // Errors are logged and not thrown, because this is called from SizeChanged handlers
            // and from RefreshMode.
            CrashLog.Record("Scope panel", ex);
        }
    }

    private void RefreshMode()
    {
        RefreshSightDrawable();

        // A result counts only while still in measure mode. Leaving measure mode always calls
        // ResetPing, but this check keeps the two states separate.
        bool measured = _pingMode && _pingRangeNm.HasValue;
        PingResultPanel.IsVisible = measured;
        HeadlineLabel.IsVisible = !measured;
        PingRow.IsVisible = _cameraLive || _pingMode;
        PingModeButton.Text = _pingMode ? "Scope" : "Measure";
        PingButton.IsVisible = _pingMode;
        PingButton.Text = _pingRangeNm.HasValue ? "Measure again" : "Use these lines";

        // The draggable lines are shown only while measuring over a live preview and before a
        // result exists.
        bool showLines = _pingMode && _cameraLive && !_pingRangeNm.HasValue;
        LinesOverlay.IsVisible = showLines;
        // The hidden overlay is made input-transparent so it does not swallow touches meant for
        // the view below.
        LinesOverlay.InputTransparent = !showLines;
        if (showLines)
            PlaceLines(false);

        ModeCell.IsVisible = CameraSupported;
        ModeButton.Text = _cameraLive ? "Drawn horizon" : "Camera";
        ModeIcon.Icon = _cameraLive ? MenuIcon.Horizon : MenuIcon.Camera;
        // Without camera support the mode cell is hidden, and the refresh cell moves to column 0
        // and spans both columns.
        Grid.SetColumn(RefreshSogCell, CameraSupported ? 1 : 0);
        Grid.SetColumnSpan(RefreshSogCell, CameraSupported ? 1 : 2);

        // The wording flips on the sign of _delta, matching VerdictLine and WeAreWinning.
        HowItWorksLabel.Text = _delta > TimeSpan.Zero
            ? "- Compare drawn boat size with the actual boat on the water.\n- If larger on screen than on water = they are beating us (on handicap).\n- If smaller = we are beating them."
            : "- Compare drawn boat size with the actual boat on the water.\n- If larger on screen than on water = we are beating them (on handicap).\n- If smaller = they are beating us.";

        ZoomRow.IsVisible = _cameraLive;
        RefreshZoomControls();

        double heel = HorizonSight.ClampHeelDegrees(AppSettings.SightHeelDegrees);
        HeelLabel.Text = heel == 0 ? "upright" : $"{Math.Abs(heel):F0}° {HeelSideWord((int)heel)} — looks shorter";

        // The flag is raised only around this write, so the switch change it causes can be told
        // apart from a user toggle.
        _suppressFinishSpeedSwitch = true;
        UseFinishSpeedSwitch.IsToggled = AppSettings.UseFinishSpeed;
        _suppressFinishSpeedSwitch = false;

        double finish = AppSettings.FinishSpeedKnots;
        FinishSpeedRowLabel.Text = finish > 0 ? $"{finish:0.#} kt" : "none set";
        // An offset of zero or less shows as "none", which matches SightDistanceNm being given no
        // sideways distance.
        OffsetLabel.Text = _offsetNm <= 0 ? "none" : HorizonSight.FormatDistanceNm(_offsetNm) + " to the side";

        if (_pingMode)
        {
            InstructionLabel.Text = measured
                ? "Tap Scope, or Measure again, to take another. Scope goes back to the drawn comparison."
                : "Pinch to zoom in on the boat first — the bigger the rig on screen, the tighter the answer.";
            // In measure mode the early return keeps the scope instructions and verdict from
            // overwriting the measure text.
            return;
        }

        // The viewing distance the on-screen size is meant to be seen from. It is written into
        // every non-camera instruction.
        const double eyeDistanceCm = 40;
        string eye = eyeDistanceCm.ToString("0");
        if (_cameraLive)
            InstructionLabel.Text = "Point the camera at the boat. The drawn one is how big it should look by now.\n" + VerdictLine();
        else if (_cameraSafeMode)
            InstructionLabel.Text = "Camera mode didn't come back last time, so this is the drawn horizon — hold the phone about "
                + eye + " cm from your eye and look past it at the real boat.\n" + VerdictLine()
                + "\n\nTap Camera to try the preview again.";
        else if (_cameraNote != null)
            InstructionLabel.Text = _cameraNote + "\n\nThis is the drawn horizon instead — hold the phone about "
                + eye + " cm from your eye and look past it at the real boat.\n" + VerdictLine()
                + "\n\nTap Camera to try the preview again.";
        else
            InstructionLabel.Text = "Hold the phone about " + eye + " cm from your eye and look past it at the real boat.\n"
                + VerdictLine()
                + "\n\nSwitch to Camera for augmented reality and option to measure more accurately.";
    }

    private string VerdictLine()
    {
        if (!_versusUs)
            return "Bigger on the water than on screen = closer than expected.";
        if (_delta > TimeSpan.Zero)
            return "Bigger on the water than on screen = we're beating them on handicap. Smaller = they're beating us.";
        return "Bigger on the water than on screen = they're beating us on handicap. Smaller = we're beating them.";
    }

    /// <summary>
    /// Returns null when the boat is not our rival or there is no positive expected distance.
    /// Otherwise, with expected 2.0 nm, measured 1.5 nm and a positive _delta, the boat is closer
    /// and the result is true. With _delta at zero or less the same reading gives false.
    /// </summary>
    private bool? WeAreWinning(double measuredNm)
    {
        if (!_versusUs)
            return null;
        if (_distanceNm is not double expected || expected <= 0)
            return null;
        bool closer = measuredNm < expected;
        return _delta > TimeSpan.Zero ? closer : !closer;
    }

    private string MeasuredConclusion(double measuredNm)
    {
        if (_distanceNm is not double expected || expected <= 0)
            return "Measured. There's no speed over the ground to predict a range from, so there's nothing to check it against.";

        string verdict = measuredNm < expected ? "Closer than expected." : "Further off than expected.";
        if (!_versusUs)
            return verdict;
        // WeAreWinning cannot return null here, because both of its null cases were already
        // returned from above.
        return verdict + (WeAreWinning(measuredNm)!.Value ? " We're beating them on handicap." : " They're beating us on handicap.");
    }

    private void BuildPingText()
    {
        // Only the size of the heel is used for the rig height. The side does not change the
        // range.
        double heel = HorizonSight.HeelMagnitude(AppSettings.SightHeelDegrees);
        double rigM = HorizonSight.EffectiveMastM(_mastM, heel);

        // The banner is cleared first and then shown again for a failed measurement, so an old
        // note never lingers.
        LineNoteBanner.IsVisible = false;
        if (_pingFailNote != null)
        {
            LineNoteBanner.IsVisible = true;
            LineNoteLabel.Text = _pingFailNote;
        }

        // Without the camera the lines cannot be placed, unless a result is already being shown.
        if (!_cameraLive && !_pingRangeNm.HasValue)
        {
            HeadlineLabel.Text = _boatName + " — the two lines are dragged onto the boat in the camera view, so the camera has to be on.";
            ReadoutLabel.Text = "Tap Camera above, or Scope for the drawn comparison.";
            return;
        }

        // With no rig height there is nothing to turn an angle into a range.
        if (rigM <= 0)
        {
            HeadlineLabel.Text = _boatName + " — no rig height, so a measured angle can't become a range.";
            ReadoutLabel.Text = "Set a mast height on the boat, or a default for its class.";
            return;
        }

        if (_pingRangeNm is double rangeNm)
        {
            // The gap is shown as a positive time, whichever boat is ahead.
            TimeSpan gap = _delta < TimeSpan.Zero ? -_delta : _delta;
            PingResultTimeLabel.Text = _distanceNm is double expected
                ? $"{HandicapCalc.FormatTimeSpan(gap)} of corrected time at {_sogKnots:0.0} kt — expected {HorizonSight.FormatDistanceNm(expected)}"
                  + (_offsetNm > 0 ? ", counting " + HorizonSight.FormatDistanceNm(_offsetNm) + " off track." : ".")
                : HandicapCalc.FormatTimeSpan(gap) + " of corrected time, with no speed to turn it into a distance.";
            PingResultDistanceLabel.Text = HorizonSight.FormatDistanceNm(rangeNm) + "  ±" + HorizonSight.FormatDistanceNm(_pingErrorNm);
            PingResultConclusionLabel.Text = MeasuredConclusion(rangeNm);
            PingResultPanel.BackgroundColor = WeAreWinning(rangeNm) switch
            {
                true => PingResultWinBg,
                false => PingResultLoseBg,
                null => PingResultNeutralBg,
            };
            // The warning is shown only at ranges HorizonSight treats as nautical-mile scale,
            // where a few pixels of line placement move the answer greatly.
            PingResultWarningLabel.IsVisible = HorizonSight.IsNmScale(rangeNm);
            PingResultWarningLabel.Text = "At this range the whole rig is only a few pixels tall, so where the lines sit moves the answer greatly. Treat it as a rough check only.";
            HeadlineLabel.Text = _boatName + " — measured.";
            ReadoutLabel.Text = _boatName + " · measured against "
                + (_mastIsDefault ? $"~{rigM:0.#} m" : $"{rigM:0.#} m")
                + (heel > 0 ? $" of rig at {heel:0}° heel." : " of rig.");
            return;
        }

        string rig = _mastIsDefault ? $"~{rigM:0.#} m" : $"{rigM:0.#} m";
        HeadlineLabel.Text = _boatName + " — drag the amber line onto their MASTHEAD and the teal one onto their WATERLINE, then press Use these lines.";

        // A missing line angle becomes 0. The banner below appears whenever DistanceMetres gives
        // no value for the angle it is given.
        double deltaRad = LineDeltaRad().GetValueOrDefault();
        double? rangeM = Rangefinder.DistanceMetres(rigM, deltaRad);
        // A recorded failure note takes priority over the live "too close together" banner.
        if (_pingFailNote == null)
        {
            LineNoteBanner.IsVisible = !rangeM.HasValue;
            if (!rangeM.HasValue)
                LineNoteLabel.Text = "The two lines are too close together — drag them apart, onto the masthead and the waterline.";
        }

        string reading = rangeM is double m
            ? "Reading " + HorizonSight.FormatDistanceNm(Rangefinder.MetresToNm(m))
            : "—";
        ReadoutLabel.Text = heel > 0
            ? $"{reading} · against {rig} of rig at {heel:0}° heel."
            : reading + " · against " + rig + " of rig.";
    }

    private async void OnPingModeClicked(object? sender, EventArgs e)
    {
        // Captured before ResetPing clears the result, because the camera restart below depends on
        // it.
        bool hadRange = _pingRangeNm.HasValue;
        _pingMode = !_pingMode;
        // Any earlier measurement is dropped on entering or leaving measure mode, so a stale range
        // is never shown.
        ResetPing();
        if (_pingMode)
            PlaceLines(true);
        BuildText();
        RefreshMode();

        // On leaving measure mode after a result, if the camera is wanted but not live, one more
        // start is tried and the page is redrawn whatever happens.
        if (!_pingMode && hadRange && AppSettings.SightUseCamera && !_cameraLive)
        {
            try
            {
                await TryStartCameraAsync();
            }
            catch { }
            BuildText();
            RefreshMode();
        }
    }

    /// <summary>
    /// The result, its ± margin and the failure note are cleared together, because BuildPingText
    /// treats them as one measurement.
    /// </summary>
    private void ResetPing()
    {
        _pingRangeNm = null;
        _pingErrorNm = 0;
        _pingFailNote = null;
    }
}
