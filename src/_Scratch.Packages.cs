// TEMPORARY placeholder (package stand-ins helper removes it once stubs/ projects exist)
namespace CommunityToolkit.Maui { public static class X{} } namespace CommunityToolkit.Maui.Views { public class CameraView{} } namespace CommunityToolkit.Maui.Alerts { public class Toast{} } namespace CommunityToolkit.Maui.Core { public class X{} } namespace CommunityToolkit.Maui.Camera { public class X{} }
namespace Plugin.LocalNotification { public class NotificationRequest{} } namespace Plugin.LocalNotification.Core.Models{class X{}} namespace Plugin.LocalNotification.Core.Models.AndroidOption{class X{}} namespace Plugin.LocalNotification.Core.Models.AppleOption{class X{}}
namespace ZXing.Net.Maui { public class BarcodeDetectionEventArgs{} } namespace ZXing.Net.Maui.Controls{class X{}} namespace ZXing{class X{}}
namespace SyneVan { public partial class QrScanPage { void InitializeComponent(){} object Scanner; } }
