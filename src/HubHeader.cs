using System;
using System.IO;
using System.Threading.Tasks;
using Microsoft.Maui;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Controls.Shapes;
using Microsoft.Maui.Graphics;
using LineBreak = Microsoft.Maui.LineBreakMode;

namespace SyneVan;

/// <summary>
/// Full-width band shared by the Hub and each Start screen: a navy backdrop by default, or a
/// top-clipped photo under a navy scrim once one is applied. Shows a title, a subtitle and an
/// optional floating "Getting started" button.
/// </summary>
public sealed class HubHeader : ContentView
{
    private const double PhotoHeight = 120;
    /// <summary>
    /// The fraction down the photo, in 0..1, that is placed at the band's vertical middle.
    /// </summary>
    private const double PhotoAnchor = 0.67;
    // Fallback photo shape when the file's own aspect is unknown.
    private const double PhotoShape = 2.2;
    private const double MaxPhotoBasis = 480;
    // How far the photo is nudged onto the scrolling body.
    public const double PhotoOverlap = 30;
    // Light ink for dark bands, navy ink for light bands.
    private static readonly Color HeroInk = Color.FromArgb("#F7F9FB");
    private static readonly Color HeroInkDark = Color.FromArgb("#071E30");
    private static readonly double[] AlternateAnchors = { 0.35, 0.5, 0.8 };
    private static readonly Random Rng = new();
    private const double LightBandLuma = 0.5;
    private const double ScrimLightest = 0.55;
    private const double ScrimHeaviest = 0.97;
    private const double ScrimDefault = 0.9;
    /// <summary>True if a photo has been applied.</summary>
    public bool HasPhoto { get; private set; }

    private double _anchor = PhotoAnchor;
    private readonly Label _heading;
    private readonly Label _sub;
    private readonly BoxView _backdrop;
    private readonly Image _photo;
    private readonly Grid _photoClip;
    private readonly Grid _scrim;
    private readonly VerticalStackLayout _text;
    private readonly Grid _root;

    /// <summary>
    /// Whether this header shows the floating "Getting started" button (top right). Defaults to
    /// on, and is switched off by <see cref="GettingStartedPage"/> so its own header doesn't recurse.
    /// </summary>
    public bool ShowGettingStarted { get; set; } = true;

    // Getting-started button: 14pt from the right, 40pt from the top. The heading and sub need to
    // stop short of it rather than running underneath.
    private readonly Border _setup;
    private readonly Label _setupProgress;
    private double _textRoomRight = 20;
    private double _setupWidth = SetupButtonEstimate;
    private double _bandHeight = PhotoHeight;
    /// <summary>First-layout guess of the button's width, before it is measured.</summary>
    private const double SetupButtonEstimate = 160;
    private const double SetupButtonRight = 14;
    private const double SetupButtonTop = 40;

    // HandlerChanged can fire more than once - remove the previous page's handler instead of
    // stacking one per attach.
    private Page _hostPage;

