using System.Collections.Generic;
using System.Linq;

namespace SyneVan;

// The forecast model is chosen per device under Settings. The choice lives in AppSettings
// rather than in the course descriptor, so two helms covering a course with different models
// may see different wind.

public class WeatherModelOption
{
	// What is sent as &models= ; the default "best_match" is left off the request.
	public string Id { get; init; } = "";

	public string Name { get; init; } = "";

	// How fine the model's own grid is. Shown in the picker; empty if we do not know.
	public string Detail { get; init; } = "";

	public string Url { get; init; } = "";

	/// <summary>
	/// For example "ECMWF IFS — global, 0.25°". With an empty Detail only the name is shown.
	/// </summary>
	public override string ToString() => Detail.Length > 0 ? $"{Name} — {Detail}" : Name;
}

public static class WeatherModels
{
	// Open-Meteo's own default, so an unset AppSettings value matches the stock request.
	public const string DefaultId = "best_match";

	/// <summary>
	/// The first entry is the fallback for any unknown or null id, so best_match has to stay first.
	/// </summary>
	public static readonly List<WeatherModelOption> All = new()
	{
		new() { Id = "best_match",          Name = "Best match",    Detail = "Open-Meteo picks per position",       Url = "https://open-meteo.com/en/docs" },
		new() { Id = "ecmwf_ifs025",        Name = "ECMWF IFS",     Detail = "global, 0.25°",                       Url = "https://open-meteo.com/en/docs/ecmwf-api" },
		new() { Id = "arome_france_hd",     Name = "AROME",         Detail = "France + Channel, 1.5 km",            Url = "https://open-meteo.com/en/docs/meteofrance-api" },
		new() { Id = "meteofrance_seamless",Name = "ARPEGE / AROME",Detail = "Météo-France, blended",              Url = "https://open-meteo.com/en/docs/meteofrance-api" },
		new() { Id = "ukmo_seamless",       Name = "UKMO",          Detail = "Met Office, UK waters",               Url = "https://open-meteo.com/en/docs/ukmo-api" },
		new() { Id = "icon_seamless",       Name = "ICON",          Detail = "DWD, Europe",                         Url = "https://open-meteo.com/en/docs/dwd-api" },
		new() { Id = "gfs_seamless",        Name = "GFS",           Detail = "NOAA, global",                        Url = "https://open-meteo.com/en/docs/gfs-api" },
	};

	/// <summary>
	/// A saved id that is not in the list, or null, falls back to All[0] instead of failing. An
	/// unknown setting therefore behaves as the default.
	/// </summary>
	public static WeatherModelOption For(string? id) =>
		All.FirstOrDefault(m => m.Id == id) ?? All[0];

	/// <summary>
	/// A forecast saved without a model name is treated as the default model, matching how
	/// FetchAsync leaves that model off the request.
	/// </summary>
	public static WeatherModelOption ForForecast(WeatherForecast forecast) =>
		For(string.IsNullOrWhiteSpace(forecast.Model) ? DefaultId : forecast.Model);
}
