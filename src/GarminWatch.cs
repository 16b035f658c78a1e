/*
 * Holds one Garmin watch's four criterion scores, set at creation, with its display text and
 * derived values. Total adds the four scores as given, and each score text pairs a score with its
 * criterion maximum, e.g. 30/35.
 */
namespace SyneVan;

public sealed class GarminWatch
{
    const int SyneVanMax    = 35;
    const int OffshoreMax   = 25;
    const int FeaturesMax   = 15;
    const int PriceLooksMax = 25;
    /// <summary>
    /// The maximum possible total, which BarBounds divides by, so a total of 80 gives a bar width
    /// of 0.8.
    /// </summary>
    const int TotalMax      = 100;

    public int    SyneVanScore    { get; init; }
    public int    OffshoreScore   { get; init; }
    public int    FeaturesScore   { get; init; }
    public int    PriceLooksScore { get; init; }

    public int Total =>
        SyneVanScore + OffshoreScore + FeaturesScore + PriceLooksScore;

    public int    ProductId  { get; init; }

    public string Name       { get; init; } = "";
    public string SearchName { get; init; } = "";
    public string Tag        { get; init; } = "";
    public string Blurb      { get; init; } = "";
    public string Rrp        { get; init; } = "";
    public string RrpLine    => "RRP " + Rrp;

    public string SyneVanText    => $"{SyneVanScore}/{SyneVanMax}";
    public string OffshoreText   => $"{OffshoreScore}/{OffshoreMax}";
    public string FeaturesText   => $"{FeaturesScore}/{FeaturesMax}";
    public string PriceLooksText => $"{PriceLooksScore}/{PriceLooksMax}";
    public string TotalText      => Total.ToString();

    /// <summary>
    /// The x and y are zero and the height is 1, so only the width varies, as the fraction of the
    /// maximum total.
    /// </summary>
    public Microsoft.Maui.Graphics.Rect BarBounds =>
        new(0, 0, (double)Total / TotalMax, 1);
}
