/*
 * Declares what an implementer supplies for one boat's JSON document exchange: a local document,
 * applying a merged one, stored base and anchor documents, and revision state.
 */
using System;
using System.Collections.Generic;
using System.Text.Json.Nodes;

namespace SyneVan;

internal interface ICloudAdminPhone
{
    /// <summary>Which boat's `boat` block this side owns.</summary>
    Guid Boat { get; }
    Guid? Me { get; }
    T Locked<T>(Func<T> work);
    JsonObject BuildLocal();
    string Apply(JsonObject merged);
    IReadOnlyDictionary<string, HashSet<string>> DeletedIds();
    JsonObject LoadBase();
    void SaveBase(JsonObject doc);
    JsonObject LoadAnchor();
    long Rev { get; set; }
    string Hash { get; set; }
    bool CanStillRunBoat { get; }
    void NoteSynced();
    void ForgetRegistration();
    void StepDown();
}
