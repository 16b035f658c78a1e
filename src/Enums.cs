/*
 * Declares the namespace's enumerations. Each is a plain int-backed list with no explicit values,
 * so members number from zero in declaration order and the default of each type is its first
 * member.
 */
namespace SyneVan;

public enum AlmanacKind
{
    Sill,
    Lock,
    Bridge,
    Note,
}

public enum AvailabilityStatus
{
    /// <summary>
    /// Unknown is member zero, so an AvailabilityStatus field that was never set reads as Unknown
    /// rather than as any real answer.
    /// </summary>
    Unknown,
    Available,
    Maybe,
    Unavailable,
}

public enum GpsPingPhase
{
    Away,
    Returning,
    Arrived,
}

public enum HandicapType
{
    IRC,
    PHRF,
}

public enum MenuIcon
{
    /// <summary>
    /// None is zero, so a MenuIcon left at its default selects None instead of a drawn icon.
    /// </summary>
    None,
    Sailboat,
    Crew,
    Clock,
    Fleet,
    Checklist,
    Book,
    Flag,
    Calendar,
    Chart,
    Course,
    Wheel,
    Wave,
    Bars,
    Trophy,
    Box,
    Warning,
    Camera,
    Chevron,
    Chat,
    Device,
    Display,
    Cloud,
    Handshake,
    Smartwatch,
    Info,
    Tools,
    Doc,
    Bell,
    Cog,
    Swap,
    Sleep,
    Stars,
    Pin,
    Stopwatch,
    Sun,
    RangeArrows,
    Web,
    Instagram,
    Facebook,
    X,
    YouTube,
    Check,
    Save,
    Pencil,
    Trash,
    Person,
    PersonStar,
    PersonEdit,
    Phone,
    Mail,
    Shield,
    Heart,
    Passport,
    Compass,
    Anchor,
    Winch,
    Pill,
    Droplet,
    Meal,
    Podium,
    Globe,
    Rosette,
    ChevronDown,
    Plus,
    Play,
    Close,
    AutoTheme,
    Image,
    Share,
    Download,
    Search,
    Filter,
    Link,
    PersonAdd,
    Shuffle,
    Star,
    Rotate,
    Hand,
    ChevronUp,
    Seasick,
    Sunset,
    Moon,
    ClockPlus,
    Bag,
    Rig,
    Trimmer,
    Eye,
    EyeOff,
    Horizon,
    /// <summary>
    /// Members added at the end keep every earlier member's number. Inserting one in the middle
    /// shifts the value of each member after it.
    /// </summary>
    Medal,
}

public enum NavLightKind
{
    Lighthouse,
    Mark,
}

public enum NightWatchMode
{
    None,
    ShortenOnAddToOff,
    ShortenBoth,
    DogWatches,
}

public enum PaidFeature
{
    FatigueAwareScheduling,
}

public enum Planet
{
    Mercury,
    Venus,
    Mars,
    Jupiter,
    Saturn,
}

public enum RaceResultStatus
{
    /// <summary>
    /// NotSet is zero, so a result that was never assigned reads as NotSet rather than as any
    /// outcome.
    /// </summary>
    NotSet,
    Finished,
    Retired,
    DidNotFinish,
    DidNotStart,
    Disqualified,
}

/// <summary>
/// This enum is internal, unlike the public enums around it, so it can only be used inside this
/// assembly.
/// </summary>
internal enum SharingPermissionOutcome
{
    Granted,
    Declined,
    Failed,
}

public enum SnagPriority
{
    Low,
    Medium,
    High,
}

public enum StandbyPosition
{
    After,
    Before,
    Split,
}

public enum ThemeMode
{
    Auto,
    Day,
    Night,
}

public enum TideKind
{
    High,
    Low,
}

public enum TideRegion
{
    NotSet,
    UkEurope,
    UsCanadaCaribbean,
    RestOfWorld,
}

public enum WatchEventKind
{
    Handover,
    Medication,
    Sunscreen,
    Hydration,
    Meal,
    Sunrise,
    Sunset,
    MoonRise,
    MoonSet,
    HighTide,
    LowTide,
    Almanac,
    PlanetRise,
    PlanetSet,
    Custom,
}
