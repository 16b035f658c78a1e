using Microsoft.Maui.Controls.Shapes;

namespace SyneVan;

/// <summary>
/// The augmented-reality horizon sight: the camera (or a plain drawn background) with the fleet's horizon over
/// it.
/// </summary>
public partial class BoatSightPage : ContentPage
{
    // ---- the two lines ----

    /// Puts the two lines where they belong — on a fresh measurement, or back after rotating.
    void PlaceLines(bool reset)
    {
        var h = SightHost.Height;
        if (h <= 0) return;

        // Fresh defaults are used on request or when either line has never been placed. On
        // rotation, the stored rows are kept.
        if (reset || !_mastheadY.HasValue || !_waterlineY.HasValue)
        {
            // The defaults sit at 35% and 68% of the height. On a 600-point host that is rows 210
            // and 408.
            _mastheadY = h * 0.35;
            _waterlineY = h * 0.68;
        }

        // The band is shifted up 24 points from the line's row. The row is clamped to the host
        // height so a stale position from a taller layout stays on screen.
        MastheadBand.TranslationY = Math.Clamp(_mastheadY.Value, 0, h) - 24;
        WaterlineBand.TranslationY = Math.Clamp(_waterlineY.Value, 0, h) - 24;
    }

    void OnMastheadPan(object? sender, PanUpdatedEventArgs e) => OnLinePan(e, masthead: true);
    void OnWaterlinePan(object? sender, PanUpdatedEventArgs e) => OnLinePan(e, masthead: false);

    void OnLinePan(PanUpdatedEventArgs e, bool masthead)
    {
        var h = SightHost.Height;
        if (h <= 0) return;
        switch (e.StatusType)
        {
            case GestureStatus.Started:
                // A pan starts from the stored row, or from mid-height if the line has no row yet.
                // The stored row is clamped so TotalY is added to a row inside the host.
                _panStartY = Math.Clamp(masthead ? _mastheadY ?? h / 2 : _waterlineY ?? h / 2, 0, h);
                break;
            case GestureStatus.Running:
                // Follow the finger, but stop one line crossing the other: the masthead band stays
                // above the waterline.
                var y = Math.Clamp(_panStartY + e.TotalY, 0, h);
                if (masthead)
                {
                    // The masthead may touch the waterline but never go below it, so the angle
                    // between them is never negative.
                    if (_waterlineY is double under) y = Math.Min(y, under);
                    _mastheadY = y;
                }
                else
                {
                    // This is the mirror rule: the waterline never rises above the masthead.
                    if (_mastheadY is double above) y = Math.Max(y, above);
                    _waterlineY = y;
                }
                PlaceLines(false);
                BuildText();
                break;
            case GestureStatus.Completed:
            case GestureStatus.Canceled:
                PlaceLines(false);
                BuildText();
                break;
        }
    }

    /// The angle between the two lines, taken against the part of the lens's field that the
    /// viewfinder actually shows.
    double? LineDeltaRad()
    {
        if (_mastheadY is not double m || _waterlineY is not double w) return null;
        var h = SightHost.Height;
        var wd = SightHost.Width;
        if (h <= 0) return null;
        return HorizonSight.AngleBetweenRowsRad(m, w, h,
            HorizonSight.VisibleVerticalFovDegrees(SightFovDegrees(), wd, h));
    }

    /// Ranges from the two lines once both have been placed.
    void AcceptLines()
    {
        // Nothing is measured until both lines exist.
        if (_mastheadY is null || _waterlineY is null) return;
        RecomputeMeasurement();
    }

    /// Redoes the range from the two lines. Safe to call on every pass — the lines, the rig, the
    /// heel — and says why when there's no angle to work from or no rig to measure with.
    void RecomputeMeasurement()
    {
        var boatMast = HorizonSight.EffectiveMastM(_mastM, AppSettings.SightHeelDegrees);
        var delta = LineDeltaRad() ?? 0;
        // The 0.02° floor keeps two nearly touching lines from giving a huge, meaningless range. A
        // missing angle turns into 0 and falls through to the note below.
        if (boatMast > 0 && delta >= 0.00034906585039886593   // 0.02°
            && Rangefinder.DistanceMetres(boatMast, delta) is double d)
        {
            _pingRangeNm = Rangefinder.MetresToNm(d);
            _pingFailNote = null;   // a good reading clears an earlier refusal
            // The error is the spread in range when either line could be off by the
            // finger-placement angle.
            _pingErrorNm = Rangefinder.MetresToNm(Rangefinder.ErrorMetres(boatMast, delta, LinePlacementErrorRad()));
            // Once there is a reading the preview is no longer needed. A failure to stop must not
            // lose the range just worked out.
            try { StopCamera(); } catch { }
            BuildText();
            RefreshMode();
            return;
        }
        // A missing rig is reported before a small angle, because no amount of dragging fixes a
        // zero mast.
        _pingFailNote = boatMast <= 0
            ? "No rig height for this boat — set one on its boat details before measuring."
            : "The two lines are almost on top of each other — drag them onto the masthead and the waterline.";
        BuildText();
        RefreshMode();
    }

