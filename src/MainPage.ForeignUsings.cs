using CommunityToolkit.Maui.Alerts;
using SyneVan.HelperClasses;
using SyneVan.OBSchart;
using Microsoft.Maui.Controls.Shapes;
using Microsoft.Maui.Networking;
using OpenCvSharp;
using SkiaSharp;
using SkiaSharp.Views.Maui;
using SkiaSharp.Views.Maui.Controls;
using System.Diagnostics.Eventing.Reader;
using System.Net.Http;
using System.Text.Json;
using System.Threading;
using System.Web;
using Timer = System.Timers.Timer;
using static SyneVan.HelperClasses.RSV2;
using static SyneVan.HelperClasses.RActions;
using static SyneVan.HelperClasses.RCalcs;
using static SyneVan.HelperClasses.RDb;
using static SyneVan.HelperClasses.RInternet;
using static SyneVan.HelperClasses.RMath;
using static SyneVan.HelperClasses.RMpower;
using static SyneVan.HelperClasses.RStats;
using static SyneVan.HelperClasses.RSurv;
using static SyneVan.HelperClasses.RTools;
using static SyneVan.MainPage.SyneVanRec;
#if ANDROID
using SyneVan.Platforms.Android;
using SyneVan.Platforms.Android.ConnectionHelpers;
#endif

namespace SyneVan
{
}
