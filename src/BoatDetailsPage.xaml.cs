using Microsoft.Maui.Graphics;
using Microsoft.Maui.Graphics.Platform;
using IImage = Microsoft.Maui.Graphics.IImage;
using Microsoft.Maui.Media;
using Microsoft.Maui.Storage;

namespace SyneVan;

/// <summary>
/// Boat menu ▸ Boat details: the boat's name, numbers, photo and handicap, plus a
/// note on who owns the boat and who may change these details.
/// </summary>
public partial class BoatDetailsPage : ContentPage
{
    /// <summary>Long side of the downscaled boat photo, in pixels.</summary>
    private const int MaxBoatPhotoLongSidePx = 1600;
    private const float BoatPhotoJpegQuality = 0.82f;

    /// <summary>Set once <see cref="Refresh"/> has filled the form, so leaving the
    /// page before that never writes blank entries back.</summary>
    private bool _loaded = false;

    /// <summary>Path for a fresh photo file, named by the current time.</summary>
    private static string NewPhotoPath()
    {
        string dir = FileSystem.AppDataDirectory;
        // Ticks make each name unique, so the Image never shows a cached copy of an earlier photo
        // saved under the same path.
        return Path.Combine(dir, $"boat-photo-{DateTime.Now.Ticks}.jpg");
    }

    private static void DeleteCurrentPhoto()
    {
        string? path = AppSettings.BoatPhotoPath;
        try
        {
            // A missing or blank path is skipped, and delete errors are ignored, so clearing never
            // throws.
            if (!string.IsNullOrWhiteSpace(path) && File.Exists(path))
            {
                File.Delete(path);
            }
        }
        catch { }
    }

    public BoatDetailsPage()
    {
        InitializeComponent();
    }

    protected override async void OnAppearing()
    {
        base.OnAppearing();
        // Read-only crews skip the admin gate and still see the form, which ReadOnlyLock then
        // locks. When the gate turns someone away, _loaded stays false and OnDisappearing writes
        // nothing.
        if (!CrewReadOnly.IsReadOnly && !await AdminGate.GuardAsync(this))
        {
            return;
        }
        Refresh();
        ReadOnlyLock.Apply(this);
    }

    private void Refresh()
    {
        AuthorityLabel.Text = DescribeAuthority();
        AuthorityLabel.IsVisible = !CrewReadOnly.IsReadOnly;
        BoatNameEntry.Text = AppSettings.BoatName;
        BoatFlagEntry.Text = AppSettings.BoatFlag;
        SailNumberEntry.Text = AppSettings.SailNumber;
        BoatTypeEntry.Text = AppSettings.BoatType;
        BoatClassEntry.Text = AppSettings.BoatClass;
        BoatLengthLabel.Text = "Length (" + AppSettings.LengthUnitLabel + ")";
        // Zero means "not set" and shows as blank rather than "0". Length is stored in metres and
        // shown in the app's unit.
        BoatLengthEntry.Text = AppSettings.BoatLengthMeters > 0
            ? AppSettings.MetresToDisplay(AppSettings.BoatLengthMeters).ToString("0.##") : "";
        MastHeightEntry.Text = AppSettings.MastHeightMeters > 0
            ? AppSettings.MastHeightMeters.ToString("0.#") : "";
        // The placeholder shows the default that applies when the entry is left blank. It depends
        // on class and rating, so it reflects the saved values, not unsaved edits.
        MastHeightEntry.Placeholder = $"default " +
                                      $"{MastHeight.DefaultFor(AppSettings.BoatClass, null, AppSettings.OurBoatRatingType, AppSettings.OurBoatRating):0.#}";
        HomePortEntry.Text = AppSettings.HomePort;
        MmsiEntry.Text = AppSettings.Mmsi;
        // Picker index 1 is PHRF and anything else is IRC. PersistForm maps it back the same way,
        // so the two must change together with the XAML item order.
        BoatRatingTypePicker.SelectedIndex = AppSettings.OurBoatRatingType == HandicapType.PHRF ? 1 : 0;
        ApplyRatingHint();
        // IRC ratings always show three decimals, while PHRF drops trailing zeros.
        BoatRatingEntry.Text = AppSettings.OurBoatRating > 0
            ? AppSettings.OurBoatRating.ToString(
                AppSettings.OurBoatRatingType == HandicapType.IRC ? "0.000" : "0.###")
            : "";
        RefreshPhoto();
        // This is set last so that leaving mid-fill never persists a half-filled form.
        _loaded = true;
    }