    /// How far a line can be off from placing it by finger (4 points), as an angle.
    double LinePlacementErrorRad()
    {
        var h = SightHost.Height;
        var wd = SightHost.Width;
        // When there is no layout height yet, the error falls back to a fixed 0.15°.
        if (h <= 0) return 0.002617993877991494;   // 0.15°
        // The error is 4 points measured at the centre of the view, converted with the field of
        // view shown at this zoom.
        return HorizonSight.AngleBetweenRowsRad(h / 2, h / 2 + LinePlacementErrorDips, h,
            HorizonSight.VisibleVerticalFovDegrees(SightFovDegrees(), wd, h));
    }

    /// A tap on the sight starts a fresh measurement once there's a reading.
    void OnSightTapped(object? sender, TappedEventArgs e)
    {
        if (_pingRangeNm is null) return;
        StartNewMeasurement();
    }

    /// Re-check, or — once there's a reading — pick up the phone again and measure once more.
    void OnPingClicked(object? sender, EventArgs e)
    {
        // With no reading yet, the button retries the lines already placed.
        if (_pingRangeNm is null) { AcceptLines(); return; }
        StartNewMeasurement();
    }

    /// Clears the reading and brings the camera back for another measurement.
    async void StartNewMeasurement()
    {
        // A new measurement only applies in ping mode.
        if (!_pingMode) return;
        ResetPing();
        BuildText();
        RefreshMode();
        if (AppSettings.SightUseCamera)
        {
            try { await TryStartCameraAsync(); } catch { }
            BuildText(); RefreshMode();     // if it couldn't start, the note now says why
        }
    }

    void RefreshZoomControls()
    {
        ZoomLabel.Text = ZoomText();
        // Zoom buttons are hidden when the range tops out within 1% of 1×.
        var controls = ZoomRange().Max > 1.01; // nothing to zoom otherwise
        ZoomMinusButton.IsVisible = controls;
        ZoomPlusButton.IsVisible = controls;
    }

    string ZoomText()
    {
        var digital = ZoomIsDigital ? " digital" : string.Empty;
        return $"Zoom ({_zoom:0.#}×{digital})";
    }

    void OnHeelClicked(object? sender, EventArgs e)
    {
        if (sender is not Button { CommandParameter: string param } ||
            !double.TryParse(param, out var step)) return;
        AppSettings.SightHeelDegrees = HorizonSight.ClampHeelDegrees(AppSettings.SightHeelDegrees + step);
        // The range is redone only when there is a reading and both lines to redo it from.
        if (_pingRangeNm is not null && _mastheadY is not null && _waterlineY is not null)
            RecomputeMeasurement();     // the reading follows the new mast
        else { BuildText(); RefreshMode(); }
    }

    void OnOffsetClicked(object? sender, EventArgs e)
    {
        if (sender is not Button { CommandParameter: string param } ||
            !int.TryParse(param, out var dir)) return;
        _offsetNm = HorizonSight.SteppedOffsetNm(_offsetNm, dir);
        SightOffsets.Set(_standing.Id, _offsetNm);
        RefreshDistance();
        BuildText();
        RefreshMode();
    }

    /// Finish speed switch from the sight page: persist, recompute the gap with the new speed, and
    /// push the change out to the watch.
    void OnUseFinishSpeedToggled(object? sender, ToggledEventArgs e)
    {
        if (_suppressFinishSpeedSwitch) return;
        AppSettings.UseFinishSpeed = e.Value;
        ApplyFinishSpeedChange();
    }

