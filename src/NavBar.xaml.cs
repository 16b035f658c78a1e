using System.Diagnostics.CodeAnalysis;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Devices;

namespace SyneVan;

public partial class NavBar : ContentView
{
    // Title is sized (and wraps) against the width of its own cell, so the tab icons
    // can stay untouched. Single-line starts at this size and shrinks to MinTitleFontSize
    // only if it doesn't fit.
    const double BaseTitleFontSize = 20;
    const double MinTitleFontSize = 13;

    // Phone: icon box size. The gap between the columns is flexible - see
    // PhoneColumnSpacing.
    const double PhoneIconBoxSize = 40;

    // Tablet: slightly larger icon box and image, fixed gap between the columns.
    const double TabletIconBoxSize = 52;
    const double TabletIconImageSize = 44;
    const double TabletColumnSpacing = 24;

    // Desktop / Windows: a little smaller than tablet, with the same fixed gap.
    const double DesktopIconBoxSize = 44;
    const double DesktopIconImageSize = 37;

    // On a phone the column gap is sized from the screen width, never below
    // ColumnSpacingFloor.
    const double ColumnSpacingFloor = 2;

    // ... and never above ColumnSpacingCeiling (the value NavBar.xaml starts with).
    const double ColumnSpacingCeiling = 14;

    // The icon cluster occupies a fixed amount of width:
    //   5 icons * PhoneIconBoxSize + 2 * padding 4, plus 5 gaps between the six columns.
    // Whatever's left is the title's cell, so no width ever depends on the title's
    // own measurement.
    const double IconCount = 5, GapCount = 5, RowPadding = 8;

    // Subtracted from the short side when sizing the phone gaps: room claimed by the
    // surrounding chrome, and the room the title should keep. Android uses its own pair.
    const double LeftChromeAllowance = 85;
    const double TitleRoomWanted = 120;
    const double LeftChromeAllowanceAndroid = 56;
    const double TitleRoomWantedAndroid = 111;

    // The largest size tried for a title that wraps onto two lines.
    const double TwoLineTitleFontSize = 15;

    bool _fittingTitle;

    /// <summary>The page's title, shown to the left of the tab icons.</summary>
    public string PageTitle
    {
        get => (string)GetValue(PageTitleProperty);
        set => SetValue(PageTitleProperty, value);
    }

    /// <summary>
    /// Asks the current page whether it is safe to leave it for another tab. When it returns
    /// false the tap is treated as a cancel and nothing is navigated. Null means "always allowed".
    /// </summary>
    public Func<Task<bool>>? ConfirmLeave { get; set; }

    /// <summary>True unless ConfirmLeave is set and says no.</summary>
    async Task<bool> CanLeaveAsync() => ConfirmLeave is null || await ConfirmLeave();

    public NavBar()
    {
        InitializeComponent();
        ApplyIdiomSizing();
    }

    // IconBoxSize drives both WidthRequest and HeightRequest on the 5 icon Grids (so the
    // image inside stays centered); IconImageSize drives the Images inside them.
    // Phones keep the XAML sizes and only get their column gap adjusted.
    void ApplyIdiomSizing()
    {
        switch (DeviceInfo.Idiom)
        {
            // Phones keep the XAML icon sizes and _navRowHeight stays at PhoneIconBoxSize. Only
            // the gap is recomputed.
            case var idiom when idiom == DeviceIdiom.Phone:
                {
                    double phoneSpacing = PhoneColumnSpacing();

                    // XAML sets the gap before the display has been measured, so it is
                    // re-sized here once the width is known.
                    if (Math.Abs(RootGrid.ColumnSpacing - phoneSpacing) >= 0.5)
                    {
                        RootGrid.ColumnSpacing = phoneSpacing;
                    }

                    return;
                }

            // Any other idiom, such as TV or watch, matches neither case and keeps the XAML values
            // unchanged.
            case var idiom when idiom == DeviceIdiom.Tablet || idiom == DeviceIdiom.Desktop:
                {
                    double iconBox = idiom == DeviceIdiom.Desktop
                        ? DesktopIconBoxSize
                        : TabletIconBoxSize;
                    double iconImage = idiom == DeviceIdiom.Desktop
                        ? DesktopIconImageSize
                        : TabletIconImageSize;

                    // Desktop reuses the tablet gap, because there is no separate desktop spacing
                    // constant.
                    RootGrid.ColumnSpacing = TabletColumnSpacing;

                    // The row height a two-line title must stay within follows the icon box.
                    _navRowHeight = iconBox;

                    // Each icon Grid's bounds are the WidthRequest/HeightRequest set here.
                    // The Image inside is sized separately.
                    foreach (Grid box in new[] { HomeIconBox, RaceIconBox, BoatIconBox, CrewIconBox, SettingsIconBox })
                    {
                        box.WidthRequest = iconBox;
                        box.HeightRequest = iconBox;
                    }

                    foreach (Image icon in new[] { HomeIconImage, RaceIconImage, BoatIconImage, CrewIconImage, SettingsIconImage })
                    {
                        icon.WidthRequest = iconImage;
                        icon.HeightRequest = iconImage;
                    }

                    return;
                }
        }
    }

