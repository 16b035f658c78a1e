using CommunityToolkit.Maui.Views;
using SyneVan.Helpers;
using SyneVan.Math;
using SyneVan.Services;
using SyneVan.Views;
using Microsoft.Maui.Storage;


namespace SyneVan;



public partial class SchedulePage : ContentPage
{
    /// <summary>
    /// Times of day fall into one of three light bands.
    /// </summary>
    private enum DayPart { Day, Twilight, Night }
}
