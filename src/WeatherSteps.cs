using System;
using System.Collections.Generic;

namespace SyneVan;

// Which hours to read off an hourly forecast. Every slot is matched on hour alone rather
// than assumed to exist.
public static class WeatherSteps
{
	// Plain hourly rows, used when there is no gun far enough ahead to step towards.
	public const int HourlyRows = 8;

	public static readonly TimeSpan HourlyWithin = TimeSpan.FromHours(3);
	public const int StepsToGun = 6;
	public const int HoursAfterGun = 2;

	// Every hour to pick, ordered from the next whole hour.
	public static List<DateTime> Times(DateTime now, DateTime? gun)
	{
		// Rounds up to the next whole hour. A time exactly on the hour stays as it is.
		var hour = new DateTime(now.Year, now.Month, now.Day, now.Hour, 0, 0, now.Kind);
		if (hour < now)
			hour = hour.AddHours(1);

		var times = new List<DateTime>();

		// With no gun ahead, or one within three hours, plain hourly rows cover it.
		if (!gun.HasValue || gun.Value <= now || gun.Value - now <= HourlyWithin)
		{
			for (int i = 0; i < HourlyRows; i++)
				times.Add(hour.AddHours(i));
			return times;
		}

		var g = new DateTime(gun.Value.Year, gun.Value.Month, gun.Value.Day, gun.Value.Hour, 0, 0, gun.Value.Kind);
		double hours = (g - hour).TotalHours;
		// Roughly six steps from the first hour to the gun. For example, 02:00 to a 20:00 gun is
		// 18 hours, so a step of 3, giving 02, 05, 08, 11, 14, 17, 20, then 21 and 22.
		int step = Math.Max(1, (int)Math.Round(hours / StepsToGun));

		// Steps back from the gun and stops within half a step of the first hour, so the hour
		// added next is not crowded by a near neighbour.
		for (var t = g; (t - hour).TotalHours > step / 2.0; t = t.AddHours(-step))
			times.Add(t);

		times.Add(hour);
		times.Sort();

		// And a couple of hours beyond it.
		for (int k = 1; k <= HoursAfterGun; k++)
			times.Add(g.AddHours(k));

		return times;
	}

	// True once the rows reach more than a day past now, so that they are labelled
	// with the day as well.
	public static bool NeedsDay(IEnumerable<DateTime> rowTimes, DateTime now)
	{
		// The search starts at now, so an empty sequence returns false.
		DateTime last = now;
		bool any = false;
		foreach (DateTime t in rowTimes)
		{
			if (!any || t > last)
				last = t;
			any = true;
		}
		return any && (last - now).TotalHours > 24;
	}

	// The rows that fall on the chosen steps, matched on the hour alone.
	public static List<T> Pick<T>(IReadOnlyList<T> hourly, Func<T, DateTime> timeOf, DateTime now, DateTime? gun)
	{
		var picked = new List<T>();
		var used = new HashSet<DateTime>();

		foreach (DateTime want in Times(now, gun))
		{
			foreach (T h in hourly)
			{
				DateTime t = timeOf(h);
				if (t.Year == want.Year && t.Month == want.Month && t.Day == want.Day && t.Hour == want.Hour)
				{
					// Each distinct row once.
					if (!used.Add(t))
						break;

					picked.Add(h);
					break;
				}
			}
		}
		return picked;
	}
}