    public HubHeader()
    {
        // BoxView with a dynamic resource, so a theme switch recolours the backdrop.
        _backdrop = new BoxView { InputTransparent = true };
        _backdrop.SetDynamicResource(BoxView.ColorProperty, "BrandNavyDeeper");
        _photo = new Image { Aspect = Aspect.AspectFill, InputTransparent = true, VerticalOptions = LayoutOptions.Start };
        _photoClip = new Grid { IsVisible = false, InputTransparent = true, Children = { _photo } };
        // A resize of the clip re-slides the photo to the new band size.
        _photoClip.SizeChanged += OnPhotoClipSizeChanged;
        _scrim = new Grid { IsVisible = false, InputTransparent = true, Background = Scrim(ScrimDefault) };
        _heading = new Label { FontFamily = "OpenSansSemibold", FontSize = AppFonts.Size("FontSizeHeadline"), LineBreakMode = LineBreak.TailTruncation, MaxLines = 2 };
        _heading.TextColor = HeroInk;
        _sub = new Label { FontSize = AppFonts.Size("FontSizeSubtitle"), LineBreakMode = LineBreak.TailTruncation, MaxLines = 1 };
        _sub.TextColor = HeroInk;
        _text = new VerticalStackLayout
        {
            Padding = new Thickness(20, SetupButtonRight, 20, SetupButtonRight),
            Spacing = 2,
            VerticalOptions = LayoutOptions.Center,
            InputTransparent = true,
            Children = { _heading, _sub },
        };

        // The floating pill: "Getting started" over "2 of 9 done", both in the accent ink.
        var setupLabel = new Label { Text = "Getting started", FontFamily = "OpenSansSemibold", FontSize = AppFonts.Size("FontSizeLabel"), LineBreakMode = LineBreak.NoWrap, MaxLines = 1, FontAutoScalingEnabled = false, InputTransparent = true };
        setupLabel.SetDynamicResource(Label.TextColorProperty, "OnAccent");
        _setupProgress = new Label { FontSize = AppFonts.Size("FontSizeMicro"), LineBreakMode = LineBreak.NoWrap, MaxLines = 1, FontAutoScalingEnabled = false, InputTransparent = true };
        _setupProgress.SetDynamicResource(Label.TextColorProperty, "OnAccent");
        var setupChevron = new GraphicsView { Drawable = new MenuIconDrawable { Icon = MenuIcon.Chevron, TintKey = "OnAccent", StrokeScale = 0.14f }, WidthRequest = 14, HeightRequest = 14, VerticalOptions = LayoutOptions.Center, InputTransparent = true };
        var setupGrid = new Grid
        {
            ColumnDefinitions = { new ColumnDefinition { Width = GridLength.Auto }, new ColumnDefinition { Width = GridLength.Auto } },
            ColumnSpacing = 8,
            Padding = new Thickness(SetupButtonRight, 8, 12, 8),
            InputTransparent = true,
            // No gap between label and count.
            Children =
            {
                new VerticalStackLayout { Spacing = 0, VerticalOptions = LayoutOptions.Center, InputTransparent = true, Children = { setupLabel, _setupProgress } },
            },
        };
        // The chevron goes in the second Auto column, right of the label stack in column 0.
        GridExtensions.Add(setupGrid, setupChevron, 1);
        _setup = new Border
        {
            StrokeShape = new RoundRectangle { CornerRadius = new CornerRadius(SetupButtonRight) },
            StrokeThickness = 0,
            HorizontalOptions = LayoutOptions.End,
            VerticalOptions = LayoutOptions.Start,
            Margin = new Thickness(0, SetupButtonTop, SetupButtonRight, 0),
            IsVisible = false,
            Content = setupGrid,
        };
        _setup.SetDynamicResource(VisualElement.BackgroundColorProperty, "BrandTeal");
        _setup.SizeChanged += OnSetupSizeChanged;
        _setup.GestureRecognizers.Add(new TapGestureRecognizer { Command = new Command(() => { _ = OpenGettingStartedAsync(); }) });

        // Child order is drawing order: backdrop, photo, scrim, text, then the pill on top.
        _root = new Grid { Children = { _backdrop, _photoClip, _scrim, _text, _setup } };
        Content = _root;
        SizeChanged += OnBandSizeChanged;
        ApplyFlatBandInk();
    }


    protected override void OnHandlerChanged()
    {
        base.OnHandlerChanged();
        // Walk up to our page, whichever screen this header is standing on.
        Page host = null;
        // With the button switched off, host stays null, so any earlier page is unsubscribed and
        // none is watched.
        if (Handler != null && ShowGettingStarted)
        {
            Element e = this;
            for (; e != null && e is not Page; e = e.Parent) { }
            host = e as Page;
        }
        // Same page as before, so nothing needs to change. This avoids a second Appearing
        // subscription.
        if (ReferenceEquals(host, _hostPage))
            return;
        if (_hostPage != null) _hostPage.Appearing -= OnHostPageAppearing;
        _hostPage = host;
        if (_hostPage == null)
            return;
        _hostPage.Appearing += OnHostPageAppearing;
        RefreshGettingStarted();
    }

    private void OnHostPageAppearing(object sender, System.EventArgs e)
    {
        RefreshGettingStarted();
    }

    /// <summary>
    /// Re-derive the pill from the saved setup state - called when its page appears, so ticking
    /// things off elsewhere keeps the pill fresh.
    /// </summary>
    public void RefreshGettingStarted()
    {
        var show = false;
        try
        {
            if (ShowGettingStarted)
            {
                // Any failure in evaluating setup state hides the pill instead of throwing out of
                // a page event.
                var snap = GettingStarted.Evaluate();
                show = GettingStarted.ButtonWanted(snap);
                if (show)
                    _setupProgress.Text = $"{snap.DoneCount} of {snap.Total} done";
            }
        }
        catch (System.Exception ex) { CrashLog.Record("Getting started button", ex); show = false; }
        _setup.IsVisible = show;
        // Keeps the text clear of the pill. For example, with the 160 estimate: 160 + 14 + 8 =
        // 182pt of right padding.
        _textRoomRight = show ? _setupWidth + SetupButtonRight + 8 : 20;
        ApplyTextPadding();
        ApplyTextLines();
    }

