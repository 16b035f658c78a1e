using System;
using System.Collections.Generic;
using Microsoft.Maui;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;

namespace SyneVan;

/// <summary>
/// Display &amp; Clock settings destination — three big palette buttons (Auto /
/// Day / Night) so the choice is in a hand's view on a dim deck. Also opens
/// the OS display settings.
/// </summary>
public partial class SettingsDisplayPage : ContentPage
{
    // The theme buttons are tall squares, but XAML can't write a square, so the
    // height tracks the button's laid-out width at 1:1 (capped so a tablet doesn't dominate).
    private const double MaxSquareThemeButton = 96;

    // Tall button + [MenuIconDrawable glyph above a small caption]: the drawn sun /
    // moon / auto icon names the palette at a glance.
    private readonly Dictionary<Button, (MenuIconDrawable Icon, GraphicsView View, Label Caption)> _themeButtonDecor = new();

    private bool _suppressClockToggle;
    private bool _suppressUnitToggle;

    public SettingsDisplayPage()
    {
        InitializeComponent();
        DecorateThemeButtons();
    }

    private void DecorateThemeButtons()
    {
        DecorateThemeButton(ThemeAutoButton, MenuIcon.AutoTheme);
        DecorateThemeButton(ThemeDayButton, MenuIcon.Sun);
        DecorateThemeButton(ThemeNightButton, MenuIcon.Sleep);
    }

    private void DecorateThemeButton(Button button, MenuIcon icon)
    {
        // The button must already sit in a layout for its cell to be taken over; if it has no
        // parent layout it stays undecorated and ApplyThemeButtonState later only recolours it.
        if (button.Parent is not Layout parent)
            return;
        int index = parent.Children.IndexOf(button);
        if (index < 0)
            return;
        // Capture the grid cell and layout options before removal, because the wrapper has to take
        // over exactly the place the button held.
        int row = Grid.GetRow(button);
        int column = Grid.GetColumn(button);
        LayoutOptions horizontal = button.HorizontalOptions;
        LayoutOptions vertical = button.VerticalOptions;

        // Suppress the button's own text — drawn on top instead, so see-through.
        button.TextColor = Colors.Transparent;

        var iconDrawable = new MenuIconDrawable { Icon = icon, TintKey = "BrandOffWhite", BackKey = "BrandStroke" };
        // Input-transparent, like the stack below, so taps pass through the drawn icon to the
        // button underneath.
        var graphicsView = new GraphicsView
        {
            Drawable = iconDrawable,
            WidthRequest = 20,
            HeightRequest = 20,
            HorizontalOptions = LayoutOptions.Center,
            InputTransparent = true,
        };
        var caption = new Label
        {
            FontFamily = "OpenSansSemibold",
            // Tracks the button's own font size, falling back to the app body size
            // if the button has none.
            FontSize = button.FontSize > 0 ? button.FontSize : AppFonts.Size("FontSizeBody"),
            HorizontalOptions = LayoutOptions.Center,
            TextColor = Colors.White,
        };
        // Keep the caption in lock-step with the button's own text (including any future
        // dynamic change) instead of hardcoding "Auto"/"Day"/"Night" twice.
        caption.SetBinding(Label.TextProperty, new Binding(nameof(Button.Text), source: button));

        var column2 = new VerticalStackLayout
        {
            Spacing = 4,
            HorizontalOptions = LayoutOptions.Center,
            VerticalOptions = LayoutOptions.Center,
            InputTransparent = true,
        };
        column2.Children.Add(graphicsView);
        column2.Children.Add(caption);

        // Re-parent INTO the button's own cell: a wrapper Grid takes the button's place
        // and stacks the icon column on top of the button.
        parent.Children.RemoveAt(index);
        var wrapper = new Grid { HorizontalOptions = horizontal, VerticalOptions = vertical };
        wrapper.Add(button);
        wrapper.Add(column2);
        Grid.SetRow(wrapper, row);
        Grid.SetColumn(wrapper, column);
        // Tracks the button's own IsVisible.
        wrapper.SetBinding(IsVisibleProperty, new Binding(nameof(IsVisible), source: button));
        parent.Children.Insert(index, wrapper);

        // Keyed by the original button, which is what ApplyThemeButtonState receives.
        _themeButtonDecor[button] = (iconDrawable, graphicsView, caption);
    }

    protected override void OnAppearing()
    {
        base.OnAppearing();
        // Unsubscribe first so repeated appearances never stack duplicate handlers on the static
        // event.
        ThemeService.PaletteChanged -= OnPaletteChanged;
        ThemeService.PaletteChanged += OnPaletteChanged;
        RefreshThemeUi();
        RefreshClockUi();
        RefreshUnitsUi();
        // The whole card is gated on the boat-identity capability.
        BoatTimeCard.IsVisible = Capabilities.CanEditBoatIdentity;
        if (BoatTimeCard.IsVisible)
            RefreshBoatTimeCard();
    }

