/*
 * Holds one planned race: its schedule, route, links, crew, fleet and rival selections by id,
 * class starts and fields taken from a club listing, with System.Text.Json attributes governing
 * serialization. IsFromClub is derived from two club fields, and Copy builds a duplicate whose
 * lists are new instances, so editing the copy's lists leaves the original's unchanged.
 */
using System.Text.Json.Serialization;

namespace SyneVan;

public class UpcomingRace
{
    /// <summary>
    /// A fresh Guid is assigned on construction, but Copy carries this value over, so a copy keeps
    /// the original's identity.
    /// </summary>
    public Guid         Id              { get; set; } = Guid.NewGuid();
    public string       Name            { get; set; } = "";
    public DateTime     Date            { get; set; }
    public TimeSpan     StartTime       { get; set; }
    public int          DurationHours   { get; set; }
    public string       FromPort        { get; set; } = "";
    public string       ToPort          { get; set; } = "";
    public TimeSpan?    BoatCallTime    { get; set; }
    public string       WhatsAppGroupLink  { get; set; } = "";
    public string       RaceEntryUrl       { get; set; } = "";
    public double       RaceDistanceNm     { get; set; }
    public string       CourseType         { get; set; } = "";
    public DateTime     RaceEndDate        { get; set; }
    public int          RacesPerDay        { get; set; }
    public List<Guid>   SelectedCrewIds    { get; set; } = new();
    public List<Guid>   SelectedFleetIds   { get; set; } = new();
    public List<Guid>   HomeRivalIds       { get; set; } = new();
    public Guid?        RatingListId       { get; set; }
    public List<ClassStart> ClassStarts    { get; set; } = new();
    public string       ClubCode        { get; set; } = "";
    public string       ClubName        { get; set; } = "";
    public string       ClubRaceId      { get; set; } = "";
    /// <summary>
    /// Unlike the other lists this one is nullable, and Copy keeps null as null instead of turning
    /// it into an empty list.
    /// </summary>
    public List<string>?ClubEntriesSeen { get; set; }
    public string?      ClubDetailsSeen { get; set; }

    /// <summary>
    /// Derived, so it is left out of JSON; true only when both ClubRaceId and ClubCode are
    /// non-empty, e.g. a race with a ClubRaceId but an empty ClubCode gives false.
    /// </summary>
    [JsonIgnore]
    public bool IsFromClub => !string.IsNullOrEmpty(ClubRaceId) && !string.IsNullOrEmpty(ClubCode);

    /// <summary>
    /// Each ClassStart is rebuilt from only Class, StartTime and ApMinutes, so those entries are
    /// not shared with the original.
    /// </summary>
    public UpcomingRace Copy() => new()
    {
        Id              = Id,
        Name            = Name,
        Date            = Date,
        StartTime       = StartTime,
        DurationHours   = DurationHours,
        FromPort        = FromPort,
        ToPort          = ToPort,
        BoatCallTime    = BoatCallTime,
        WhatsAppGroupLink = WhatsAppGroupLink,
        RaceEntryUrl       = RaceEntryUrl,
        RaceDistanceNm     = RaceDistanceNm,
        CourseType         = CourseType,
        RaceEndDate        = RaceEndDate,
        RacesPerDay        = RacesPerDay,
        SelectedCrewIds    = new(SelectedCrewIds),
        SelectedFleetIds   = new(SelectedFleetIds),
        HomeRivalIds       = new(HomeRivalIds),
        RatingListId       = RatingListId,
        ClassStarts        = ClassStarts.Select(c => new ClassStart { Class = c.Class, StartTime = c.StartTime, ApMinutes = c.ApMinutes }).ToList(),
        ClubCode           = ClubCode,
        ClubName           = ClubName,
        ClubRaceId         = ClubRaceId,
        ClubEntriesSeen    = ClubEntriesSeen == null ? null : new List<string>(ClubEntriesSeen),
        ClubDetailsSeen    = ClubDetailsSeen,
    };
}
