namespace SyneVan;

public partial class MainPage : ContentPage
{
	private void RenderRivalsCard(DateTime now, DateTime raceStart, TimeSpan sinceStart)
	{
		// The race has ended: hide the rival table rather than keep it rendered off a stale start.
		if (WatchSystemConfig.LoadFromPreferences().RaceEndedAt != null)
		{
			RivalsCard.IsVisible = false;
			RivalRowsHost.IsVisible = false;
			// The item source is cleared as well as hidden so stale rows and their standings don't
			// survive into a later render.
			BindableLayout.SetItemsSource(RivalRowsHost, Array.Empty<RivalRow>());
			chosenRivalFleet = null;
			nearestFleet = null;
			nearestFleetByRating = null;
			return;
		}
		var chosenRivals = BuildChosenRivalRows(raceStart, sinceStart);

		if (chosenRivals.Count > 0)
		{
			RivalsCard.IsVisible = true;
			NearestRivalContent.IsVisible = false;
			ScopeRivalButton.IsVisible = false;
			RivalRowsHost.IsVisible = true;
			BindableLayout.SetItemsSource(RivalRowsHost, chosenRivals);

			// Only rows with a standing are kept, in row order. This lets OnRivalRowTapped find
			// the tapped row's index in this list.
			chosenRivalFleet = chosenRivals.Where(r => r.Standing != null)
				.Select(r => (r.Standing!, r.DeltaSpan, HorizonSight.DistanceNm(r.DeltaSpan, r.SogKnots))).ToList();
			nearestFleet = null;
			nearestFleetByRating = null;
			return;
		}

		// Without chosen rivals the card falls back to the nearest rival on the scoreboard.
		RivalRowsHost.IsVisible = false;
		BindableLayout.SetItemsSource(RivalRowsHost, Array.Empty<RivalRow>());
		chosenRivalFleet = null;
		NearestRivalContent.IsVisible = true;
		ScopeRivalButton.IsVisible = true;
		RenderNearestRivalContent(now);
	}

	// The three highest-rated main competitors, each corrected over the elapsed time and
	// compared against our own corrected time. Empty without a rating of our own or a race time.
	private List<RivalRow> BuildChosenRivalRows(DateTime raceStart, TimeSpan sinceStart)
	{
		var config = WatchSystemConfig.LoadFromPreferences();

		double ours = AppSettings.OurBoatRating;
		// A default start or a non-positive elapsed time means there is nothing to correct over.
		bool hasRaceTime = (raceStart != default) && sinceStart > TimeSpan.Zero;

		// No rating of our own means no baseline, so no chosen rows are built.
		if (ours <= 0 || !hasRaceTime)
		{
			return new List<RivalRow>();
		}

		TimeSpan ourCorrected = Correct(AppSettings.OurBoatRatingType, ours, sinceStart, config.RaceDistanceNm);

		return FileManager.LoadCompetitors()
			.Where(c => c.IsMain)
			.OrderByDescending(c => c.Rating)
			.Take(3)
			.Select(c =>
			{
				TimeSpan corrected = Correct(c.Type, c.Rating, sinceStart, config.RaceDistanceNm);
				// Positive means the rival's corrected time exceeds ours. FormatRivalLine words a
				// positive delta as "ahead of us" and a negative one as "behind us".
				TimeSpan delta = corrected - ourCorrected;
				double? rivalSog = HorizonSight.RivalSogKnots(RaceSpeed.Knots,
					AppSettings.OurBoatRatingType, ours, c.Type, c.Rating, delta);
				double? nm = HorizonSight.DistanceNm(delta, rivalSog);

				var standing = new HandicapCalc.Standing
					{
						Id = c.Id,
						Name = c.Name,
						Type = c.Type,
						Rating = c.Rating,
						Class = c.Class,
						MastHeightM = c.MastHeightM,
						Corrected = corrected,
						DeltaVsUs = delta,
						HasStarted = true
					};
				return new RivalRow
				{
					Name = c.Name,
					Delta = FormatRivalLine(delta, nm, rivalSog, weAreIn: true),
					Standing = standing,
					DeltaSpan = delta,
					SogKnots = rivalSog
				};
			})
			.ToList();
	}

