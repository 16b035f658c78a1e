/*
 * Keeps crew CVs (bio, manual races, qualifications and hidden archive race ids) as compact JSON
 * items keyed by crew id, and moves them between crew rows, local storage and the cloud copy.
 * JsonFor and TryApply convert between a CrewMember and that JSON. Held, MergeIn and TakeFromOwner
 * read and update the stored items from other crew under one shared lock. ForPublishing, OwnToSend
 * and OwnStamp decide what goes out, and TryOverlay shows a held CV on a copy of a crew row.
 * CrewDataDto holds an exported crew member's full data, CV fields included.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.Maui.Storage;

namespace SyneVan;

internal static class CrewCvs
{
    /// <summary>
    /// Guards every read-merge-save of the stored CV list. C# locks are re-entrant, so
    /// TakeFromOwner can hold it while calling Held and MergeIn on the same thread.
    /// </summary>
    private static readonly object Gate = new object();

    /// <summary>
    /// Writes only the fields that have content, so a row with no CV data gives "{}". The bio is
    /// trimmed first, so a bio of only spaces is left out.
    /// </summary>
    internal static string JsonFor(CrewMember row)
    {
        var node = new JsonObject();
        string bio = (row.Bio ?? "").Trim();
        if (bio.Length > 0)
            node["bio"] = bio;
        if (row.ManualRaces is { Count: > 0 })
            node["races"] = JsonSerializer.SerializeToNode(row.ManualRaces);
        if (row.Qualifications is { Count: > 0 })
            node["quals"] = JsonSerializer.SerializeToNode(row.Qualifications);
        if (row.HiddenArchiveRaceIds is { Count: > 0 })
            node["hidden"] = JsonSerializer.SerializeToNode(row.HiddenArchiveRaceIds);
        return node.ToJsonString();
    }

    /// <summary>
    /// Replaces all four CV fields, not just the keys present: a missing key or a non-string bio
    /// resets that field to empty. Malformed JSON, a non-object root or mismatched element types
    /// return false before the row is touched.
    /// </summary>
    internal static bool TryApply(CrewMember row, string json)
    {
        try
        {
            if (JsonNode.Parse(json) is not JsonObject node)
                return false;

            List<ManualRace>? races = node["races"] is JsonArray racesNode
                ? JsonSerializer.Deserialize<List<ManualRace>>(racesNode)
                : null;
            List<string>? quals = node["quals"] is JsonArray qualsNode
                ? JsonSerializer.Deserialize<List<string>>(qualsNode)
                : null;
            List<Guid>? hidden = node["hidden"] is JsonArray hiddenNode
                ? JsonSerializer.Deserialize<List<Guid>>(hiddenNode)
                : null;

            row.Bio = node["bio"] is JsonValue bioNode && bioNode.TryGetValue(out string? bio) ? bio : "";
            row.ManualRaces = races ?? new List<ManualRace>();
            row.Qualifications = quals ?? new List<string>();
            row.HiddenArchiveRaceIds = hidden ?? new List<Guid>();
            return true;
        }
        catch (Exception ex) when (ex is JsonException || ex is InvalidOperationException || ex is FormatException)
        {
            return false;
        }
    }

    /// <summary>
    /// A failed read is logged and gives an empty list, so callers can't tell a read error from
    /// having no CVs.
    /// </summary>
    internal static List<CloudCopy.CvItem> Held()
    {
        lock (Gate)
        {
            try
            {
                return Read();
            }
            catch (Exception ex)
            {
                CrashLog.Record("Crew CVs (reading)", ex);
                return new List<CloudCopy.CvItem>();
            }
        }
    }

    /// <summary>
    /// Stored entries with an empty id are dropped.
    /// </summary>
    private static List<CloudCopy.CvItem> Read() => FileManager.LoadCrewCvs()
        .Where(c => c.Id != Guid.Empty)
        .Select(c => new CloudCopy.CvItem(c.Id, c.At, c.Json))
        .ToList();

    internal static bool MergeIn(IEnumerable<CloudCopy.CvItem> incoming)
    {
        lock (Gate)
        {
            // Holding the lock across read, merge and save keeps two merges from overwriting each
            // other. A failed read stops the merge, so stored CVs are never replaced by incoming
            // items alone.
            List<CloudCopy.CvItem> current;
            try
            {
                current = Read();
            }
            catch (Exception ex)
            {
                CrashLog.Record("Crew CVs (reading)", ex);
                return false;
            }
            // Returns false without saving when CrewCvRules.Merge reports no change, so the result
            // means "stored CVs were changed and saved".
            List<CloudCopy.CvItem> merged = CrewCvRules.Merge(current, incoming, _ => true, AppSettings.MyCrewId, out bool changed);
            if (!changed)
                return false;
            try
            {
                FileManager.SaveCrewCvs(merged
                    .Select(i => new StoredCrewCv { Id = i.Id, At = i.At, Json = i.Json })
                    .ToList());
                return true;
            }
            catch (Exception ex)
            {
                CrashLog.Record("Crew CVs (saving)", ex);
                return false;
            }
        }
    }

    /// <summary>
    /// Only accepts CVs for other crew: an empty id or the user's own id is refused before the lock
    /// is taken.
    /// </summary>
    internal static bool TakeFromOwner(Guid who, string json, long nowSeconds)
    {
        if (who == Guid.Empty || who == AppSettings.MyCrewId)
            return false;

        lock (Gate)
        {
            // Hands FromOwner the CV already held for this person, or null if none, along with the
            // new JSON. A null result means nothing is merged.
            CloudCopy.CvItem? item = CrewCvRules.FromOwner(Held().FirstOrDefault(i => i.Id == who), who, json, nowSeconds);
            return item != null && MergeIn(new[] { item });
        }
    }

    /// <summary>
    /// Records a send for the boat whenever the CV has content. A blank CV is still returned once
    /// something has been sent for that boat, and returns null only if nothing has been.
    /// </summary>
    internal static string? OwnToSend(Guid boat, CrewMember row)
    {
        string json = JsonFor(row);
        bool blank = CrewCvRules.IsBlank(json);
        if (!blank)
            CloudCvs.NoteSent(boat);
        if (blank && !CloudCvs.EverSent(boat))
            return null;
        return json;
    }

    /// <summary>
    /// Held CVs go out only for people in the known crew list. The user's own CV is never taken
    /// from the held copies and is rebuilt from their local row. Sorting by id gives a stable
    /// order.
    /// </summary>
    internal static List<CloudCopy.CvItem> ForPublishing(long nowSeconds, bool sendOwnEvenIfBlank)
    {
        List<CrewMember> crew = FileManager.LoadAllKnownCrew();
        HashSet<Guid> onBoat = crew.Select(c => c.Id).ToHashSet();
        List<CloudCopy.CvItem> items = Held()
            .Where(i => onBoat.Contains(i.Id) && i.Id != AppSettings.MyCrewId)
            .ToList();

        if (AppSettings.MyCrewId is Guid me)
        {
            CrewMember? mine = crew.FirstOrDefault(c => c.Id == me);
            if (mine != null)
            {
                string json = JsonFor(mine);
                // A blank own CV is left out unless the caller asks for it.
                if (!CrewCvRules.IsBlank(json) || sendOwnEvenIfBlank)
                    items.Add(new CloudCopy.CvItem(me, OwnStamp(json, nowSeconds), json));
            }
        }

        return items.OrderBy(i => i.Id).ToList();
    }

    /// <summary>
    /// Gives the own CV a time that changes only when its content hash changes, and then strictly
    /// increases. Example: last stamp 100, hash differs, now 90 gives max(90, 101) = 101, so a
    /// clock set back still yields a newer stamp. With the same hash and last &gt; 0, 100 is
    /// returned unchanged.
    /// </summary>
    private static long OwnStamp(string json, long nowSeconds)
    {
        try
        {
            // Without a boat id there is nowhere to keep the per-boat fingerprint, so the current
            // time is used.
            if (AppSettings.BoatId is not Guid boat)
                return nowSeconds;

            string fingerprintKey = $"CloudCvOwnFp::{boat}";
            string stampKey = $"CloudCvOwnAt::{boat}";
            string hash = CrewCvRules.HashOf(json);
            // NumberStyles.None takes digits only, so a missing, signed or garbled stored value
            // leaves last at 0 and forces a new stamp.
            long.TryParse(Preferences.Get(stampKey, ""), NumberStyles.None, CultureInfo.InvariantCulture, out long last);
            if (last > 0 && Preferences.Get(fingerprintKey, "") == hash)
                return last;

            long stamp = Math.Max(nowSeconds, last + 1);
            Preferences.Set(fingerprintKey, hash);
            Preferences.Set(stampKey, stamp.ToString(CultureInfo.InvariantCulture));
            return stamp;
        }
        catch (Exception ex)
        {
            CrashLog.Record("Crew CVs (own stamp)", ex);
            return nowSeconds;
        }
    }

    /// <summary>
    /// On every false return, shown is the unchanged row. On success it is a copy with the held CV
    /// applied. The user's own row and rows with an empty id are never overlaid.
    /// </summary>
    internal static bool TryOverlay(CrewMember row, out CrewMember shown)
    {
        shown = row;
        if (row.Id == Guid.Empty || row.Id == AppSettings.MyCrewId)
            return false;

        CloudCopy.CvItem? held = Held().FirstOrDefault(i => i.Id == row.Id);
        if (held == null)
            return false;

        try
        {
            // The serialize round trip makes a separate object, so applying the CV can't change
            // the caller's row.
            CrewMember? copy = JsonSerializer.Deserialize<CrewMember>(JsonSerializer.Serialize(row));
            if (copy == null || !TryApply(copy, held.Json))
                return false;
            shown = copy;
            return true;
        }
        catch (JsonException)
        {
            return false;
        }
    }
}

/// <summary>
/// Exported crew member data, including the CV fields (bio, races, qualifications).
/// </summary>
public class CrewDataDto
{
    public DateTime ExportedAt { get; set; }
    public Guid CrewId { get; set; }
    public Guid PersonId { get; set; }
    public DateTime? FirstUsedAt { get; set; }
    public TideRegion? TideRegion { get; set; }
    public double? TidesLatitudeDeg { get; set; }
    public double? TidesLongitudeDeg { get; set; }
    public bool? ShowTidesOnChart { get; set; }
    public bool GettingStartedFinished { get; set; }
    public bool GettingStartedHidden { get; set; }
    public bool GettingStartedLadderSeen { get; set; }
    public bool GettingStartedWatchGuideSeen { get; set; }
    public bool? NotificationsEnabled { get; set; }
    public bool? PhoneAlarmsEnabled { get; set; }
    public DateTime DateOfBirth { get; set; }
    public DateTime PassportExpiry { get; set; }
    public string Name { get; set; } = "";
    public string Surname { get; set; } = "";
    public string PersonName { get; set; } = "";
    public string FirstUsedVersion { get; set; } = "";
    public string WorldTidesApiKey { get; set; } = "";
    public string TidesStationId { get; set; } = "";
    public string TidesLocationName { get; set; } = "";
    /// <summary>
    /// List properties start as empty lists, so a new instance has no null lists.
    /// </summary>
    public List<TideEntry> Tides { get; set; } = new List<TideEntry>();
    public string GettingStartedVisited { get; set; } = "";
    public string GettingStartedDone { get; set; } = "";
    public string BackupFolderName { get; set; } = "";
    public string Bio { get; set; } = "";
    public List<ManualRace> ManualRaces { get; set; } = new List<ManualRace>();
    public List<Guid> HiddenArchiveRaceIds { get; set; } = new List<Guid>();
    public List<string> Qualifications { get; set; } = new List<string>();
    public string Nationality { get; set; } = "";
    public string PassportNumber { get; set; } = "";
    public string PlaceOfBirth { get; set; } = "";
    public string Phone { get; set; } = "";
    public string Email { get; set; } = "";
    public string EmergencyContactName { get; set; } = "";
    public string EmergencyContactRelationship { get; set; } = "";
    public string EmergencyContactPhone { get; set; } = "";
    public List<ReminderRule> Reminders { get; set; } = new List<ReminderRule>();
    /// <summary>
    /// Twelve minutes is the starting value, and it stays when deserialized JSON has no such
    /// property.
    /// </summary>
    public int WakeUpLeadMinutes { get; set; } = 12;
    public string WatchType { get; set; } = "";
    public List<CrewAvailability> Availability { get; set; } = new List<CrewAvailability>();
    public List<ContactEntry> Contacts { get; set; } = new List<ContactEntry>();
    public List<RaceJob> Preparation { get; set; } = new List<RaceJob>();
    public List<JobTemplate> PreparationTemplates { get; set; } = new List<JobTemplate>();
    public List<DiaryEntry> Diary { get; set; } = new List<DiaryEntry>();
    public List<WatchSystemDefinition> MySystems { get; set; } = new List<WatchSystemDefinition>();
}