    private void OnSetupSizeChanged(object sender, System.EventArgs e)
    {
        try
        {
            // The pill measures itself for real after it becomes visible; use that
            // width from then on, instead of the 160pt estimate.
            if (_setup.Width <= 0 || Math.Abs(_setup.Width - _setupWidth) < 0.5)
                return;
            _setupWidth = _setup.Width;
            // The width is remembered even while hidden, so the next RefreshGettingStarted pads
            // correctly.
            if (!_setup.IsVisible)
                return;
            _textRoomRight = _setupWidth + SetupButtonRight + 8;
            ApplyTextPadding();
            ApplyTextLines();
        }
        catch (System.Exception ex) { CrashLog.Record("Getting started button", ex); }
    }

    private void ApplyTextPadding()
    {
        _text.Padding = new Thickness(20, SetupButtonRight, _textRoomRight, SetupButtonRight);
    }

    private void ApplyTextLines()
    {
        // With the pill showing, the title block is at most 2 heading lines plus 3 lines of
        // subtitle; on a photo band the band grows to fit them.
        try
        {
            // A flat band keeps its layout height. Only the line limits change, and only while the
            // pill shows.
            if (!HasPhoto)
            {
                if (_setup.IsVisible)
                    SetTextLines(WrappedHeadingLines, WrappedSubtitleLines);
                return;
            }
            // The band height tracks how many title lines this screen actually produces.
            var pill = _setup.IsVisible;
            var key = (Math.Round(Width),
                       pill,
                       _heading.Text, _sub.Text,
                       Math.Round(_textRoomRight));
            // The limits are checked as well as the key because SetTextLines may have been called
            // elsewhere since the key was cached, for instance in ApplyPhoto.
            if (key == _linesKey && _heading.MaxLines == (pill ? 2 : 1) && _sub.MaxLines == (pill ? 3 : 1))
                return;
            // An unmeasured band: set the line limits but don't cache or resize on it.
            if (Width <= 0)
            {
                // Without a width the height can't be measured, so only the limits are set. The
                // key is left stale so the first real size does the full pass.
                if (pill)
                    SetTextLines(WrappedHeadingLines, WrappedSubtitleLines);
                else
                    SetTextLines(1, 1);
                return;
            }
            _linesKey = key;
            double titleExtra = 0;
            if (pill)
            {
                // Measure the title block at one line each and at its wrapped limits; the band
                // grows by the difference.
                SetTextLines(1, 1);
                // Measures at one line each first, then at the wrapped limits. This order leaves
                // the labels at 2 and 3 lines, which is the state the band is sized for.
                var headingOne = _text.Measure(Width, double.PositiveInfinity).Height;
                SetTextLines(2, 3);
                var full = _text.Measure(Width, double.PositiveInfinity).Height;
                // Max(0, …) stops a measurement quirk from shrinking the band below PhotoHeight.
                titleExtra = Math.Max(0, full - headingOne);
            }
            else
                SetTextLines(1, 1);
            // Band height: the base photo height plus whatever the wrapped title needs.
            var panelHeight = PhotoHeight + titleExtra;
            // The 0.5pt tolerance stops the HeightRequest below from firing SizeChanged and
            // calling back in here over rounding noise.
            if (Math.Abs(panelHeight - _bandHeight) < 0.5)
                return;
            _bandHeight = panelHeight;
            _root.HeightRequest = panelHeight;
            _photoClip.HeightRequest = panelHeight;
        }
        catch (System.Exception ex) { CrashLog.Record("Hero band title", ex); }
    }

    private void SetTextLines(int headingLines, int subtitleLines)
    {
        _heading.LineBreakMode = headingLines > 1 ? LineBreak.WordWrap : LineBreak.TailTruncation;
        _heading.MaxLines = headingLines;
        _sub.LineBreakMode = subtitleLines > 1 ? LineBreak.WordWrap : LineBreak.TailTruncation;
        _sub.MaxLines = subtitleLines;
    }

