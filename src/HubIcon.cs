namespace SyneVan;

/// <summary>
/// The symbol shown on a hub tile: the brand logo image when the icon has one,
/// otherwise a drawn <see cref="MenuIconDrawable"/> in a GraphicsView, handed back
/// through <paramref name="drawable"/>/<paramref name="graphics"/> so the caller can
/// re-tint and redraw it. Wired up in code — no XAML.
/// </summary>
internal static class HubIcon
{
    public static View Create(MenuIcon icon, double size, string? tintKey, string? discKey,
        out MenuIconDrawable? drawable, out GraphicsView? graphics)
    {
        // A brand logo takes priority. In that case both out values are null, so callers have
        // nothing to re-tint and must null-check before redrawing.
        var logo = BrandLogos.Source(icon);
        if (logo != null)
        {
            drawable = null;
            graphics = null;
            return new Image
            {
                Source = logo,
                WidthRequest = size,
                HeightRequest = size,
                Aspect = Aspect.AspectFit,
                HorizontalOptions = LayoutOptions.Center,
                VerticalOptions = LayoutOptions.Center,
                InputTransparent = true,
            };
        }

        var iconDrawable = new MenuIconDrawable { Icon = icon };
        // A null key leaves MenuIconDrawable's own default in place instead of clearing it.
        if (tintKey != null)
            iconDrawable.TintKey = tintKey;
        if (discKey != null)
            iconDrawable.DiscKey = discKey;

        var view = new GraphicsView
        {
            Drawable = iconDrawable,
            WidthRequest = size,
            HeightRequest = size,
            HorizontalOptions = LayoutOptions.Center,
            VerticalOptions = LayoutOptions.Center,
            InputTransparent = true,
        };
        // Both out values refer to the same instance the method returns, so a later tint change
        // and Invalidate reach the view on screen.
        drawable = iconDrawable;
        graphics = view;
        return view;
    }
}
