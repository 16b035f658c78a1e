using Android.Content;
using Android.OS;
using Android.Util;
using Android.App;

namespace SyneVan
{
}
