using CommunityToolkit.Maui;
using Plugin.LocalNotification;
using ZXing.Net.Maui.Controls;

namespace SyneVan;

public static class MauiProgram
{
	public static MauiApp CreateMauiApp()
	{
		var builder = MauiApp.CreateBuilder()
			.UseMauiApp<App>()
			.UseLocalNotification()
			.ConfigureFonts(fonts =>
			{
				// Views refer to these aliases by name, such as "OpenSansSemibold" in the list row
				// template.
				fonts.AddFont("OpenSans-Regular.ttf", "OpenSansRegular");
				fonts.AddFont("OpenSans-Semibold.ttf", "OpenSansSemibold");
			});
		builder.UseMauiCommunityToolkitCamera();
		builder.UseBarcodeReader();

#if WINDOWS
		// Keeps the native date picker compact; applied again once the control has loaded.
		Microsoft.Maui.Handlers.DatePickerHandler.Mapper.AppendToMapping("SyneVanCompactWidth", (handler, view) =>
		{
			var native = handler.PlatformView;
			void Compact()
			{
				// Setting MinWidth to 0 removes the control's minimum width, so the 190 cap can
				// make it narrower.
				native.MinWidth = 0;
				native.MaxWidth = 190;
			}
			Compact();
			native.Loaded += (_, _) => Compact();
		});
#endif
		return builder.Build();
	}
}
