using Microsoft.Maui.Controls.Shapes;

namespace SyneVan;

/// <summary>
/// One social-page button: a glyph over its label, in a rounded card. The card keeps
/// its height equal to its width, up to <see cref="MaxSquare"/> logical px, so the
/// buttons in a <see cref="HubSocialSection"/> row stay square.
/// </summary>
public sealed class HubSocialTile : ContentView
{
    private readonly GraphicsView? _icon;
    private readonly Border _card;
    private const double MaxSquare = 132.0;

    public HubSocialTile(MenuIcon icon, string label, EventHandler tapped)
    {
        var graphicsView = HubIcon.Create(icon, 40, null, null,
                                   out _, out _icon);

        var text = new Label
        {
            Text = label,
            FontSize = AppFonts.Size("FontSizeMicro"),
            HorizontalTextAlignment = TextAlignment.Center,
            LineBreakMode = LineBreakMode.TailTruncation,
            MaxLines = 1,
        };
        text.SetDynamicResource(Label.TextColorProperty, "BrandMuted");

        _card = new Border
        {
            StrokeShape = new RoundRectangle { CornerRadius = 12 },
            Padding = new Thickness(4, 10), // big glyph -> tighter inset than HubTile's 8x14
            Content = new VerticalStackLayout
            {
                Spacing = 6,
                VerticalOptions = LayoutOptions.Center,
                InputTransparent = true,
                Children = { graphicsView, text },
            },
        };
        // Height follows width, for example a width of 100 gives a height of 100, and a width of
        // 200 gives 132. The 0.5 tolerance stops rounding differences from setting the height
        // again on every resize and looping.
        _card.SizeChanged += (_, _) =>
        {
            double side = Math.Min(_card.Width, MaxSquare);
            if (side > 0 && Math.Abs(_card.HeightRequest - side) > .5) _card.HeightRequest = side;
        };
        _card.GestureRecognizers.Add(
            new TapGestureRecognizer { Command = new Command(() => tapped(this, EventArgs.Empty)) });
        Content = _card;
    }

    public void Refresh() => _icon?.Invalidate();
}
