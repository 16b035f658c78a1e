using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Controls.Shapes;
using Microsoft.Maui.Graphics;

namespace SyneVan;

/// <summary>
/// Shows an error in full, with a button to copy it, instead of letting the app close.
///
/// Continue keeps the app running: an unhandled exception can leave state inconsistent
/// but not always fatally, and being able to go back and try again is worth having.
/// </summary>
public class ErrorPage : ContentPage
{
    /// <summary>
    /// Static across all instances, so only one error page is ever pushed at once; cleared when the
    /// page goes away or the push fails.
    /// </summary>
    static bool _showing;

    private static readonly Color Navy = Color.FromArgb("#0B2A43");
    private static readonly Color Surface = Color.FromArgb("#11314B");
    private static readonly Color Edge = Color.FromArgb("#1F4B6B");
    private static readonly Color Ink = Color.FromArgb("#EAF2F7");
    private static readonly Color Muted = Color.FromArgb("#93AEC2");
    private static readonly Color Coral = Color.FromArgb("#FF6B6B");

    readonly string _detail;
    readonly Label _heading;
    readonly Label _blurb;
    readonly Grid _buttons;
    readonly Grid _layout;
    readonly Border _frame;
    readonly Editor _detailBox;

    /// The smallest the detail box is allowed to get -- see OnSizeAllocated.
    const double MinDetailHeight = 160;

    public ErrorPage(string detail, bool live)
    {
        // A blank detail still shows something, and the copy button copies that text.
        _detail = string.IsNullOrWhiteSpace(detail) ? "(no detail recorded)" : detail;
        Title = "Error";
        BackgroundColor = Navy;
        Padding = new Thickness(16);

        var heading = new Label
        {
            Text = live ? "Something went wrong" : "Last error on this device",
            TextColor = Coral,
            FontFamily = "OpenSansSemibold",
            FontSize = 22
        };
        var blurb = new Label
        {
            Text = live
                ? "The app hit an error it couldn't handle. It would normally have closed; " +
                  "it's staying open so you can copy the details below.\n\n" +
                  "Copy them, then restart the app when convenient — after an error like this it " +
                  "may not behave reliably."
                : "The last error recorded on this device, in full. Copy it into the GitHub issue " +
                  "you're reporting.",
            TextColor = Muted,
            FontSize = 13,
            LineBreakMode = LineBreakMode.WordWrap
        };
        var detailBox = new Editor
        {
            Text = _detail,
            IsReadOnly = true,
            FontSize = 13,
            TextColor = Ink,
            BackgroundColor = Surface,
            AutoSize = EditorAutoSizeOption.Disabled, // fixed-size frame, the editor scrolls within it
            VerticalOptions = LayoutOptions.Fill
        };
        var frame = new Border
        {
            Stroke = Edge,
            StrokeThickness = 1,
            BackgroundColor = Surface,
            Padding = new Thickness(6),
            StrokeShape = new RoundRectangle { CornerRadius = 12 },
            Content = detailBox,
            VerticalOptions = LayoutOptions.Fill
        };

        var copyButton = new Button
        {
            Text = "Copy error report",
            TextColor = Ink,
            BackgroundColor = Surface,
            BorderColor = Edge,
            BorderWidth = 1,
            CornerRadius = 12
        };
        copyButton.Clicked += OnCopyClicked;
        var dismissButton = new Button
        {
            Text = live ? "Continue" : "Close",
            TextColor = Ink,
            BackgroundColor = Surface,
            BorderColor = Edge,
            BorderWidth = 1,
            CornerRadius = 12
        };
        dismissButton.Clicked += OnDismissClicked;
        var buttons = new Grid
        {
            ColumnDefinitions = { new ColumnDefinition(GridLength.Star), new ColumnDefinition(GridLength.Star) },
            ColumnSpacing = 8
        };
        buttons.Add(copyButton, 0, 0);
        buttons.Add(dismissButton, 1, 0);

        // The detail box takes the row that stretches; its height is also set
        // explicitly in OnSizeAllocated once the page knows how much room it has.
        var column = new Grid
        {
            RowDefinitions =
            {
                new RowDefinition(GridLength.Auto),
                new RowDefinition(GridLength.Auto),
                new RowDefinition(GridLength.Star),
                new RowDefinition(GridLength.Auto)
            },
            RowSpacing = 10
        };
        column.Add(heading, 0, 0);
        column.Add(blurb, 0, 1);
        column.Add(frame, 0, 2);
        column.Add(buttons, 0, 3);

        _heading = heading;
        _blurb = blurb;
        _buttons = buttons;
        _layout = column;
        _frame = frame;
        _detailBox = detailBox;
        Content = column;
    }