	private static string FormatDurationWords(TimeSpan span)
	{
		// The sign is dropped here, so callers must carry direction in their own wording. For
		// example, −1:05:03 reads "1h 5 mins 3s", and 0:00:42 reads "0 mins 42s".
		TimeSpan abs = span.Duration();
		int hours = (int)abs.TotalHours;

		if (hours <= 0)
		{
			return $"{abs.Minutes} mins {abs.Seconds}s";
		}
		return $"{hours}h {abs.Minutes} mins {abs.Seconds}s";
	}

	// "Should be ..." line for a rival: ahead of / behind / level with us when we're racing,
	// otherwise the gap to the leader on corrected time. Distance and speed are appended
	// only when both are known.
	private static string FormatRivalLine(
		TimeSpan delta,
		double? nm,
		double? sog,
		bool weAreIn)
	{
		// Both distance and speed must be known, or neither is shown.
		string dist = (nm is double d && sog is double k)
			? $", {HorizonSight.FormatDistanceNm(d)} at {k:0.#} kts" : "";

		string direction;
		if (!weAreIn)
		{
			direction = FormatDurationWords(delta) + " off the leader on corrected time" + dist;
		}
		else if (delta > TimeSpan.Zero)
		{
			direction = FormatDurationWords(delta) + " ahead of us" + dist;
		}
		else if (delta < TimeSpan.Zero)
		{
			direction = FormatDurationWords(delta) + " behind us" + dist;
		}
		else
		{
			// An exact zero delta is worded without a duration.
			direction = "level with us";
		}

		return "Should be " + direction;
	}

	private void RenderNearestRivalContent(DateTime now)
	{
		// No race start yet — nothing to compare against.
		var cfg = WatchSystemConfig.LoadFromPreferences();
		if (!cfg.HasRaceStart)
		{
			RivalsCard.IsVisible = false;
			nearestFleet = null;
			nearestFleetByRating = null;
			return;
		}

		// InThisRace boats when any are flagged, else the whole list.
		var loaded = FileManager.LoadCompetitors();
		var fleet = loaded.Where(c => c.InThisRace).ToList();
		// When no boat is flagged InThisRace, the whole list is used instead.
		if (fleet.Count == 0)
		{
			fleet = loaded;
		}

		// This is reached only when the competitor file itself is empty.
		if (fleet.Count == 0)
		{
			RivalsCard.IsVisible = false;
			nearestFleet = null;
			nearestFleetByRating = null;
			return;
		}

		var board = HandicapCalc.Compute(
			fleet,
			cfg.EffectiveRaceStart,
			now,
			cfg.RaceDistanceNm,
			AppSettings.BoatName,
			AppSettings.OurBoatRatingType,
			AppSettings.OurBoatRating,
			cfg.StartForClass);

		// When we aren't on the board, the lines read as gaps to the leader instead of relative to
		// us.
		bool weAreIn = board.Any(s => s.IsSelf);

		var sightable = HorizonSight.SightableRivals(board, weAreIn, RaceSpeed.Knots);
		// Nothing sightable hides the card and drops the fleets so a tap does nothing.
		if (sightable.Count == 0)
		{
			RivalsCard.IsVisible = false;
			nearestFleet = null;
			nearestFleetByRating = null;
			return;
		}

		// The first sightable rival is both the one displayed and the one OnNearestRivalTapped
		// opens.
		var (standing, delta, nm) = sightable[0];
		RivalsCard.IsVisible = true;
		NearestRivalNameLabel.Text = standing.Name;

		double? rivalSog = HorizonSight.RivalSogKnots(RaceSpeed.Knots,
			AppSettings.OurBoatRatingType, AppSettings.OurBoatRating, standing.Type, standing.Rating, delta);
		NearestRivalDetailLabel.Text = FormatRivalLine(delta, nm, rivalSog, weAreIn);

		// These fields are set only after every early return is passed. This keeps the tap handler
		// from opening a rival that is no longer shown.
		nearestFleet = sightable;
		nearestFleetByRating = HorizonSight.RivalsByRating(board, weAreIn, RaceSpeed.Knots);
		// Kept for the tap handler, which has no board of its own.
		nearestWeAreIn = weAreIn;
	}

