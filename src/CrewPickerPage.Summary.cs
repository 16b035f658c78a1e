namespace SyneVan;

/// <summary>
/// Pick which registered crew are on this race, assigning each a starting
/// role, then generate their start-position schedule.
/// </summary>
public partial class CrewPickerPage : ContentPage
{
}
