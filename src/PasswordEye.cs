using Microsoft.Maui.Controls;

namespace SyneVan;

/// <summary>
/// An eye toggle laid over the right-hand end of a password Entry. Put it in the same Grid
/// cell as the Entry, after it: <c>&lt;Grid&gt;&lt;Entry IsPassword="True"/&gt;&lt;local:PasswordEye/&gt;&lt;/Grid&gt;</c>.
/// A tap flips the Entry's <see cref="Entry.IsPassword"/>, so the typed password can be
/// checked, and the glyph shows which way it now reads (eye = hidden, crossed eye = shown).
/// </summary>
public sealed class PasswordEye : ContentView
{
    private const double GlyphSize = 20;
    private const double TapSize = 40;

    private readonly IconView _glyph = new() { Size = GlyphSize, Tint = "BrandMuted" };
    private Entry? _entry;

    public PasswordEye()
    {
        WidthRequest = TapSize;
        HeightRequest = TapSize;
        HorizontalOptions = LayoutOptions.End;
        VerticalOptions = LayoutOptions.Center;
        Content = _glyph;
        var tap = new TapGestureRecognizer();
        tap.Tapped += (_, _) => Toggle();
        GestureRecognizers.Add(tap);
        ParentChanged += (_, _) => FindEntry();
        Refresh();
    }

    /// <summary>The Entry this eye works on: the first Entry beside it in its parent layout.</summary>
    private void FindEntry()
    {
        if (_entry != null)
            _entry.PropertyChanged -= OnEntryPropertyChanged;
        _entry = (Parent as Layout)?.Children.OfType<Entry>().FirstOrDefault();
        if (_entry != null)
            _entry.PropertyChanged += OnEntryPropertyChanged;
        Refresh();
    }

    private void OnEntryPropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        // The page may hide or show the password itself (or clear the field); the glyph follows.
        if (e.PropertyName == Entry.IsPasswordProperty.PropertyName)
            Refresh();
    }

    private void Toggle()
    {
        if (_entry == null) return;
        _entry.IsPassword = !_entry.IsPassword;
        Refresh();
    }

    private void Refresh()
    {
        bool hidden = _entry?.IsPassword ?? true;
        _glyph.Icon = hidden ? MenuIcon.Eye : MenuIcon.EyeOff;
        SemanticProperties.SetDescription(this, hidden ? "Show password" : "Hide password");
    }
}
