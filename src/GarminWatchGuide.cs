/*
 * Holds a fixed buying guide for Garmin watches: a shortlist of watches in display order, a list
 * of watches to avoid with the reason for each, and the places where a watch can be bought. All
 * three are static, get-only properties whose values are built once, on the class's first use, so
 * every caller shares the same instances. Each GarminWatch entry carries two keys for links: a
 * ProductId, which GarminUrl puts into a Garmin UK product page address, and a SearchName, which
 * the Amazon UK search is built from. Retailers pairs a display name with a function from a watch
 * to a link, so a caller can produce every buy link for a watch the same way.
 */
using System.Collections.Generic;

namespace SyneVan;

/// <summary>
/// One watch to avoid, and why.
/// </summary>
public sealed record GarminAvoidItem(string Name, string Why);

/// <summary>What to leave on the shelf, and why. Written out once so neither the phone list
/// nor the web one keeps its own copy of it.</summary>
public sealed class GarminAvoid
{
    /// <summary>
    /// Defaults to an empty string, so a GarminAvoid built without a title gives an empty heading
    /// instead of null.
    /// </summary>
    public string Title { get; init; } = "";
    /// <summary>
    /// Defaults to empty for the same reason as Title: callers can show it without a null check.
    /// </summary>
    public string Intro { get; init; } = "";
    /// <summary>
    /// Defaults to the shared empty array, so a bare instance can still be enumerated. Avoid
    /// replaces it with six items, kept in the order they are written.
    /// </summary>
    public IReadOnlyList<GarminAvoidItem> Items { get; init; } = System.Array.Empty<GarminAvoidItem>();
}

/// <summary>
/// Static, and the lists it returns are arrays behind read-only interfaces. A caller that casts
/// back to an array and changes an entry would change it for every later caller, because nothing
/// here makes a fresh copy.
/// </summary>
public static class GarminWatchGuide
{
    /// <summary>The watch's own page on Garmin UK, found by its product id.</summary>
    public static string GarminUrl(GarminWatch watch)
        => $"https://www.garmin.com/en-GB/p/{watch.ProductId}/";

    /// <summary>
    /// Searches on SearchName rather than Name, so the query uses the plain spelling. For Name
    /// "fēnix 8 Pro", the SearchName is "fenix 8 Pro". The text "Garmin fenix 8 Pro" is then
    /// escaped to "Garmin%20fenix%208%20Pro". Without the escaping, spaces and any other reserved
    /// character would break the query string.
    /// </summary>
    private static string AmazonUkSearch(GarminWatch watch)
        => "https://www.amazon.co.uk/s?k=" + System.Uri.EscapeDataString("Garmin " + watch.SearchName);

    /// <summary>The watches we put on the shortlist, in our order: the marine-focused ones first and the
    /// general ones after.</summary>
    public static IReadOnlyList<GarminWatch> Watches { get; } = new GarminWatch[]
    {
        new()
        {
            // Name is the text shown to the user, and SearchName feeds the Amazon query. The four
            // scores and Rrp are stored exactly as written: nothing in this class adds them up,
            // ranks by them or reads Rrp as a number. The list's order comes only from the order
            // of this array, which is why the marine watches come first.
            Name = "quatix 8",
            SearchName = "quatix 8",
            Tag = "Marine",
            Blurb = "The natural premium choice for a sailor. Marine-focused, rugged and built on Garmin’s high-end watch platform.",
            SyneVanScore = 32, OffshoreScore = 21, FeaturesScore = 14, PriceLooksScore = 15,
            Rrp = "£780 (47 mm)",
            ProductId = 1908596,
        },
        new()
        {
            Name = "Enduro 3",
            SearchName = "Enduro 3",
            Tag = "Offshore",
            Blurb = "The endurance specialist. Exceptional battery life and a screen that stays readable in bright sunlight make it particularly interesting for long races. The catch is that the screen isn’t AMOLED, so SyneVan’s colours look flatter, and it is a plain-looking watch.",
            SyneVanScore = 29, OffshoreScore = 24, FeaturesScore = 12, PriceLooksScore = 15,
            Rrp = "£700",
            ProductId = 851039,
        },
        new()
        {
            Name = "quatix 8 Pro",
            SearchName = "quatix 8 Pro",
            Tag = "Connected",
            Blurb = "The premium offshore option, adding inReach technology with LTE and satellite connectivity. It is also the dearest watch on the list, and inReach needs a separate Garmin subscription.",
            SyneVanScore = 32, OffshoreScore = 22, FeaturesScore = 14, PriceLooksScore = 11,
            Rrp = "£900",
            ProductId = 1986622,
        },
        new()
        {
            Name = "fēnix 8 Pro",
            SearchName = "fenix 8 Pro",
            Tag = "Tech",
            Blurb = "High-end fēnix with inReach connectivity. The MicroLED version is the technology showcase; AMOLED versions offer more choice. It costs about the same as the quatix 8 Pro without being built for boats.",
            SyneVanScore = 32, OffshoreScore = 20, FeaturesScore = 15, PriceLooksScore = 11,
            Rrp = "£899",
            ProductId = 1701921,
        },
        new()
        {
            Name = "fēnix 9",
            SearchName = "fenix 9",
            Tag = "All-round",
            Blurb = "A premium multisport watch that makes a strong SyneVan platform without being specifically marine-branded. It costs more than the quatix 8, and for a sailor it is no more suited to the job.",
            SyneVanScore = 32, OffshoreScore = 18, FeaturesScore = 14, PriceLooksScore = 12,
            Rrp = "£860 (47 mm)",
            ProductId = 2021193,
        },
        new()
        {
            Name = "Instinct 3 AMOLED",
            SearchName = "Instinct 3 AMOLED",
            Tag = "Crew",
            Blurb = "Rugged, simple and good value, with a bright AMOLED screen and none of the Solar version’s round cut-out. Garmin quotes up to 18 days of battery as an ordinary watch, and about 7 with the screen always on. SyneVan lets the screen sleep but keeps running, so expect fewer than 18. The most interesting candidate if SyneVan is going on several crew wrists, though it is a smaller screen on a simpler watch.",
            SyneVanScore = 24, OffshoreScore = 16, FeaturesScore = 8, PriceLooksScore = 21,
            Rrp = "£300 (45 mm)",
            ProductId = 1316397,
        },
        new()
        {
            Name = "Forerunner 165",
            SearchName = "Forerunner 165",
            Tag = "Budget",
            Blurb = "A very popular, light and easy-to-use running watch with a bright AMOLED screen and five buttons, and the cheapest way in here. It is built for running, not sailing: no marine features, no satellite messaging and no maps. Battery is about 11 days as an ordinary watch but only 19 hours with GPS on, and SyneVan keeps running so that no alarm is missed, so it may not last a long passage.",
            SyneVanScore = 18, OffshoreScore = 7, FeaturesScore = 7, PriceLooksScore = 19,
            Rrp = "£250",
            ProductId = 1055469,
        },
    };

