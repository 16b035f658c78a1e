/*
 * Disables or hides controls when the device lacks race-setup edit rights, and marks each control
 * it changed with an attached flag. A later call made after rights are granted restores only the
 * flagged controls, so controls disabled or hidden for other reasons stay as they were.
 */
namespace SyneVan
{
    /// <summary>
    /// Disables and hides controls when the current device may not edit the race setup.
    /// </summary>
    public static class CrewReadOnly
    {
        /// <summary>
        /// This is re-read on every access, so each ApplyTo or HideFrom call uses the rights
        /// current at that moment.
        /// </summary>
        public static bool IsReadOnly => !Capabilities.CanEditRaceSetup;

        public static string Explanation
        {
            get
            {
                var b = AppSettings.BoatName?.Trim();
                // A boat name that is null, empty or only whitespace falls back to "this boat".
                if (string.IsNullOrEmpty(b)) b = "this boat";
                return $"You do not have admin rights for {b}, this screen is therefore read only.";
            }
        }

        public static void ApplyTo(params View?[] controls)
        {
            bool locked = IsReadOnly;
            foreach (var v in controls)
            {
                if (v is null) continue;
                if (locked)
                {
                    // Only a control that was enabled gets flagged, so unlocking never enables a
                    // control that something else disabled.
                    if (v.IsEnabled) { v.IsEnabled = false; v.SetValue(EnabledLockedProperty, true); }
                }
                else if ((bool)v.GetValue(EnabledLockedProperty))
                {
                    v.IsEnabled = true; v.SetValue(EnabledLockedProperty, false);
                }
            }
        }

        public static void HideFrom(params View?[] controls)
        {
            bool locked = IsReadOnly;
            foreach (var v in controls)
            {
                if (v is null) continue;
                if (locked)
                {
                    // As in ApplyTo, only a control that was visible is flagged, so it alone
                    // reappears on unlock.
                    if (v.IsVisible) { v.IsVisible = false; v.SetValue(VisibleLockedProperty, true); }
                }
                else if ((bool)v.GetValue(VisibleLockedProperty))
                {
                    v.IsVisible = true; v.SetValue(VisibleLockedProperty, false);
                }
            }
        }

        /// <summary>
        /// These flags default to false, so an unflagged control is left alone when unlocking.
        /// </summary>
        static readonly BindableProperty EnabledLockedProperty =
            BindableProperty.CreateAttached("CrewReadOnlyEnabledLocked", typeof(bool), typeof(CrewReadOnly), false);
        static readonly BindableProperty VisibleLockedProperty =
            BindableProperty.CreateAttached("CrewReadOnlyVisibleLocked", typeof(bool), typeof(CrewReadOnly), false);
    }
}
