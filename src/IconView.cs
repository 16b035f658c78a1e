/*
 * Shows one menu icon at a fixed square size by drawing it through a GraphicsView that holds a
 * MenuIconDrawable. Any change to the four bindable properties runs Refresh, which copies the
 * icon, tint key and disc key into the drawable, resizes the view, and asks for a redraw.
 */
using Microsoft.Maui.Controls;
namespace SyneVan;
/// <summary>A bindable, XAML-usable icon: <c>&lt;local:IconView Icon="Bank" Size="14"/&gt;</c>.
/// Same shapes as the menu icons, tinted by theme token.</summary>
public sealed class IconView : ContentView
{
    /// <summary>
    /// Each property's change callback runs the full Refresh, so setting several properties redraws
    /// once per property.
    /// </summary>
    public static readonly BindableProperty IconProperty =
        BindableProperty.Create(nameof(Icon), typeof(MenuIcon), typeof(IconView), MenuIcon.None,
            propertyChanged: (b, _, _) => ((IconView)b).Refresh());
    public static readonly BindableProperty SizeProperty =
        BindableProperty.Create(nameof(Size), typeof(double), typeof(IconView), 18.0,
            propertyChanged: (b, _, _) => ((IconView)b).Refresh());
    /// <summary>StaticResource key; null → per-icon default accent.</summary>
    public static readonly BindableProperty TintProperty =
        BindableProperty.Create(nameof(Tint), typeof(string), typeof(IconView), null,
            propertyChanged: (b, _, _) => ((IconView)b).Refresh());
    /// <summary>When true, a contrast disc is drawn behind the icon.</summary>
    public static readonly BindableProperty DiscProperty =
        BindableProperty.Create(nameof(Disc), typeof(bool), typeof(IconView), false,
            propertyChanged: (b, _, _) => ((IconView)b).Refresh());
    public MenuIcon Icon { get => (MenuIcon)GetValue(IconProperty); set => SetValue(IconProperty, value); }
    public double Size { get => (double)GetValue(SizeProperty); set => SetValue(SizeProperty, value); }
    public string? Tint { get => (string?)GetValue(TintProperty); set => SetValue(TintProperty, value); }
    public bool Disc { get => (bool)GetValue(DiscProperty); set => SetValue(DiscProperty, value); }
    private readonly MenuIconDrawable _drawable = new();
    private readonly GraphicsView _graphics;
    public IconView()
    {
        _graphics = new GraphicsView { Drawable = _drawable, InputTransparent = true };
        Content = _graphics;
        VerticalOptions = LayoutOptions.Center;
        HorizontalOptions = LayoutOptions.Center;
        InputTransparent = true;
        // Refresh must run here because change callbacks do not fire for default values. It also
        // needs _graphics, which is assigned above.
        Refresh();
    }
    private void Refresh()
    {
        _drawable.Icon = Icon;
        // A null Tint falls back to the icon's own accent key, looked up again on each refresh, so
        // changing Icon also changes the default tint.
        _drawable.TintKey = Tint ?? MenuIconDrawable.AccentKey(Icon);
        _drawable.DiscKey = Disc ? "BrandSurfaceAlt" : null;
        // The inner GraphicsView and this view both request the same square size, so Size 14 gives
        // a 14 by 14 box.
        _graphics.WidthRequest = Size;
        _graphics.HeightRequest = Size;
        WidthRequest = Size;
        HeightRequest = Size;
        // Changing the drawable's properties does not redraw by itself, so this call makes the new
        // values show.
        _graphics.Invalidate();
    }
}