    protected override void OnSizeAllocated(double width, double height)
    {
        base.OnSizeAllocated(width, height);
        // Layout failures are swallowed so the error page itself can never raise a second
        // unhandled error.
        try { FitDetailBox(width, height); } catch { }
    }

    /// Give the detail box whatever's left of the page once the labels and buttons are
    /// measured at the width they've actually been given. Floored at MinDetailHeight,
    /// since losing the box entirely on a very short window would be worse than it
    /// crowding the buttons.
    void FitDetailBox(double width, double height)
    {
        if (width <= 0 || height <= 0)
            return;
        var inner = width - Padding.HorizontalThickness;
        if (inner <= 0)
            return;
        // Measured with unlimited height at the real inner width, so wrapped blurb text counts in
        // full.
        double Tall(IView view) => view.Measure(inner, double.PositiveInfinity).Height;
        var otherHeights =
            Padding.VerticalThickness
            + Tall(_heading) + Tall(_blurb) + Tall(_buttons)
            + _layout.RowSpacing * (_layout.RowDefinitions.Count - 1);
        // The extra 4 leaves slack for rounding. Example: height 700, others 400 gives 296; others
        // 600 would give 96, floored to 160.
        var wanted = System.Math.Max(MinDetailHeight, height - otherHeights - 4);
        // Setting HeightRequest triggers another layout pass; this 1-unit check stops that from
        // looping.
        if (System.Math.Abs(_frame.HeightRequest - wanted) < 1)
            return; // only re-measure when the size changes -- the size being set below isn't one of those changes
        _frame.HeightRequest = wanted;
        // The editor sits inside the border's padding and both stroke edges: 296 - 12 - 2 = 282.
        _detailBox.HeightRequest = System.Math.Max(0,
            wanted - _frame.Padding.VerticalThickness - _frame.StrokeThickness * 2);
    }

    protected override void OnDisappearing()
    {
        base.OnDisappearing();
        _showing = false;
    }

    async void OnCopyClicked(object sender, System.EventArgs e)
    {
        try
        {
            // Clipboard or alert failures are ignored; there is nowhere safe to report them from
            // here.
            await Microsoft.Maui.ApplicationModel.DataTransfer.Clipboard.Default
                .SetTextAsync(_detail);
            await Dialogs.ShowAlert(this, "Copied", "Error report copied to the clipboard.", "OK");
        }
        catch { }
    }

    async void OnDismissClicked(object sender, System.EventArgs e)
    {
        try { await Navigation.PopModalAsync(); }
        catch { }
    }

    /// Try to push this page over whatever's currently on screen. Returns false when
    /// there's no page to push onto yet.
    public static bool TryShow(string detail, bool live)
    {
        try
        {
            // Returns true because an error page is already showing the user an error.
            if (_showing)
                return true; // a second unhandled error while this one's still on screen adds nothing useful
            var navigation = FindNavigation();
            if (navigation is null)
                return false;
            // Set before the main-thread hop so errors arriving meanwhile don't queue a second
            // page.
            _showing = true;
            // Pushed on the main thread, since the error may have been raised on any thread.
            Microsoft.Maui.ApplicationModel.MainThread.BeginInvokeOnMainThread(async () =>
            {
                try
                {
                    // Looked up again, since the window may have gone by the time this runs.
                    var current = FindNavigation();
                    if (current is null)
                    {
                        _showing = false;
                        return;
                    }
                    await current.PushModalAsync(new ErrorPage(detail, live));
                }
                catch
                {
                    _showing = false;
                }
            });
            // True only means the push was scheduled; whether it succeeded is known later.
            return true;
        }
        catch
        {
            _showing = false;
            return false;
        }
    }

    /// Either the shell the app normally runs in, or the first open window's root page.
    static INavigation? FindNavigation()
    {
        try
        {
            // Shell is preferred; without it, the first window only, even when several are open.
            var shellNav = Shell.Current?.Navigation;
            if (shellNav is not null)
                return shellNav;
            var windows = Application.Current?.Windows;
            if (windows is null || windows.Count == 0)
                return null;
            return windows[0].Page?.Navigation;
        }
        catch
        {
            return null;
        }
    }
}
