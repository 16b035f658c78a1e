namespace SyneVan;

/// <summary>
/// The value of a date or time picker as a plain value. The pickers' Date and Time are nullable
/// (no value picked yet); the app reads an empty date picker as today and an empty time picker
/// as midnight.
/// </summary>
public static class PickerValues
{
    public static DateTime DateOrToday(DatePicker picker) => picker.Date ?? DateTime.Today;

    public static TimeSpan TimeOrZero(TimePicker picker) => picker.Time ?? TimeSpan.Zero;
}
