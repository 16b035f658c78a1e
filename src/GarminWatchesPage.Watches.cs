/*
 * Holds the page's watch models in one observable collection.
 */
using System.Collections.ObjectModel;
using System.Runtime.CompilerServices;

namespace SyneVan;

#nullable enable

public partial class GarminWatchesPage : ContentPage
{
    /// <summary>
    /// Getter-only, so the instance stays fixed; only its contents change.
    /// </summary>
    public ObservableCollection<GarminWatchModel> Watches { get; } = new();
}