    /// <summary>The things we think will let a boat down. Written out once, so the phone
    /// app's list and the web one come from the same place.</summary>
    public static GarminAvoid Avoid { get; } = new()
    {
        Title = "What to avoid",
        Intro = "The things we think will let you down on a boat.",
        Items = new[]
        {
            new GarminAvoidItem(
                "Instinct 3 Solar",
                "A small round window is cut into its screen, and most watch apps, SyneVan included, can’t use it, so they are hard to read. As far as we know the earlier Instinct watches have the same window. The Instinct 3 AMOLED doesn’t."),
            new GarminAvoidItem(
                "The Venu range",
                "SyneVan is worked with buttons, which still work in wet gloves and a lurching cabin, and the Venu watches have too few of them: as far as we know they have two buttons and lean on the touchscreen. Most Forerunner, fēnix, epix and Enduro watches have five."),
            new GarminAvoidItem(
                "The Approach range",
                "These are Garmin’s golf watches, and as far as we know they have only two buttons and lean on the touchscreen, which is no good in wet gloves or a lurching cabin when SyneVan is worked with buttons."),
            new GarminAvoidItem(
                "Instinct Crossover AMOLED",
                "It has real watch hands sitting over the screen, so as far as we know they hide part of what SyneVan draws and the countdown can’t use the whole display."),
            new GarminAvoidItem(
                "Activity bands and hybrid watches",
                "Most can show a watch face and a few small widgets but can’t run a full watch app, and only a full app can wake you with a buzz and a beep."),
            new GarminAvoidItem(
                "A watch you have to charge every night",
                "SyneVan doesn’t keep the screen lit: the watch sleeps as normal, and the screen wakes only for an alarm, the run-up to the start or a button press. But the app keeps running while the screen sleeps so that no alarm is missed, and that uses more battery than an ordinary watch face. On a passage of several days, battery life matters: look for days between charges with SyneVan running, not hours."),
        },
    };

    /// <summary>Where a watch can be bought.</summary>
    public static IReadOnlyList<Retailer> Retailers { get; } =
    [
        new("Amazon UK", AmazonUkSearch),
        // Garmin UK's own dealer finder.
        new("Garmin UK dealer finder", _ => "https://www.garmin.com/en-GB/dealerlocator"),
    ];

    /// <summary>
    /// UrlFor turns a watch into that retailer's link. For the Amazon entry it is AmazonUkSearch,
    /// so the Enduro 3 gives a search for "Garmin%20Enduro%203". The dealer finder's lambda ignores
    /// its watch argument and returns the same page for every watch. A new retailer only needs a
    /// name and such a function.
    /// </summary>
    public sealed record Retailer(string Name, System.Func<GarminWatch, string> UrlFor);
}
