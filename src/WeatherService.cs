using System;
using System.Globalization;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json.Serialization;
using System.Threading.Tasks;

namespace SyneVan;

// Open-Meteo takes the coordinates straight off the URL and needs no key. Each forecast
// fetched is saved, so a copy is still on the phone once it is out of reach of a network.
public static class WeatherService
{
	/// <summary>
	/// One client is shared for the life of the app. The 15 s timeout makes a marginal connection
	/// fail instead of hanging.
	/// </summary>
	private static readonly HttpClient Http = new()
	{
		Timeout = TimeSpan.FromSeconds(15),
	};

	internal static string Endpoint { get; set; } = "https://api.open-meteo.com/v1/forecast";

	// Why it returned null, for the settings page.
	public static string? LastError { get; private set; }

	public static async Task<WeatherForecast?> FetchAsync(double latDeg, double lonDeg)
	{
		// No position means no forecast; there is nothing sensible to ask about for 0,0.
		if (latDeg == 0 && lonDeg == 0)
			return null;

		// Only worth trying when the request can actually be satisfied.
		if (Microsoft.Maui.Networking.Connectivity.Current.NetworkAccess != Microsoft.Maui.Networking.NetworkAccess.Internet)
			return null;

		// Unknown or unset settings resolve to the default model, which is never sent as &models=.
		var model = WeatherModels.For(AppSettings.WeatherModel);
		// Two days of hourly values; wind_speed_unit=kn gives the wind in knots directly.
		// The default model is left off the request.
		var url =
			Endpoint +
			$"?latitude={latDeg.ToString("0.####", CultureInfo.InvariantCulture)}" +
			$"&longitude={lonDeg.ToString("0.####", CultureInfo.InvariantCulture)}" +
			$"&hourly=temperature_2m,wind_speed_10m,wind_direction_10m,wind_gusts_10m,precipitation,pressure_msl,weather_code" +
			$"&wind_speed_unit=kn&forecast_days=2&timezone=auto" +
			(model.Id == WeatherModels.DefaultId ? "" : $"&models={model.Id}");

		try
		{
			var response = await Http.GetFromJsonAsync<OpenMeteoResponse>(url);
			// This returns null without setting LastError, so LastError can still describe an
			// earlier failure.
			if (response?.Hourly == null)
				return null;

			var forecast = new WeatherForecast { FetchedAt = DateTime.Now, Model = model.Id };
			// A missing time array yields an empty forecast, which is still saved and returned.
			int count = response.Hourly.Time?.Length ?? 0;
			for (int i = 0; i < count; i++)
			{
				// "timezone=auto" gives local times with no offset, so Kind is Unspecified and
				// compares cleanly against the local times used everywhere else in the app.
				if (!DateTime.TryParse(response.Hourly.Time![i], out DateTime time))
					continue;

				forecast.Hourly.Add(new HourlyWeather
				{
					Time = time,
					TempC = Pick(response.Hourly.Temperature_2m, i),
					WindSpeedKts = Pick(response.Hourly.Wind_speed_10m, i),
					WindGustKts = Pick(response.Hourly.Wind_gusts_10m, i),
					WindDirectionDeg = (int)Pick(response.Hourly.Wind_direction_10m, i),
					PrecipitationMm = Pick(response.Hourly.Precipitation, i),
					PressureHpa = Pick(response.Hourly.Pressure_msl, i),
					WeatherCode = (int)Pick(response.Hourly.Weather_code, i),
				});
			}

			FileManager.SaveWeather(forecast);
			return forecast;
		}
		catch (Exception ex)
		{
			// Keep the cached copy; a course that loaded fine should still work at sea.
			LastError = ex.Message;
			return null;
		}
	}

	internal static string CompassFor(int deg)
	{
		ReadOnlySpan<string> points =
		[
			"N", "NNE", "NE", "ENE", "E", "ESE", "SE", "SSE",
			"S", "SSW", "SW", "WSW", "W", "WNW", "NW", "NNW"
		];
		// Each point covers 22.5° centred on it. Adding 11.25 moves the boundaries: 350° gives
		// 361.25 / 22.5 = 16, and 16 % 16 = 0, so N.
		return points[(int)((deg % 360 + 11.25) / 22.5) % 16];
	}

	/// <summary>
	/// Missing arrays, short arrays and null values all read as 0, so a gap looks like calm wind
	/// from 0°.
	/// </summary>
	private static double Pick(double?[]? arr, int i) =>
		arr != null && i < arr.Length ? arr[i] ?? 0 : 0;

	private class OpenMeteoResponse
	{
		[JsonPropertyName("hourly")]
		public HourlyBlock? Hourly { get; set; }
	}

	private class HourlyBlock
	{
		[JsonPropertyName("time")]
		public string[]? Time { get; set; }

		[JsonPropertyName("temperature_2m")]
		public double?[]? Temperature_2m { get; set; }

		[JsonPropertyName("wind_speed_10m")]
		public double?[]? Wind_speed_10m { get; set; }

		[JsonPropertyName("wind_direction_10m")]
		public double?[]? Wind_direction_10m { get; set; }

		[JsonPropertyName("wind_gusts_10m")]
		public double?[]? Wind_gusts_10m { get; set; }

		[JsonPropertyName("precipitation")]
		public double?[]? Precipitation { get; set; }

		[JsonPropertyName("pressure_msl")]
		public double?[]? Pressure_msl { get; set; }

		[JsonPropertyName("weather_code")]
		public double?[]? Weather_code { get; set; }
	}
}