    protected override void OnDisappearing()
    {
        base.OnDisappearing();
        // Detach from the static event so a hidden page is not repainted or kept alive by it.
        ThemeService.PaletteChanged -= OnPaletteChanged;
    }

    private void OnPaletteChanged()
    {
        // Palette changes can arrive while the page is not in a usable state; a failed repaint is
        // logged rather than allowed to escape the event.
        try
        {
            RefreshThemeUi();
        }
        catch (Exception ex)
        {
            CrashLog.Record("Theme repaint", ex);
        }
    }

    private void RefreshBoatTimeCard()
    {
        // Set while the switch is written from settings, so OnFollowDeviceZoneToggled ignores the
        // programmatic toggle instead of saving it back.
        _buildingBoatTimeCard = true;
        WatchSystemConfig config = WatchSystemConfig.LoadFromPreferences();
        bool follow = AppSettings.FollowDeviceTimeZone;
        FollowDeviceZoneSwitch.IsToggled = follow;
        if (follow)
        {
            BoatTimeStatusLabel.Text = "Following the phone's zone — boat time will jump if the phone's zone changes.";
        }
        else
        {
            // A null offset means no zone has been locked yet.
            TimeSpan? locked = BoatClock.Offset(config);
            BoatTimeStatusLabel.Text = locked is { } offset
                ? $"Locked to {BoatClock.Describe(offset)}."
                : "Not locked yet — set on the next Race details save.";
        }
        _buildingBoatTimeCard = false;
    }

    private bool _buildingBoatTimeCard;

    private void OnFollowDeviceZoneToggled(object? sender, ToggledEventArgs e)
    {
        if (_buildingBoatTimeCard) return;
        AppSettings.FollowDeviceTimeZone = e.Value;
        // Refresh immediately so the status line describes the new state under the toggle.
        RefreshBoatTimeCard();
    }

    // Nudge the current boat offset by an hour in either direction, seeding it from
    // the device's own offset if nothing is locked yet.
    private void OnBoatTimeBackClicked(object? sender, EventArgs e) => NudgeBoatTime(-60);

    private void OnBoatTimeForwardClicked(object? sender, EventArgs e) => NudgeBoatTime(60);

    private void NudgeBoatTime(int minutes)
    {
        WatchSystemConfig config = WatchSystemConfig.LoadFromPreferences();
        // With no stored offset, the step starts from the device's current offset. Example: device
        // at +120 minutes, one back-tap stores +60.
        int current = config.BoatUtcOffsetMinutes ?? (int)BoatClock.DeviceOffset().TotalMinutes;
        config.BoatUtcOffsetMinutes = current + minutes;
        // Saved as a race-details save, the same path that locks the offset.
        WatchSystemConfig.SaveToPreferences(config, noteChange: true);
        RefreshBoatTimeCard();
    }

    // One tap back to the phone's current zone instead of stepping hour by hour.
    private void OnResetBoatTimeClicked(object? sender, EventArgs e)
    {
        WatchSystemConfig config = WatchSystemConfig.LoadFromPreferences();
        // Overwrites whatever offset was stored with the phone's current one, then saves through
        // the same race-details path as the nudges.
        BoatClock.PinToDevice(config);
        WatchSystemConfig.SaveToPreferences(config, noteChange: true);
        RefreshBoatTimeCard();
    }

    private void OnThemeButtonSizeChanged(object? sender, EventArgs e)
    {
        if (sender is not VisualElement el)
            return;
        double side = Math.Min(el.Width, MaxSquareThemeButton);
        // Only write a new height when the width is known and differs by more than half a unit;
        // each write can trigger another SizeChanged, so this stops a relayout loop. Example: 120
        // wide gives 96, 80 wide gives 80.
        if (side > 0 && Math.Abs(el.HeightRequest - side) > 0.5)
            el.HeightRequest = side;
    }

    private void RefreshThemeUi()
    {
        ThemeMode mode = AppSettings.ThemeMode;
        ApplyThemeButtonState(ThemeAutoButton, mode == ThemeMode.Auto);
        ApplyThemeButtonState(ThemeDayButton, mode == ThemeMode.Day);
        ApplyThemeButtonState(ThemeNightButton, mode == ThemeMode.Night);
        ThemeStatusLabel.Text = DescribeTheme();
    }