    private void OnRatingTypeChanged(object sender, EventArgs e) => ApplyRatingHint();

    private void ApplyRatingHint()
    {
        BoatRatingEntry.Placeholder = BoatRatingTypePicker.SelectedIndex == 1
            ? "secs/nm" : "TCC";
    }

    private void RefreshPhoto()
    {
        string? path = AppSettings.BoatPhotoPath;
        bool has = !string.IsNullOrWhiteSpace(path) && File.Exists(path);
        BoatPhoto.IsVisible = has;
        NoPhotoHint.IsVisible = !has;
        ClearPhotoButton.IsVisible = has;
        if (has)
        {
            BoatPhoto.Source = ImageSource.FromFile(path);
        }
    }

    private async void OnPickPhotoClicked(object sender, EventArgs e)
    {
        await TrySetPhotoFrom(() => MediaPicker.PickPhotoAsync());
    }

    private async void OnTakePhotoClicked(object sender, EventArgs e)
    {
        // Capture support is checked first so devices without a camera get a message instead of an
        // exception.
        if (!MediaPicker.Default.IsCaptureSupported)
        {
            await Dialogs.ShowAlert(this, "Camera unavailable", "This device can't capture photos. Use Pick photo instead.", "OK");
            return;
        }

        await TrySetPhotoFrom(() => MediaPicker.CapturePhotoAsync());
    }

    private void OnClearPhotoClicked(object sender, EventArgs e)
    {
        DeleteCurrentPhoto();
        AppSettings.BoatPhotoPath = "";
        RefreshPhoto();
    }

    private async Task TrySetPhotoFrom(Func<Task<FileResult?>> picker)
    {
        try
        {
            FileResult? result = await picker();
            if (result is null)
            {
                // Cancelling leaves the current photo and its file untouched.
                return;                             // cancelled
            }

            // The old file is removed before the new one is written, so if reading or writing then
            // throws, the setting still names a file that no longer exists. RefreshPhoto checks
            // File.Exists, so the page shows the no-photo hint rather than a broken image.
            DeleteCurrentPhoto();

            string dstPath = NewPhotoPath();
            using (Stream src = await result.OpenReadAsync())
            using (MemoryStream buffer = new MemoryStream())
            {
                await src.CopyToAsync(buffer);
                byte[] bytes = buffer.ToArray();

                // Downscale up front; if that fails, keep the original bytes.
                if (!TryResizeJpeg(bytes, dstPath, MaxBoatPhotoLongSidePx, BoatPhotoJpegQuality))
                {
                    // A failed resize still leaves a .jpg path holding the untouched original
                    // bytes, whatever format they were in.
                    await File.WriteAllBytesAsync(dstPath, bytes);
                }
            }

            AppSettings.BoatPhotoPath = dstPath;
            RefreshPhoto();
        }
        catch (Exception ex)
        {
            await Dialogs.ShowAlert(this, "Couldn't load photo", ex.Message, "OK");
        }
    }

    private static bool TryResizeJpeg(byte[] source, string dstPath, int maxLongSidePx, float quality)
    {
        try
        {
            using (MemoryStream srcStream = new MemoryStream(source))
            using (IImage? src = PlatformImage.FromStream(srcStream))
            {
                // A stream that decodes to no image, or to a zero-sized one, counts as a failed
                // resize and the caller falls back to the raw bytes.
                if (src is null || src.Width <= 0 || src.Height <= 0)
                {
                    return false;
                }

                // Only images whose long side exceeds the limit are scaled, and both sides by the
                // same factor, so the aspect ratio holds. Example: 4000×3000 gives scale 0.4, so
                // 1600×1200. Smaller images are re-encoded as JPEG at their own size.
                float longSide = (float)System.Math.Max(src.Width, src.Height);
                IImage toSave = src;
                IImage? resized = null;
                if (longSide > maxLongSidePx)
                {
                    float scale = maxLongSidePx / longSide;
                    resized = src.Resize(src.Width * scale, src.Height * scale);
                    toSave = resized;
                }

                using (FileStream fs = File.Create(dstPath))
                {
                    toSave.Save(fs, Microsoft.Maui.Graphics.ImageFormat.Jpeg, quality);
                }

                // The resized image is disposed only after the save. The source is disposed by its
                // using block, and toSave may point at it.
                resized?.Dispose();
                return true;
            }
        }
        catch
        {
            return false;
        }
    }

