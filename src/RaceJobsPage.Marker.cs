/*
 * Adds to the page a private nested type with no fields and no behavior.
 */
using System.Security.Authentication;
using System.Text.Json;
using SyneVan.Cellular;
using SyneVan.Data;
using SyneVan.Services;
using ZXing.Common;
using ZXing.Net.Maui;

namespace SyneVan;

public partial class RaceJobsPage : ContentPage
{
    /// <summary>
    /// Sealed, with only an empty public constructor, so its instances carry no data.
    /// </summary>
    private sealed class Marker { public Marker() {} }
}
