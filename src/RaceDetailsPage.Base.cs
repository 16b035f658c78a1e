using Microsoft.Maui.Controls;

namespace SyneVan;

public partial class RaceDetailsPage : ContentPage
{
}
