using System;
using System.IO;
using Microsoft.Maui.Storage;

namespace SyneVan;

/// <summary>
/// Undo everything the app has put on this device -- the boats, the races, the settings,
/// the boat photo and the share copies -- so it is back to how a fresh install starts.
///
/// The order of steps is deliberate: stop sharing before anything that might still hold
/// files open, cancel the alerts, and only then throw files away.
///
/// Each step has its own try/catch, so one failure never stops the rest from running.
/// </summary>
static class FactoryReset
{
    internal readonly struct Result
    {
        private Result(bool ok, string message)
        {
            Ok = ok;
            Message = message;
        }

        internal bool Ok { get; }
        internal string? Message { get; }
        internal static Result Success() => new(true, null);
        internal static Result Fail(string message) => new(false, message);
    }

    /// Run every step, reporting how many files could not be deleted.
    internal static Result Run()
    {
        try
        {
            // Sharing stops first, since it may still hold files that the later steps delete.
            Quietly("stopping sharing", () => { if (BoatServer.IsRunning) BoatServer.Stop(); });
            Quietly("cancelling alerts", WatchNotifications.CancelAll);
            DeleteBoatPhoto();
            Quietly("deleting share copies", ShareCopies.DeleteAll);
            Quietly("letting the database go", LocalStore.ResetForFactoryReset);
            Quietly("resetting the race tables", RaceStore.ResetForFactoryReset);
            // Only top-level files in BasePath are removed; subfolders are left alone.
            var survivors = 0;
            if (Directory.Exists(FileManager.BasePath))
                foreach (var path in Directory.GetFiles(FileManager.BasePath))
                    if (!DeleteFile(path))
                        survivors++;
            // Preferences are cleared after the file steps; BoatPhotoPath has already been read by
            // then.
            Preferences.Clear();
            // So the boat list held in memory doesn't outlive the files it came from.
            BoatStore.Invalidate();
            // Example: 1 file left gives "1 file", 2 gives "2 files".
            return survivors == 0
                ? Result.Success()
                : Result.Fail($"Cleared everything except {survivors} file{(survivors == 1 ? "" : "s")} still in use — close and reopen the app, then try again if it matters.");
        }
        catch (Exception ex)
        {
            CrashLog.Record("FactoryReset", ex);
            return Result.Fail(ex.Message);
        }
    }

    /// A failure here can't stop any later step; it is recorded and the reset goes on.
    static void Quietly(string what, Action step)
    {
        try { step(); }
        catch (Exception ex) { CrashLog.Record($"FactoryReset ({what})", ex); }
    }

    /// <summary>
    /// Delete one file, trying up to three times in case it is briefly held open.
    /// Returns false if it still couldn't be deleted.
    /// </summary>
    internal static bool DeleteFile(string path)
    {
        // At most three tries, 150 ms apart, so at worst about 300 ms of sleeping on the calling
        // thread per file.
        for (var attempt = 1; ; attempt++)
        {
            try
            {
                // A file already gone counts as deleted.
                if (File.Exists(path))
                    File.Delete(path);
                return true;
            }
            catch (Exception) when (attempt < 3)
            {
                System.Threading.Thread.Sleep(150);
            }
            catch (Exception)
            {
                return false;
            }
        }
    }

    /// <summary>
    /// The boat photo is kept wherever its saved path points, which need not be among
    /// the app's own files, so it is deleted on its own.
    /// </summary>
    static void DeleteBoatPhoto()
    {
        try
        {
            var path = AppSettings.BoatPhotoPath;
            if (!string.IsNullOrWhiteSpace(path) && File.Exists(path))
                File.Delete(path);
        }
        catch
        {
        }
    }
}