    void OnFinishSpeedStepClicked(object? sender, EventArgs e)
    {
        if (sender is not Button { CommandParameter: string param } ||
            !double.TryParse(param, out var step)) return;
        // Finish speed never goes below zero.
        AppSettings.FinishSpeedKnots = Math.Max(0, AppSettings.FinishSpeedKnots + step);
        ApplyFinishSpeedChange();
    }

    void ApplyFinishSpeedChange()
    {
        _sogKnots = SightSpeed(RaceSpeed.Knots);
        RefreshDistance();              // the gap converts with speed over the ground
        BuildText();
        RefreshMode();
        WatchSyncBridge.PushFromDiskAsync();   // re-stamp so the watch carries the new speed
    }

    async void OnZoomClicked(object? sender, EventArgs e)
    {
        if (sender is not Button { CommandParameter: string param } ||
            !int.TryParse(param, out var dir)) return;
        var steps = HorizonSight.ZoomSteps;
        // The stepper covers the whole range — down to its lowest level and up to its highest.
        var (min, max) = ZoomRange();
        var target = _zoom;
        if (dir > 0)
        {
            // The 2% margin treats a level within 2% of a step as already on it. At 1.99× with a
            // 2× step, + goes to the step after 2×.
            foreach (var s in steps) if (s > _zoom * 1.02) { target = s; break; }
            // Past the last listed step, + jumps to the top of the range, which may include
            // digital zoom.
            if (target <= _zoom * 1.02) target = max;
        }
        else
        {
            for (var i = steps.Length - 1; i >= 0; i--) if (steps[i] < _zoom * 0.98) { target = steps[i]; break; }
            // Below the first step, − goes to the range's minimum.
            if (target >= _zoom * 0.98) target = min;
        }
        await ApplyZoomAsync(target);
    }

    async void OnSightPinch(object? sender, PinchGestureUpdatedEventArgs e)
    {
        try
        {
            switch (e.Status)
            {
                case GestureStatus.Started:
                    _pinchStartZoom = _zoom;
                    _pinchScale = 1;
                    break;
                case GestureStatus.Running:
                    // Each Running update reports scale since the previous update, so the factors
                    // are multiplied together. A zero or negative scale is ignored.
                    _pinchScale *= e.Scale <= 0 ? 1 : e.Scale;   // always multiply across the whole pinch
                    // refresh false keeps a pinch to the drawing and the zoom label. The full text
                    // is rebuilt once, when the pinch ends.
                    await ApplyZoomAsync(_pinchStartZoom * _pinchScale, refresh: false);
                    break;
                default:           // completed/canceled — refresh the full reading exactly once
                    BuildText();
                    RefreshMode();
                    break;
            }
        }
        catch { }
    }

    double SightFovDegrees() => HorizonSight.ZoomedFovDegrees(CameraOptics.EffectiveSensorFovDegrees, _zoom);

    /// Remembers the magnification for the next measurement, never less than 4×.
    internal void CarryZoomFrom(double zoom) => _preferredZoom = Math.Max(DefaultOpenZoom, zoom);

    static bool CameraSupported => true;

