/*
 * Adds a sealed, private nested class with a parameterless constructor to MainPage.
 */
using Microsoft.Maui.Controls;

namespace SyneVan;

public partial class MainPage : ContentPage
{
    private sealed partial class EmptyNested
    {
        public EmptyNested() { }
    }
}
