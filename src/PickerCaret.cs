using Microsoft.Maui.Controls;

namespace SyneVan;

/// <summary>
/// A drawn chevron laid over the right-hand end of a Picker, so a picker reads as a drop-down on
/// every platform. Put it in the same Grid cell as the Picker, after it:
/// <c>&lt;Grid&gt;&lt;Picker/&gt;&lt;local:PickerCaret/&gt;&lt;/Grid&gt;</c>, or use <see cref="Wrap"/>.
/// It takes no touches, so a tap on the chevron opens the picker underneath.
/// </summary>
public sealed class PickerCaret : ContentView
{
    private const double GlyphSize = 14;

    public PickerCaret()
    {
        Content = new IconView { Icon = MenuIcon.ChevronDown, Size = GlyphSize, Tint = "BrandMuted" };
        HorizontalOptions = LayoutOptions.End;
        VerticalOptions = LayoutOptions.Center;
        Margin = new Thickness(0, 0, 10, 0);
        InputTransparent = true;
    }

    /// <summary>The picker and a caret over it in one Grid cell, for pages built in code.</summary>
    public static Grid Wrap(Picker picker) => new() { Children = { picker, new PickerCaret() } };
}