    /// <summary>Picks the phone-only column gap (see MeasurePhone). Falls back to the floor
    /// when the display can't be measured, recording any failure to CrashLog.</summary>
    static double PhoneColumnSpacing()
    {
        try
        {
            // The phone gap is the only output used here. The short side and title room are
            // discarded.
            return MeasurePhone(out _, out double gap, out _) ? gap : ColumnSpacingFloor;
        }
        catch (Exception ex)
        {
            CrashLog.Record("Title bar width", ex);
            return ColumnSpacingFloor;
        }
    }

    /// <summary>
    /// shortSide (dp): the device's short side, not the window's width. Returns false when
    /// the display reports no usable density or size.
    /// </summary>
    static bool MeasurePhone(out double shortSide, out double gap, out double titleRoom)
    {
        shortSide = 0;
        gap = ColumnSpacingFloor;
        titleRoom = 0;

        DisplayInfo display = DeviceDisplay.MainDisplayInfo;
        // A zero or negative density would make the dp division meaningless, so the method returns
        // the floor gap instead.
        if (display.Density <= 0)
        {
            return false;
        }

        // Width and Height are in pixels, so dividing by density gives dp. Taking the shorter side
        // keeps the gap the same in portrait and landscape.
        shortSide = Math.Min(display.Width, display.Height) / display.Density;
        if (shortSide <= 0)
        {
            return false;
        }

        bool android = DeviceInfo.Platform == DevicePlatform.Android;
        double chromeAllowance = android ? LeftChromeAllowanceAndroid : LeftChromeAllowance;
        double titleRoomWanted = android ? TitleRoomWantedAndroid : TitleRoomWanted;

        // Fixed width: the icons, the row padding and the chrome allowance. What's left
        // after the title's wanted room is split into the gaps, clamped to floor/ceiling.
        double fixedWidth = (IconCount * PhoneIconBoxSize) + RowPadding + chromeAllowance;
        // Worked example on iOS with a 390 dp short side: fixedWidth = 5*40 + 8 + 85 = 293. Then
        // (390 - 293 - 120) / 5 = -4.6, which rounds to -5 and clamps up to the floor of 2. A 600
        // dp side gives 37.4, rounds to 37 and clamps down to 14.
        gap = Math.Clamp(
            Math.Round((shortSide - fixedWidth - titleRoomWanted) / GapCount, MidpointRounding.AwayFromZero),
            ColumnSpacingFloor,
            ColumnSpacingCeiling);
        // titleRoom is what the title cell gets after the clamped gaps, not the wanted amount.
        // Once the gap hits the floor it can be less than titleRoomWanted.
        titleRoom = shortSide - fixedWidth - (gap * GapCount);

        return true;
    }

    /// <summary>
    /// Re-fits the title each time its width settles.
    /// </summary>
    void OnTitleSizeChanged(object? sender, EventArgs e) => FitTitle();

    /// <summary>The row height a wrapped title must fit within (the icon box size).</summary>
    double _navRowHeight = PhoneIconBoxSize;