    /// The one path the camera's zoom goes through (the +/− taps, pinch, and the start-up level).
    /// `fromUser` false is the automatic start-up path: it leaves the lines and the remembered
    /// zoom as they are.
    async Task ApplyZoomAsync(double wanted, bool refresh = true, bool fromUser = true)
    {
        if (_camera is null) return;
        var oldZoom = _zoom;
        try
        {
            if (UsingDigitalZoom)
            {
                _zoom = Math.Clamp(wanted, 1.0, ManualZoomMax);
                _camera.Scale = _zoom;
            }
            else
            {
                var (state, min, hwMax) = HardwareZoom();
                var (minZ, maxZ) = ZoomRange();
                var total = Math.Clamp(wanted, minZ, maxZ);
                // Hardware zoom is topped up with digital scale only when the ask goes more than
                // 0.1% past the lens maximum. For example, with hwMax 10 and a target of 20, the
                // lens is set to 10, Scale to 2, and _zoom becomes 20.
                var topUp = state == HwZoomState.Available && total > hwMax * 1.001;
                var asked = (float)(topUp ? hwMax : total);
                _camera.ZoomFactor = asked;
                await Task.Yield();
                // The setter can lag or coerce; read back what it settled at and let the view's
                // Scale carry the remainder of the ask beyond that.
                var actual = (double)_camera.ZoomFactor;
                // A zero or negative read-back is treated as the setter having taken the value
                // asked for.
                var hw = actual > 0 ? actual : asked;
                // Digital scale never goes below 1, so a lens that settled higher than asked is
                // not shrunk back.
                var digital = topUp ? Math.Max(1.0, total / hw) : 1.0;
                _camera.Scale = digital;
                _zoom = hw * digital;
            }
        }
        catch { /* the camera isn't ready — keep the level we had */ }
        // The sight lines are painted at fixed screen positions, so a zoom change would slide everything
        // off the picture — scale each line about the viewfinder's centre to match. Only for a change
        // the user asked for.
        if (fromUser && oldZoom > 0 && Math.Abs(_zoom - oldZoom) > 0.0001 && _mastheadY is double m && _waterlineY is double w)
        {
            var hh = SightHost.Height;
            if (hh > 0)
            {
                // Each row moves away from the centre by the zoom ratio. For example, going from
                // 2× to 4× on a 600-point host moves a line at 200 to 300 + (200 − 300) × 2 = 100.
                var f = _zoom / oldZoom;
                var hmid = hh / 2;
                _mastheadY = hmid + (m - hmid) * f;
                _waterlineY = hmid + (w - hmid) * f;
                PlaceLines(false);
            }
        }
        // Only zoom levels the user chose are remembered. The start-up path must not overwrite the
        // level it is restoring.
        if (fromUser) _preferredZoom = _zoom;
        if (refresh)
        {
            BuildText();
            RefreshMode();
        }
        else
        {
            RefreshSightDrawable();
            RefreshZoomControls();      // the label follows a pinch too
        }
    }

    /// Puts the zoom back where it was left, once the camera has reported its zoom range.
    async Task ApplyStartZoomAsync()
    {
        // The camera reports its zoom limits a moment after it comes up; wait briefly for them.
        for (var i = 0; i < 10 && HardwareZoom().Item1 == HwZoomState.Unresolved; i++)
        {
            await Task.Delay(100);
            if (_leaving || _camera is null) return;
        }
        if (HardwareZoom().Item1 == HwZoomState.Unresolved) return;     // unreadable camera, nothing to re-apply
        await ApplyZoomAsync(_preferredZoom, refresh: false, fromUser: false);
    }

    /// The camera's own zoom range, if it reports one. `Unresolved` means the camera hasn't reported a
    /// range yet, which is not the same as "no optical zoom"; only an actual reading of 1× counts as the
    /// camera saying "none".
    (HwZoomState, double, double) HardwareZoom()
    {
        try
        {
            // A maximum of zero, or a maximum below the minimum, counts as no report yet
            // (Unresolved), not as "no zoom".
            if (_camera?.SelectedCamera is { MaximumZoomFactor: > 0 } info && info.MaximumZoomFactor >= info.MinimumZoomFactor)
            {
                // The minimum is raised to at least 1×.
                return info.MaximumZoomFactor > 1.01
                    ? (HwZoomState.Available, Math.Max(1.0, (double)info.MinimumZoomFactor), (double)info.MaximumZoomFactor)
                    : (HwZoomState.None, 1.0, 1.0);
            }
        }
        catch { }
        return (HwZoomState.Unresolved, 1.0, 1.0);
    }

    bool UsingDigitalZoom => HardwareZoom().Item1 == HwZoomState.None;
    bool ZoomIsDigital
    {
        // True when the view is magnified past what the lens itself reports.
        get
        {
            if (UsingDigitalZoom) return true;
            return HardwareZoom() switch
            {
                (HwZoomState.Available, _, var max) => _zoom > max * 1.01,
                _ => false,
            };
        }
    }

    (double Min, double Max) ZoomRange()
    {
        var (state, min, max) = HardwareZoom();
        return state switch
        {
            HwZoomState.None => (1, ManualZoomMax),
            HwZoomState.Available => (min, Math.Max(max, ManualZoomMax)),
            _ => (1, HorizonSight.ZoomSteps[^1]),
        };
    }

    void UpdateSightHostClip()
    {
        var w = SightHost.Width;
        var h = SightHost.Height;
        SightHost.Clip = w > 0 && h > 0 ? new RectangleGeometry(new Rect(0, 0, w, h)) : null;
    }

