/*
 * Declares a sealed class nested privately in MainPage, so only MainPage code can create or use
 * it.
 */
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.Data.Sqlite;
using Microsoft.Maui.Controls;
using Makaretu.Dns;
using System.Net.NetworkInformation;
using System.Net.Sockets;

namespace SyneVan
{
    public partial class MainPage : ContentPage
    {
        private sealed partial class PendingCapture
        {
            /// <summary>
            /// Has an empty body, so a new instance holds only its fields' initial values.
            /// </summary>
            public PendingCapture()
            {
            }
        }
    }
}
