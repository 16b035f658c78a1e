using SyneVan.OBSchart;
using System.Data.SQLite;
using System.Diagnostics.Eventing.Reader;
using static SyneVan.HelperClasses.RDb;
using static SyneVan.MainPage.SyneVanRec;

#if IOS
using Foundation;
using UIKit;
using CoreBluetooth;
#endif
#if ANDROID
using SyneVan.Platforms.Android;
using SyneVan.Platforms.Android.ConnectionHelpers;
#endif

namespace SyneVan;
