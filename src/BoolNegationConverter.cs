namespace SyneVan;

/// <summary>Binds a control's <c>IsEnabled</c> to a view-model flag the other way round, so an edit form can carry a
/// <c>ReadOnly</c> flag without the page hand-wiring a negation everywhere. Add a <c>BoolNegationConverter</c> entry to
/// the resource dictionary of any page that binds with it.
/// </summary>
public class BoolNegationConverter : IValueConverter
{
    /// <summary>
    /// Non-bool values, null included, pass through unchanged. Both directions negate, so a two-way
    /// binding round-trips.
    /// </summary>
    public object? Convert(object? value, Type targetType, object? parameter, System.Globalization.CultureInfo culture)
        => value is bool b ? !b : value;

    public object? ConvertBack(object? value, Type targetType, object? parameter, System.Globalization.CultureInfo culture)
        => value is bool b ? !b : value;
}