    void FitTitle()
    {
        // Setting MaxLines or FontSize below resizes the label and raises SizeChanged again. This
        // flag stops that from re-entering the fit while one is already running.
        if (_fittingTitle || TitleLabel is null)
        {
            return;
        }

        double width = TitleLabel.Width;
        if (width <= 0 || string.IsNullOrEmpty(TitleLabel.Text))
        {
            return;
        }

        try
        {
            _fittingTitle = true;
            string text = TitleLabel.Text;

            // Base: one line at the base size. Only when the width can't hold the full
            // string is a wrap tried, at progressively smaller two-line sizes until one
            // fits the row height.
            ApplyTitleLayout(1, BaseTitleFontSize);
            Microsoft.Maui.Graphics.Size full = TitleLabel.Measure(double.PositiveInfinity, double.PositiveInfinity);
            // A zero-width measure gives no ratio to shrink by, so the base layout is left as is.
            // Without this check the division further down would be by zero.
            if (full.Width <= width || full.Width <= 0)
            {
                return;
            }

            // No space in the text means there's no wrap point for a second line to use, so
            // skip the two-line pass.
            if (HasWrapPoint(text))
            {
                // Counts down by whole points from 15 to 13. If no size fits within _navRowHeight,
                // the loop falls through to the single-line shrink.
                for (double fontSize = TwoLineTitleFontSize; fontSize >= MinTitleFontSize; fontSize--)
                {
                    ApplyTitleLayout(2, fontSize);
                    Microsoft.Maui.Graphics.Size wrapped = TitleLabel.Measure(width, double.PositiveInfinity);
                    if (wrapped.Height <= _navRowHeight)
                    {
                        return;
                    }
                }
            }

            // One line, shrunk proportionally to how far over it was.
            ApplyTitleLayout(1, BaseTitleFontSize);
            // Worked example: a 300-wide single-line title in a 200-wide cell gives floor(20 * 200
            // / 300) = 13, which also happens to be the minimum. A wider overrun still stops at
            // MinTitleFontSize and falls back to tail truncation.
            double fit = Math.Floor(BaseTitleFontSize * width / full.Width);
            ApplyTitleLayout(1, Math.Clamp(fit, MinTitleFontSize, BaseTitleFontSize));
        }
        catch
        {
            // A measure from outside a layout pass can throw; swallow it rather than
            // crash on a cosmetic fit.
        }
        finally
        {
            _fittingTitle = false;
        }
    }

    /// <summary>True if the text has at least one space a wrap can happen at.</summary>
    static bool HasWrapPoint(string text) => text.Trim().Contains(' ');

    void ApplyTitleLayout(int lines, double font)
    {
        var mode = lines > 1 ? LineBreakMode.WordWrap : LineBreakMode.TailTruncation;
        // Each property is only written when it differs, because every write can trigger another
        // layout and SizeChanged.
        if (TitleLabel.MaxLines != lines)
        {
            TitleLabel.MaxLines = lines;
        }

        if (TitleLabel.LineBreakMode != mode)
        {
            TitleLabel.LineBreakMode = mode;
        }

        // The 0.5 tolerance avoids rewriting a font size that only differs by floating-point
        // noise.
        if (Math.Abs(TitleLabel.FontSize - font) >= 0.5)
        {
            TitleLabel.FontSize = font;
        }
    }

    /// <summary>True while a NavBar navigation is in flight; taps that arrive then are dropped.</summary>
    static bool _navigating;

    /// <summary>
    /// Single navigation entry point for every NavBar icon. Asks the page (via
    /// ConfirmLeave) whether it is safe to go, drops re-entrant taps, and never lets a
    /// navigation fault take the app down. A failed navigation is retried once after a
    /// short delay; every failure is recorded to CrashLog.
    /// </summary>
    async Task GoAsync(string route)
    {
        // The flag is static, so it is shared by every NavBar instance. A tap on any bar is
        // dropped while another bar's navigation is still running.
        if (_navigating)
        {
            return;
        }

        _navigating = true;
        try
        {
            // A refusal returns before GoToAsync, so nothing is navigated. The finally block still
            // clears the flag.
            if (!await CanLeaveAsync())
            {
                return;
            }

            try
            {
                await Shell.Current.GoToAsync(route);
            }
            catch (Exception ex)
            {
                CrashLog.Record($"Nav bar {route}", ex);

                // One retry after a short delay; Shell.Current is resolved fresh.
                await Task.Delay(300);
                try
                {
                    await Shell.Current.GoToAsync(route);
                }
                catch (Exception retryEx)
                {
                    CrashLog.Record($"Nav bar {route} (retry)", retryEx);
                }
            }
        }
        catch (Exception ex)
        {
            CrashLog.Record("Nav bar tap", ex);
        }
        finally
        {
            _navigating = false;
        }
    }

    /// <summary>
    /// The handlers are async void because they are event handlers. GoAsync catches everything, so
    /// nothing escapes to crash the app.
    /// </summary>
    async void OnHomeClicked(object sender, EventArgs e) => await GoAsync("//home");

    async void OnRaceClicked(object sender, EventArgs e) => await GoAsync("//race");

    async void OnBoatClicked(object sender, EventArgs e) => await GoAsync("//boatsettings");

    async void OnCrewClicked(object sender, EventArgs e) => await GoAsync("//crew");

    async void OnSettingsClicked(object sender, EventArgs e) => await GoAsync("//settings");

    /// <summary>Backs PageTitle; a new title is re-fitted at once.</summary>
    public static readonly BindableProperty PageTitleProperty =
        BindableProperty.Create(nameof(PageTitle), typeof(string), typeof(NavBar), string.Empty,
            propertyChanged: (b, _, _) => ((NavBar)b).FitTitle());
}