    protected override void OnDisappearing()
    {
        base.OnDisappearing();
        // The form was never filled (e.g. the admin gate turned the user away),
        // so there is nothing to save.
        if (!_loaded)
        {
            return;
        }
        if (CrewReadOnly.IsReadOnly)
        {
            // A read-only crew member can't change the boat's details.
            return;
        }
        PersistForm();
    }

    private async void OnSaveClicked(object sender, EventArgs e)
    {
        // The same write OnDisappearing does, but it doubles as an explicit
        // "done" for someone who expects a Save button to mean saved.
        PersistForm();
        await Dialogs.ShowAlert(this, "Saved", "Boat details updated.", "OK");
    }

    private void PersistForm()
    {
        AppSettings.BoatName = BoatNameEntry.Text ?? "";
        // This runs right after the name is stored, so an id exists whenever details are saved.
        AppSettings.EnsureBoatId();
        AppSettings.BoatFlag = BoatFlagEntry.Text ?? "";
        AppSettings.SailNumber = SailNumberEntry.Text ?? "";
        AppSettings.BoatType = BoatTypeEntry.Text ?? "";
        AppSettings.BoatClass = BoatClassEntry.Text ?? "";
        // What's entered is in whichever of metres/feet the app uses; the
        // whole app is metre-native, so convert on the way in.
        AppSettings.BoatLengthMeters =
            double.TryParse(BoatLengthEntry.Text, out double lenDisplay) && lenDisplay > 0
                ? AppSettings.DisplayToMetres(lenDisplay) : 0.0;
        // Empty or non-numeric → 0 and the mast row falls back to a default,
        // which is exactly what a blank "default …" placeholder promises the
        // user will happen next.
        AppSettings.MastHeightMeters =
            double.TryParse(MastHeightEntry.Text, out double v) && v > 0 ? v : 0.0;
        AppSettings.HomePort = HomePortEntry.Text ?? "";
        AppSettings.Mmsi = MmsiEntry.Text ?? "";
        AppSettings.OurBoatRatingType = BoatRatingTypePicker.SelectedIndex == 1 ? HandicapType.PHRF : HandicapType.IRC;
        // A blank, non-numeric or non-positive rating is stored as 0, which Refresh shows as
        // blank.
        AppSettings.OurBoatRating = double.TryParse(BoatRatingEntry.Text, out double r) && r > 0 ? r : 0.0;
    }

    /// <summary>
    /// Who the saved boat details belong to right now, and what that means for who
    /// may change them.
    /// </summary>
    private static string DescribeAuthority()
    {
        Guid? ownerId = AppSettings.BoatOwnerCrewId;
        if (!ownerId.HasValue)
        {
            return "Nobody has claimed this boat yet, so any device that isn't following somebody " +
                   "else's can still set it up. Pick an owner under Boat ▸ Owner & admins.";
        }
        List<CrewMember> crews = SafeCrew();
        // An owner id with no matching known crew member, or with a blank name, shows as "Someone
        // else".
        string? ownerName = crews.FirstOrDefault(c => c.Id == ownerId.Value)?.DisplayName;
        string name = string.IsNullOrWhiteSpace(ownerName) ? "Someone else" : ownerName;
        Guid? me = AppSettings.MyCrewId;
        if (!me.HasValue)
        {
            return $"{name} owns this boat. This device hasn't been told which crew member you " +
                   "are, so pick yourself under Crew ▸ My boats and the boat's own list will " +
                   "decide what you can change.";
        }
        if (me.Value == ownerId.Value)
        {
            return "You own this boat, so you can change anything on it and choose who else can, " +
                   "under Boat ▸ Owner & admins.";
        }
        // Admin status is read from this device's known-crew list. If loading fails, the list is
        // empty and the user is described as a non-admin.
        bool isAdmin = crews.FirstOrDefault(c => c.Id == me.Value)?.IsBoatAdmin == true;
        return isAdmin
            ? $"{name} owns this boat. As an admin, you can edit the boat details and race setup."
            : $"{name} owns this boat and you're not one of its admins, so the boat's own details " +
              "are theirs to change. Ask them to add you under Boat ▸ Owner & admins.";
    }

    private static List<CrewMember> SafeCrew()
    {
        // A failed load gives an empty list, so the authority text still renders.
        try { return FileManager.LoadAllKnownCrew(); }
        catch { return new List<CrewMember>(); }
    }
}
