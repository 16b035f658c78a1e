namespace SyneVan;

/// <summary>
/// Makes a long picker list open at a chosen row rather than at its top, without choosing that
/// row: the selection only changes when the user picks. Call it from the picker's Focused
/// event, with the row to show (for example 1990 in a list of 110 years).
/// </summary>
public static class PickerOpenAt
{
    public static void Show(Picker picker, int index)
    {
        // Out of range (such as -1 for a year not in the list) leaves the list where it opens.
        if (picker.Items.Count == 0 || index < 0 || index >= picker.Items.Count) return;
        // A row already chosen is where the list opens anyway.
        if (picker.SelectedIndex == index) return;
        try
        {
#if IOS || MACCATALYST
            // The iOS picker is a text field whose input view is the wheel; turning the wheel does
            // not choose until Done is tapped.
            if (picker.Handler?.PlatformView is UIKit.UITextField field && field.InputView is UIKit.UIPickerView wheel)
                wheel.Select(index, 0, false);
#endif
        }
        catch (Exception ex)
        {
            CrashLog.Record("Picker open at", ex);
        }
    }
}