    static async Task<bool> WaitForLoadedAsync(View view)
    {
        if (view.IsLoaded && view.Handler is not null) return true;

        var loaded = new TaskCompletionSource<bool>();
        void OnLoaded(object? sender, EventArgs e) => loaded.TrySetResult(true);

        view.Loaded += OnLoaded;
        try
        {
            // The check is repeated after subscribing, because the view may have loaded between
            // the first check and the subscription, and that Loaded event would otherwise be
            // missed.
            if (view.IsLoaded && view.Handler is not null) return true;
            // The wait gives up after 3 seconds. A view that loaded but has no handler still
            // counts as not ready.
            return await Task.WhenAny(loaded.Task, Task.Delay(TimeSpan.FromSeconds(3))) == loaded.Task &&
                   view.Handler is not null;
        }
        finally { view.Loaded -= OnLoaded; }
    }

    async Task TryStartCameraAsync()
    {
        if (_cameraLive || _leaving) return;
        _cameraNote = null;

        try
        {
            // Camera and microphone together — the camera control also does video, so it asks for
            // both. Explain that once, then ask; only the camera decides whether the sight starts.
            var camera = await Permissions.CheckStatusAsync<Permissions.Camera>();
            var microphone = await Permissions.CheckStatusAsync<Permissions.Microphone>();
            if (camera != PermissionStatus.Granted || microphone != PermissionStatus.Granted)
            {
                if (!AppSettings.SightPermissionNoteShown)
                {
                    AppSettings.SightPermissionNoteShown = true;
                    await Dialogs.ShowAlert(this, "Camera — and microphone",
                        "The augmented-reality sight uses a camera control that also does video, " +
                        "so it asks for the microphone as well as the camera. SyneVan never records " +
                        "audio or video — nothing here opens the microphone.\n\nDecline it if you'd " +
                        "rather; you'll get the drawn horizon instead, which does the same job without " +
                        "the camera.", "OK");
                    // The dialog is awaited, and the user may leave the page while it is open.
                    // Nothing further runs after that.
                    if (_leaving) return;
                }
            }
            if (camera != PermissionStatus.Granted)
                camera = await Permissions.RequestAsync<Permissions.Camera>();
            // Without the camera, the start ends here with a note. The microphone is asked for
            // only after the camera is granted.
            if (camera != PermissionStatus.Granted) { if (!_leaving) _cameraNote = CameraRefusedNote(); return; }
            if (microphone != PermissionStatus.Granted)
                await Permissions.RequestAsync<Permissions.Microphone>();   // declining this stops nothing

            if (_leaving) return;

            // This flag is set before the preview starts and cleared on both success and failure.
            // It stays set only if the start never returns.
            AppSettings.SightCameraStartPending = true;

            if (_camera is null)
            {
                _camera = new CommunityToolkit.Maui.Views.CameraView();
                // Index 0 puts the preview beneath the lines and the drawing.
                SightHost.Children.Insert(0, _camera);   // camera under the sight drawing
            }

            if (!await WaitForLoadedAsync(_camera))
            {
                if (!_leaving) _cameraNote = "The camera view didn't come up in time.";
                RemoveCamera();
                return;
            }
            if (_leaving || _camera is null || !_camera.IsAvailable)   // platform no longer sees a camera
            {
                if (!_leaving && _camera is not null) _cameraNote = "This device has no camera SyneVan can use.";
                RemoveCamera();
                return;
            }

            _cameraCts = new CancellationTokenSource();
            await _camera.StartCameraPreview(_cameraCts.Token);
            _cameraLive = true;
            AppSettings.SightCameraStartPending = false;
            // The starting zoom is the lens's current factor, with 1× when it reports nothing
            // usable or throws.
            try { _zoom = _camera.ZoomFactor > 0 ? _camera.ZoomFactor : 1; }
            catch { _zoom = 1; }
            try { await ApplyStartZoomAsync(); }
            catch { /* the lens keeps its own level */ }
        }
        catch (Exception ex)
        {
            AppSettings.SightCameraStartPending = false;
            RemoveCamera();
            _cameraLive = false;
            // Errors are only noted and logged while the page is still shown.
            if (!_leaving) { _cameraNote = "The camera wouldn't start (" + WhyCameraFailed(ex) + ")."; CrashLog.Record("Scope camera", ex); }
        }
    }

