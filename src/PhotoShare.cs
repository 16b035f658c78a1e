using Microsoft.Maui.ApplicationModel.DataTransfer;
using Microsoft.Maui.Media;

namespace SyneVan;

/// <summary>
/// "Share photos": pick photos from the device and hand them to the share sheet, to post in the
/// race's crew WhatsApp group. With no group link saved yet, says where to add one instead.
/// </summary>
public static class PhotoShare
{
    public static async Task ShareAsync(Page page)
    {
        try
        {
            var config = WatchSystemConfig.LoadFromPreferences();
            if (string.IsNullOrWhiteSpace(config.WhatsAppGroupLink))
            {
                await Dialogs.ShowAlert(page, "No crew group yet",
                    "Add this race's WhatsApp group link on Race crew, then share photos to it.", "OK");
                return;
            }

            var photos = await MediaPicker.Default.PickPhotosAsync(new MediaPickerOptions
            {
                Title = "Photos for the crew group",
                SelectionLimit = 0, // no limit
            });
            // A cancelled pick gives null or nothing; nothing is shared.
            if (photos == null || photos.Count == 0) return;

            var title = string.IsNullOrWhiteSpace(config.RaceName)
                ? "Photos for the crew group"
                : config.RaceName + " — photos";
            await Share.Default.RequestAsync(new ShareMultipleFilesRequest(title, photos.Cast<FileBase>().ToList()));
        }
        catch (Exception ex)
        {
            CrashLog.Record("Share photos", ex);
            await Dialogs.ShowAlert(page, "Couldn't share", ex.Message, "OK");
        }
    }
}
