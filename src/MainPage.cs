/*
 * Declares, inside the MainPage partial class, a 30-minute span and small nested row types whose
 * string properties start as empty text rather than null.
 */
using Microsoft.Maui.Controls;

namespace SyneVan;

public partial class MainPage : ContentPage
{
    static readonly TimeSpan WeatherStale = TimeSpan.FromMinutes(30);

    class LaterRow
    {
        public string TimeRange { get; set; } = "";
        public string CrewNames { get; set; } = "";
    }

    class WeatherRow
    {
        public string TimeLabel { get; set; } = "";
        /// <summary>
        /// Starts at 60 unless a caller assigns another width.
        /// </summary>
        public double TimeWidth { get; set; } = 60;
        public string Description { get; set; } = "";
        public string WindLabel { get; set; } = "";
    }

    class EyeLightRow
    {
        public string Name { get; set; } = "";
        public string Light { get; set; } = "";
        public string Distance { get; set; } = "";
    }

    class EyePlanetRow
    {
        public string Name { get; set; } = "";
        public string When { get; set; } = "";
        public string LookHint { get; set; } = "";
    }

    class RivalRow
    {
        /// <summary>
        /// Holds the raw standing and time span beside their Name and Delta text, while SogKnots
        /// stays null when no speed is assigned.
        /// </summary>
        public HandicapCalc.Standing Standing { get; set; }
        public TimeSpan DeltaSpan { get; set; }
        public double? SogKnots { get; set; }
        public string Name { get; set; } = "";
        public string Delta { get; set; } = "";
    }
}