    private void ApplyThemeButtonState(Button button, bool selected)
    {
        // Selected: teal surface with accent text. Unselected: stroke surface with
        // off-white text, so the three options read as one set with a clear current pick.
        string textKey = selected ? "OnAccent" : "BrandOffWhite";
        // Both branches set BorderWidth to 0, so the only difference between the states is the
        // colour keys.
        if (selected)
        {
            button.SetDynamicResource(VisualElement.BackgroundColorProperty, "BrandTeal");
            // Set both the colour and the brush so a stale Background can't win.
            button.SetDynamicResource(VisualElement.BackgroundProperty, "BrandTealBrush");
            button.BorderWidth = 0;
        }
        else
        {
            button.SetDynamicResource(VisualElement.BackgroundColorProperty, "BrandStroke");
            button.SetDynamicResource(VisualElement.BackgroundProperty, "BrandStrokeBrush");
            button.BorderWidth = 0;
        }
        // Only buttons that were decorated have an icon and caption to recolour.
        if (_themeButtonDecor.TryGetValue(button, out var parts))
        {
            parts.Icon.TintKey = textKey;
            parts.Icon.BackKey = selected ? "BrandTeal" : "BrandStroke";
            // The drawable reads its keys only when it draws, so the view must be invalidated to
            // pick up the new tint.
            parts.View.Invalidate();
            parts.Caption.SetDynamicResource(Label.TextColorProperty, textKey);
        }
    }

    private static string DescribeTheme()
    {
        ThemeMode mode = AppSettings.ThemeMode;
        if (mode == ThemeMode.Day)
            return "Day palette locked on.";
        if (mode == ThemeMode.Night)
            return "Night palette locked on.";

        WatchSystemConfig config = WatchSystemConfig.LoadFromPreferences();
        // A location of exactly 0,0 is taken to mean no fix yet, so the sunrise/sunset path is
        // skipped.
        if (config.EffectiveLatitude == 0 && config.EffectiveLongitude == 0)
            return "Auto: waiting for a GPS fix; using clock fallback (07:00–19:00 = Day).";

        DateTime now = DateTime.Now;
        (DateTime? sunrise, DateTime? sunset) = SunCalc.Compute(now.Date, config.EffectiveLatitude, config.EffectiveLongitude);
        // Either time can be null when the sun does not rise or set that day.
        if (sunrise == null || sunset == null)
            return "Auto: polar day/night at this latitude.";

        // Day runs from sunrise inclusive to sunset exclusive.
        string inEffect = now >= sunrise && now < sunset ? "Day" : "Night";
        return $"Auto: {inEffect} now. Sunrise {TimeFormat.Short(sunrise.Value)}, sunset {TimeFormat.Short(sunset.Value)}.";
    }

    private void OnAutoThemeClicked(object? sender, EventArgs e) => SetTheme(ThemeMode.Auto);

    private void OnDayThemeClicked(object? sender, EventArgs e) => SetTheme(ThemeMode.Day);

    private void OnNightThemeClicked(object? sender, EventArgs e) => SetTheme(ThemeMode.Night);

    private void SetTheme(ThemeMode mode)
    {
        AppSettings.ThemeMode = mode;
        // Apply before refreshing so the refreshed buttons match the palette actually in force.
        ThemeService.ApplyFromSettings();
        RefreshThemeUi();
    }

    private void RefreshClockUi()
    {
        // Guard flag so loading the stored value into the switch is not treated as a user change.
        _suppressClockToggle = true;
        Use24HourSwitch.IsToggled = AppSettings.Use24HourClock;
        _suppressClockToggle = false;
    }

    private void OnUse24HourToggled(object? sender, ToggledEventArgs e)
    {
        if (_suppressClockToggle)
            return;
        AppSettings.Use24HourClock = e.Value;
        // Re-format the status line so the operator sees the format they just chose.
        RefreshThemeUi();
    }

    private void RefreshUnitsUi()
    {
        // One guard covers both unit switches while they are filled from settings.
        _suppressUnitToggle = true;
        FahrenheitSwitch.IsToggled = AppSettings.UseFahrenheit;
        FeetSwitch.IsToggled = AppSettings.UseFeet;
        _suppressUnitToggle = false;
    }

    private void OnFahrenheitToggled(object? sender, ToggledEventArgs e)
    {
        if (_suppressUnitToggle)
            return;
        AppSettings.UseFahrenheit = e.Value;
    }

    private void OnFeetToggled(object? sender, ToggledEventArgs e)
    {
        if (_suppressUnitToggle)
            return;
        AppSettings.UseFeet = e.Value;
    }

    // Opens the OS display settings (ms-settings:display).
    private async void OnBrightnessClicked(object? sender, EventArgs e)
    {
        await OpenAsync("ms-settings:display");
    }

    private async System.Threading.Tasks.Task OpenAsync(string url)
    {
        // A string that is not an absolute URI is dropped silently.
        if (!Uri.TryCreate(url, UriKind.Absolute, out Uri? uri))
            return;
        try
        {
            await Launcher.Default.OpenAsync(uri);
        }
        catch (Exception ex)
        {
            // A launch failure is shown to the user instead of escaping the async void click
            // handler.
            await Dialogs.ShowAlert(this, "Couldn't open", ex.Message, "OK");
        }
    }
}
