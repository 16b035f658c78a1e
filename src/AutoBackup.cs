using System.Linq;

namespace SyneVan;

/// <summary>
/// The boat's daily backup. It is written once a day. It is also written as soon
/// as this phone holds the boat's secret and no backup has carried it yet.
/// </summary>
public static class AutoBackup
{
	private const string LastRunKey = "AutoBackupLastRunUtc";
	private const string LastOutcomeKey = "AutoBackupLastOutcome";
	static readonly TimeSpan DailyInterval = TimeSpan.FromHours(24);

	// The day's clock, kept per boat.
	static string LastRunKeyFor(Guid? boatId) =>
		boatId is { } id ? $"{LastRunKey}::{id}" : LastRunKey;

	// Set once a backup has been written while this phone held the boat's secret.
	static string KeyBackedUpKeyFor(Guid boatId) => $"AutoBackupCarriedKey::{boatId}";

	static bool KeyNotYetBackedUp()
	{
		// With no boat id or no boat name, the write would produce nothing, so the secret is not
		// counted as pending.
		if (AppSettings.BoatId is not { } boatId || string.IsNullOrWhiteSpace(AppSettings.BoatName))
			return false;
		return BoatInvite.HeldSecretFor(boatId).Length > 0
			&& !Preferences.Get(KeyBackedUpKeyFor(boatId), false);
	}

	/// <summary>
	/// Runs the backup if it is due. It is due once a day, or when this phone
	/// holds the boat's secret and no backup has carried it yet.
	/// </summary>
	public static Task RunIfDueAsync()
	{
		// A phone with no saved run reads DateTime.MinValue, so the first check is always due. The
		// key is per boat, so switching boats starts a fresh day.
		var last = Preferences.Get(LastRunKeyFor(AppSettings.BoatId), DateTime.MinValue);
		if (DateTime.UtcNow - last >= DailyInterval || KeyNotYetBackedUp())
			return WriteAsync();
		return Task.CompletedTask;
	}

	static readonly SemaphoreSlim _gate = new(1, 1);

	/// <summary>
	/// Writes the backup now, whether it is due or not. The write runs under the
	/// backup's gate and off the caller's thread.
	/// </summary>
	public static Task WriteAsync() => Task.Run(async () =>
	{
		// Only one write runs at a time. A due check that lands during a write waits for it rather
		// than running alongside.
		await _gate.WaitAsync();
		try
		{
			// With no boat name left, there is nothing to write a backup of.
			var name = SanitiseFileName(AppSettings.BoatName);
			if (string.IsNullOrEmpty(name))
				return;

			var boatId = AppSettings.BoatId;
			var keyHeld = boatId is { } id && BoatInvite.HeldSecretFor(id).Length > 0;
			// The run is recorded only after the export is built. An exception there skips both
			// preference writes.
			var json = BoatStateExport.BuildJson(false);
			// Example: boat name "Blue Moon" gives "synevan-autobackup-blue-moon.json", plus a
			// suffix when another saved boat clashes.
			var fileName = $"synevan-autobackup-{name}{NameClash(name, boatId)}.json";
			// Written beside the app's own files, through a temporary file so a failed write never
			// leaves half a backup in place of the last good one.
			Directory.CreateDirectory(FileManager.BasePath);
			var path = Path.Combine(FileManager.BasePath, fileName);
			await File.WriteAllTextAsync(path + ".tmp", json);
			File.Move(path + ".tmp", path, overwrite: true);
			Preferences.Set(LastRunKeyFor(boatId), DateTime.UtcNow);
			NoteOutcome("saved " + fileName);
			// The carried-secret flag is set only when the secret was held at write time, so a
			// later-held secret makes the backup due again.
			if (keyHeld)
				Preferences.Set(KeyBackedUpKeyFor(boatId!.Value), true);
		}
		catch (Exception ex)
		{
			// A failed write records no run, so the next due check tries again.
			try { NoteOutcome("couldn't be saved (" + ex.Message + ")"); } catch { }
		}
		finally
		{
			_gate.Release();
		}
	});

	/// <summary>
	/// A boat name used as a file stem. Invalid characters and spaces become
	/// dashes, and the result is lower case. Empty when nothing usable is given.
	/// </summary>
	static string SanitiseFileName(string? s)
	{
		if (string.IsNullOrWhiteSpace(s)) return "";
		var invalid = Path.GetInvalidFileNameChars();
		// Each invalid character becomes one dash, so "a/b" gives "a-b". Trimming happens
		// afterwards, so spaces at the ends are dropped instead of becoming dashes.
		var cleaned = new string(s.Select(c => Array.IndexOf(invalid, c) < 0 ? c : '-').ToArray());
		return cleaned.Trim().ToLowerInvariant().Replace(' ', '-');
	}

	/// <summary>
	/// Returns a suffix taken from the boat id when another saved boat's name
	/// gives the same file stem. This keeps two boats' backups from sharing a
	/// file name.
	/// </summary>
	static string NameClash(string sanitisedName, Guid? boatId)
	{
		try
		{
			// Any failure to list boats gives no suffix, so the backup keeps the plain name.
			if (boatId is null || !BoatStore.TryListBoats(out var boats)) return "";
			return boats.Any(b => b.Item1 != boatId.Value &&
				SanitiseFileName(b.Item2.Name) == sanitisedName)
				? "-" + boatId.Value.ToString("N")[..8] : "";
		}
		catch { return ""; }
	}

	/// <summary>
	/// The last outcome noted, one line for the settings page. Blank until an
	/// outcome has been noted.
	/// </summary>
	public static string LastOutcome => Preferences.Get(LastOutcomeKey, "");

	internal static void NoteOutcome(string outcome)
	{
		// The stamp uses device local time and is meant only for display.
		Preferences.Set(LastOutcomeKey, $"{DateTime.Now:dd MMM HH:mm} — {outcome}");
	}
}
