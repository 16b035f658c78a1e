using Microsoft.Maui.Controls;

namespace SyneVan;

public partial class MainPage : ContentPage
{
    private sealed partial class afd
    {
        /// <summary>
        /// Explicit, so a public parameterless constructor remains even if other constructors are
        /// added.
        /// </summary>
        public afd() { }
    }
}
