namespace SyneVan;

/// <summary>
/// Sea Sick Log page — record and review episodes of seasickness during trips on the water.
/// </summary>
public partial class MainPage : ContentPage
{
}