    /// What the note should say when the platform has refused the camera — and what to do about it.
    static string CameraRefusedNote()
    {
        if (DeviceInfo.Platform == DevicePlatform.iOS)
            return "SyneVan isn't allowed to use the camera. Turn it on in the iPhone's Settings ▸ SyneVan ▸ Camera.";
        if (DeviceInfo.Platform == DevicePlatform.Android)
            return "SyneVan isn't allowed to use the camera. Turn it on in Settings ▸ Apps ▸ SyneVan ▸ Permissions.";
        return "SyneVan isn't allowed to use the camera.";
    }

    /// The root of whatever the preview threw, in a line short enough for the note.
    static string WhyCameraFailed(Exception ex)
    {
        var root = ex;
        while (root.InnerException is not null) root = root.InnerException;
        var message = string.IsNullOrWhiteSpace(root.Message) ? root.GetType().Name : root.Message.Trim();
        // The message is cut to 240 characters, plus an ellipsis, to fit the note.
        return message.Length <= 240 ? message : message[..240] + "…";
    }

    /// Stops the preview, then takes the camera view down.
    void StopCamera()
    {
        if (_camera is null) return;
        try
        {
            _camera.StopCameraPreview();
            // Cancelling after StopCameraPreview ends any start still waiting on the token.
            _cameraCts?.Cancel();
        }
        catch { /* already stopped, fine */ }
        _cameraCts?.Dispose();
        _cameraCts = null;
        RemoveCamera();
        _cameraLive = false;
    }

    void RemoveCamera()
    {
        if (_camera is null) return;
        var old = _camera;
        // The field is cleared before teardown, so a second call, or a failure in Remove or
        // Dispose, can't act on the same view again.
        _camera = null;
        try { SightHost.Children.Remove(old); } catch { }
        try { old.Dispose(); } catch { }
    }

    void BuildText()
    {
        if (_pingMode) { BuildPingText(); return; }
        LineNoteBanner.IsVisible = false;
        var direction = _versusUs
            ? (_delta > TimeSpan.Zero ? "ahead of us" : "behind us")
            : "off the leader";
        if (_distanceNm is not double d)
        {
            HeadlineLabel.Text = _sogKnots is not double sog
                ? _boatName + " — no speed over the ground yet, so the time gap can't be turned into a distance."
                : sog <= 0
                    ? _boatName + " — not moving (0 kt), so the time gap can't be turned into a distance. It needs speed over the ground to convert with."
                    : _boatName + " — level on corrected time, so there's no gap to sight.";
            ReadoutLabel.Text = "Rig " + MastHeight.Format(new MastHeight.Resolved(_mastM, _mastIsDefault, _mastSource)) + ".";
            return;
        }

        // The gap is shown as a size. Ahead or behind comes from direction.
        var gap = HandicapCalc.FormatTimeSpan(_delta < TimeSpan.Zero ? -_delta : _delta);
        if (_offsetNm > 0)
        {
            // The distance along the course, falling back to the straight-line distance when there's none.
            var along = _alongNm ?? d;
            // A zero or negative along-course distance reads as level, not as a zero distance.
            var alongText = along > 0
                ? $"{HorizonSight.FormatDistanceNm(along)} {direction} along the course"
                : (_versusUs ? "level with us along the course" : "level with the leader along the course");
            HeadlineLabel.Text = $"{_boatName} should be about {HorizonSight.FormatDistanceNm(d)} away — {alongText} " +
                                 $"({gap} of corrected time at {_sogKnots:0.0} kt" + (RaceSpeed.UsingFinishSpeed ? " to the finish" : "") + ") and " +
                                 $"{HorizonSight.FormatDistanceNm(_offsetNm)} off track.";
        }
        else
        {
            HeadlineLabel.Text = $"{_boatName} is approx. {HorizonSight.FormatDistanceNm(d)} {direction} " +
                                 $"({gap} corrected time).";
        }

        // The readout keeps the rig height separate from the heel applied to it.
        var mast = _mastIsDefault ? $"~{_mastM:0.#} m rig ({_mastSource})" : $"{_mastM:0.#} m rig";
        var heel = HorizonSight.HeelMagnitude(AppSettings.SightHeelDegrees);
        // The heel is applied by magnitude, so port and starboard heel shorten the rig alike.
        var effective = HorizonSight.EffectiveMastM(_mastM, heel);
        ReadoutLabel.Text = heel > 0
            ? $"{mast}, {effective:0.#} m at {heel:0}° heel"
            : mast;
    }
}
