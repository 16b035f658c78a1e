/*
 * Declares a private three-value enum, usable only inside SchedulePage, for dividing the day.
 */
using CommunityToolkit.Maui.Views;
using Microsoft.Maui.Storage;


namespace SyneVan;



public partial class SchedulePage : ContentPage
{
    private enum DayPart { Day, Twilight, Night }
}