	private async void OnNearestRivalTapped(object? sender, EventArgs e)
	{
		// This guards taps that arrive after the card was emptied.
		if (nearestFleet == null || nearestFleet.Count == 0) return;

		var (standing, delta, _) = nearestFleet[0];
		// The index is −1 when there is no by-rating list or the shown rival isn't in it.
		int rivalIndex = nearestFleetByRating?.FindIndex(r => r.Standing == standing) ?? -1;

		// Surface the actual exception so a tap that opens nothing explains why.
		try
		{
			await Navigation.PushAsync(new BoatSightPage(standing, delta, RaceSpeed.Knots,
				versusUs: nearestWeAreIn, fleetOrder: nearestFleetByRating, fleetIndex: rivalIndex));
		}
		catch (Exception ex)
		{
			await Dialogs.ShowAlert(this, "Scope unavailable",
				$"Couldn't open the Scope for {standing.Name}.\n\n{ex.GetType().Name}: {ex.Message}");
		}
	}

	// A tap on one of the chosen rivals — opens the scope sheet focused on that boat,
	// steerable across the rest of chosenRivalFleet.
	private async void OnRivalRowTapped(object? sender, EventArgs e)
	{
		var label = sender as Label;
		// Rows are tapped through a Label whose binding context is the RivalRow. Anything else is
		// ignored.
		if (label?.BindingContext is not RivalRow row || row.Standing == null)
			return;

		// The index is −1 when the list is null or the standing isn't found.
		int chosenIndex = chosenRivalFleet?.FindIndex(r => r.Standing == row.Standing) ?? -1;

		try
		{
			await Navigation.PushAsync(new BoatSightPage(row.Standing, row.DeltaSpan, RaceSpeed.Knots,
				versusUs: true, fleetOrder: chosenRivalFleet, fleetIndex: chosenIndex));
		}
		catch (Exception ex)
		{
			await Dialogs.ShowAlert(this, "Scope unavailable",
				$"Couldn't open the Scope for {row.Standing.Name}.\n\n{ex.GetType().Name}: {ex.Message}");
		}
	}

	private async void OnSeeFleetClicked(object? sender, EventArgs e)
	{
		// Switch to the Fleet tab.
		await Shell.Current.GoToAsync("//handicap");
	}

	// Corrected elapsed time for a single boat: IRC multiplies elapsed time by the rating,
	// PHRF subtracts the rating in seconds per mile over the distance, anything else is uncorrected.
	private static TimeSpan Correct(HandicapType type, double rating, TimeSpan elapsed, double distanceNm)
	{
		switch (type)
		{
			case HandicapType.IRC:
				// IRC scales elapsed time by the rating. For example, 7200 s × 1.05 gives 7560 s.
				return TimeSpan.FromSeconds(elapsed.TotalSeconds * rating);
			case HandicapType.PHRF:
				// PHRF takes the rating as seconds per mile off the elapsed time. For example,
				// 10800 s elapsed with a rating of 90 over 10 nm gives 10800 − 900 = 9900 s. The
				// result is clamped at zero so a short elapsed time never yields a negative
				// TimeSpan.
				return TimeSpan.FromSeconds(Math.Max(0, elapsed.TotalSeconds - (rating * distanceNm)));
			default:
				return elapsed;
		}
	}

	private async void OnLocationStatusTapped(object? sender, EventArgs e)
	{
		// The sheet is offered only while permission is denied. Other taps do nothing.
		if (!LocationService.PermissionDenied)
		{
			return;
		}

		string? choice = await Dialogs.ShowSheet(this, "Location is off", "Cancel", null, "Retry", "Open settings");
		if (choice == "Retry")
		{
			await LocationService.StartAsync();
			// The status is refreshed straight after the retry request.
			UpdateLocationStatus();
		}
		else if (choice == "Open settings")
		{
			try
			{
				AppInfo.Current.ShowSettingsUI();
			}
			catch (Exception ex)
			{
				await Dialogs.ShowAlert(this, "Can't open settings", ex.Message);
			}
		}
	}
}
