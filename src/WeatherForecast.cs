/*
 * Holds one fetched forecast as hourly rows, filled by WeatherService.FetchAsync and read by
 * WeatherOutlook and WeatherSteps, with compass and summary words worked out afresh on each read.
 */
using System;
using System.Collections.Generic;

namespace SyneVan;

public class WeatherForecast
{
	public DateTime FetchedAt { get; set; }

	/// <summary>
	/// A blank value is read as the default model by WeatherModels.ForForecast.
	/// </summary>
	public string Model { get; set; } = "";

	public List<HourlyWeather> Hourly { get; set; } = new();
}

public class HourlyWeather
{
	public DateTime Time { get; set; }

	public double TempC { get; set; }

	public double WindSpeedKts { get; set; }

	public double WindGustKts { get; set; }

	public int WindDirectionDeg { get; set; }

	public double PrecipitationMm { get; set; }

	public double PressureHpa { get; set; }

	public int WeatherCode { get; set; }

	/// <summary>
	/// For example, 350° gives (350 + 11.25) / 22.5 = 16.05, which truncates to 16 and wraps to
	/// index 0, "N".
	/// </summary>
	public string CompassDirection => WeatherService.CompassFor(WindDirectionDeg);

	public string CodeSummary => SummaryFor(WeatherCode);

	// WMO weather codes as Open-Meteo reports them, folded into a word each.
	private static string SummaryFor(int code) => code switch
	{
		0 => "Clear",
		1 or 2 or 3 => "Cloudy",
		45 or 48 => "Fog",
		51 or 53 or 55 => "Drizzle",
		61 or 63 or 65 => "Rain",
		71 or 73 or 75 => "Snow",
		80 or 81 or 82 => "Showers",
		95 or 96 or 99 => "Thunder",
		_ => "—",
	};
}