    private void OnBandSizeChanged(object sender, System.EventArgs e)
    {
        ApplyTextLines();
    }

    // The title block's maximum extent while the pill shows.
    private const int WrappedHeadingLines = 2;
    private const int WrappedSubtitleLines = 3;
    private (double Width, bool Pill, string Heading, string Sub, double RoomRight) _linesKey;
    private string _photoFile;
    private bool _scrimTuned;
    private string _photoFilePath;

    // Guards against a second tap pushing a second copy of the page.
    private static bool _opening;

    /// <summary>
    /// Opens the getting-started checklist as its own page. The guard is a flag rather than
    /// IsEnabled, so a second tap while the page is still pushing is ignored rather than queued.
    /// </summary>
    private static async Task OpenGettingStartedAsync()
    {
        if (_opening)
            return;
        _opening = true;
        try
        {
            // With no Shell current the tap does nothing, and the finally block still clears the
            // guard.
            var page = Shell.Current;
            if (page != null)
                await page.Navigation.PushAsync(new GettingStartedPage());
        }
        catch (System.Exception ex)
        {
            CrashLog.Record("Getting started button", ex);
        }
        finally { _opening = false; }
    }

    private void ApplyFlatBandInk()
    {
        // Once a photo is on, a theme change doesn't recolour the text.
        if (HasPhoto)
            return; // a photo has its own scrim and its own ink decision
        var light = false;
        try
        {
            var palette = Application.Current?.Resources;
            if (palette != null && palette.TryGetValue("BrandNavyDeeper", out var navy)
                && navy is Color c)
                light = Luma(c) >= LightBandLuma;
        }
        catch { /* resources not up yet - the default ink stands */ }
        var ink = light ? HeroInkDark : HeroInk;
        _heading.TextColor = ink;
        _sub.TextColor = ink;
    }

    /// <summary>
    /// Rec. 709 luma weights, with channels in 0..1, so the result is also in 0..1.
    /// </summary>
    private static double Luma(Color c) => 0.2126 * c.Red + 0.7152 * c.Green + 0.0722 * c.Blue;

    /// <summary>
    /// Top-to-bottom darkening over a photo, so the title on top stays readable.
    /// </summary>
    private static LinearGradientBrush Scrim(double strength)
    {
        var a = Math.Clamp(strength, 0, 1);
        return new LinearGradientBrush
        {
            GradientStops =
            {
                new GradientStop(Navy(a), 0.0f),                     // fully under the title row
                new GradientStop(Navy(a * 0.45), 0.55f),             // lifts toward the photo
                new GradientStop(Navy(0), 1.0f),                     // clear at the bottom
            },
            StartPoint = new Point(0, 0),
            EndPoint = new Point(0, 1),
        };
    }

    // #071E30 at the given opacity.
    private static Color Navy(double alpha) =>
        Color.FromArgb($"#{(int)Math.Round(Math.Clamp(alpha, 0, 1) * 255):X2}071E30");

    /// <summary>
    /// Puts a bundled photo behind the band, picked for the given view key.
    /// Returns false if no such photo is bundled, so the caller keeps the navy band.
    /// </summary>
    public bool UsePhoto(string viewKey)
    {
        var file = HeroImages.PickFor(viewKey);
        var source = HeroImages.Source(file);
        if (source == null)
            return false;
        return ApplyPhoto(source, file);
    }

    /// <summary>
    /// A photo file from the device rather than one of the shipped set. Same band and scrim,
    /// framed at the default anchor. Returns false if the file is gone, so the caller keeps
    /// whatever band it had.
    /// </summary>
    public bool UsePhotoFile(string path)
    {
        if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
            return false;
        // The same file again: leave the band as it is.
        if (HasPhoto && _photoFilePath == path)
            return true;
        _photoFilePath = path;
        return ApplyPhoto(ImageSource.FromFile(path), null);
    }

    private bool ApplyPhoto(ImageSource source, string file)
    {
        // Device photos always use the default anchor, so no earlier random anchor carries over.
        if (file == null) { _anchor = PhotoAnchor; }
        else if (file != _photoFile)
        {
            // A new shipped photo has a half chance of one of the alternate anchors. The same file
            // again keeps its current framing.
            _anchor = Rng.NextDouble() < 0.5
                ? AlternateAnchors[Rng.Next(AlternateAnchors.Length)]
                : PhotoAnchor;
        }
        _photoFile = file;
        if (file != null)
            _photoFilePath = null; // a keyed shipped photo supersedes any earlier device photo
        _scrimTuned = false;
        _photo.Source = source;
        _photoClip.IsVisible = true;
        _scrim.IsVisible = true;
        // On a photo the text sits at the top of the band instead of centred.
        _text.VerticalOptions = LayoutOptions.Start;
        ApplyTextPadding();
        SetTextLines(1, 1);
        // Reuses the last computed band height so the band doesn't jump before ApplyTextLines
        // re-measures.
        _root.HeightRequest = _bandHeight;
        _photoClip.HeightRequest = _bandHeight;
        // The photo scrim is navy, so the light ink is always used, whatever the theme backdrop.
        _heading.TextColor = HeroInk;
        _sub.TextColor = HeroInk;
        HasPhoto = true;
        // Clears the cached key so the line pass below runs again for the new photo.
        _linesKey = default;
        ApplyTextLines();
        RelayoutPhoto();
        return true;
    }

    private void OnPhotoClipSizeChanged(object sender, System.EventArgs e)
    {
        RelayoutPhoto();
    }

    /// <summary>
    /// Clips the photo to the band, sizes it from its aspect and slides it so the anchor
    /// fraction of the photo sits at the band's middle; then tunes the scrim once per photo.
    /// </summary>
    private void RelayoutPhoto()
    {
        var width = _photoClip.Width;
        var height = _photoClip.Height;
        if (width <= 0 || height <= 0)
        {
            // An unmeasured clip has no clip geometry, and the photo isn't repositioned until a
            // real size arrives.
            _photoClip.Clip = null;
            return;
        }
        _photoClip.Clip = new RectangleGeometry(new Microsoft.Maui.Graphics.Rect(0, 0, width, height));
        var shape = _photoFilePath != null ? HeroImages.AspectOfFile(_photoFilePath) : HeroImages.AspectOf(_photoFile);
        if (shape <= 0)
            shape = PhotoShape;
        // The photo always fills at least the band's height.
        var basis = Math.Max(height, Math.Min(width, MaxPhotoBasis) * shape);
        _photo.HeightRequest = basis;
        // Slides the photo so the anchor point sits at the band's middle. The clamp keeps the
        // photo covering the band top to bottom. For example, with height 120, basis 880 and
        // anchor 0.67: 60 − 589.6 = −529.6, which is inside [−760, 0], so it stands.
        var slide = Math.Clamp(height / 2 - _anchor * basis, -(basis - height), 0);
        _photo.TranslationY = slide;
        var file = _photoFile;
        // Only keyed shipped photos are analysed, and only once per ApplyPhoto. A device file
        // always keeps the default scrim.
        if (file == null || _scrimTuned)
            return;
        _scrimTuned = true;
        // Map the text panel's vertical span into the photo's 0..1 height, undoing the slide.
        var top = Math.Clamp(-slide / basis, 0, 1);
        var bottom = Math.Clamp((-slide + height * TextStrip) / basis, 0, 1);
        _ = TuneScrimAsync(file, top, bottom);
    }

    private async Task TuneScrimAsync(string fileName, double top, double bottom)
    {
        double luma;
        try
        {
            luma = await Task.Run(() => HeroImages.Brightness(fileName, top, bottom)).ConfigureAwait(false);
            // A negative brightness means no reading, so the default scrim of 0.9 stays.
            if (luma < 0)
                return;
            // Brighter photos behind the text get a heavier scrim.
            var strength = ScrimLightest + (ScrimHeaviest - ScrimLightest) * luma;
            // After ConfigureAwait(false) this may be running off the UI thread, so the brush is
            // set on the main thread.
            MainThread.BeginInvokeOnMainThread(() =>
            {
                try { _scrim.Background = Scrim(strength); } catch { /* leave the default scrim */ }
            });
        }
        catch { /* analysis failed: leave the default scrim */ }
    }
    public void Set(string heading, string sub)
    {
        _heading.Text = heading;
        _sub.Text = sub;
        // A blank subtitle is hidden, so it takes no space in the measured title block.
        _sub.IsVisible = !string.IsNullOrWhiteSpace(sub);
        ApplyTextLines();
    }

    // Share of the band height the text panel covers when sampling the photo's brightness.
    private const double TextStrip = 0.7;
}
