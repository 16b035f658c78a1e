using System.Collections.Generic;
using System.Linq;

namespace SyneVan;

/// <summary>
/// Join a race from a yacht club's own race list. The sailor searches the clubs by name
/// and opens the one chosen; the club's races are read from the clubs' service.
/// </summary>
public partial class JoinRacePage : ContentPage
{
	private readonly bool startAfterJoining;

	// The club whose races are being shown, as the clubs' service sent them.
	private ClubRaces.Club club;

	// True while the app is waiting on the clubs' service, so the buttons say so and a
	// second tap is ignored.
	private bool busy;

	private const string Unreadable = "The yacht clubs' service sent something this version of SyneVan can't read. Updating the app may fix it.";

	public JoinRacePage(bool startAfterJoining = false)
	{
		InitializeComponent();
		// This flag is passed on to the preview page when a race is chosen.
		this.startAfterJoining = startAfterJoining;
	}

	protected override async void OnAppearing()
	{
		base.OnAppearing();

		try
		{
			await AdminGate.GuardAsync(this);

			RefreshFavourites();

			// Coming back to this page with a club already chosen shows its races again.
			if (club != null)
			{
				ShowRaces(club);
			}
		}
		catch (Exception exception)
		{
			CrashLog.Record("Join a race", exception);
		}
	}

	/// <summary>
	/// The clubs the sailor has saved. The list is read from the app's own settings.
	/// </summary>
	private List<FavouriteClubs.Saved> favourites = new List<FavouriteClubs.Saved>();

	private void RefreshFavourites()
	{
		favourites = FavouriteClubs.Parse(AppSettings.FavouriteClubsJson);

		BindableLayout.SetItemsSource(FavouritesList, favourites
			.Select(f => new FavouriteRow(f))
			.ToList());

		// Favourites are shown only while the search card is shown, so they stay hidden while a
		// club's races are on view.
		FavouritesCard.IsVisible = favourites.Count > 0 && FindCard.IsVisible;
	}

	/// <summary>
	/// Saves the clubs. If the settings can't be written, the problem is logged rather than
	/// thrown.
	/// </summary>
	private void SaveFavourites(List<FavouriteClubs.Saved> list)
	{
		try
		{
			AppSettings.FavouriteClubsJson = FavouriteClubs.ToJson(list);
		}
		catch (Exception exception)
		{
			CrashLog.Record("Join a race: saving favourite clubs", exception);
		}
	}

	private async void OnFavouriteTapped(object sender, EventArgs e)
	{
		FavouriteRow row = RowOf<FavouriteRow>(sender);
		if (row is null)
		{
			return;
		}

		await OpenClubAsync(row.Club.Code, row.Club.Name);
	}

	private void OnRemoveFavouriteClicked(object sender, EventArgs e)
	{
		try
		{
			FavouriteRow row = RowOf<FavouriteRow>(sender);
			if (row is null)
			{
				return;
			}

			SaveFavourites(FavouriteClubs.Removed(favourites, row.Club.Code));
			RefreshFavourites();
		}
		catch (Exception exception)
		{
			CrashLog.Record("Join a race: removing a favourite club", exception);
		}
	}

	/// <summary>
	/// Saves the club on the page on view as a favourite, or takes it off the list again if it
	/// is there already. If the list is full, says so rather than dropping a club silently.
	/// </summary>
	private async void OnFavouriteToggleClicked(object sender, EventArgs e)
	{
		try
		{
			if (club is null)
			{
				return;
			}

			if (FavouriteClubs.Contains(favourites, club.Code))
			{
				SaveFavourites(FavouriteClubs.Removed(favourites, club.Code));
			}
			else
			{
				List<FavouriteClubs.Saved> saved = FavouriteClubs.Added(favourites,
					new FavouriteClubs.Saved(club.Code, club.Name, club.Area));

				// A null result means the list is full, and nothing is saved in that case.
				if (saved is null)
				{
					await Dialogs.ShowAlert(this, "Your clubs are full",
						$"You have {30} clubs saved already. Remove one from the list on the first page, then save this one.",
						"OK");
					return;
				}

				SaveFavourites(saved);
			}

			RefreshFavourites();
			ShowFavouriteButton();
		}
		catch (Exception exception)
		{
			CrashLog.Record("Join a race: saving a favourite club", exception);
		}
	}

	/// <summary>Names the favourites button for the club on the page on view.</summary>
	private void ShowFavouriteButton()
	{
		FavouriteButton.Text = club != null && FavouriteClubs.Contains(favourites, club.Code)
			? "Remove from your clubs"
			: "Save as a favourite club";
	}

	// --- Find ---

	private async void OnSearchClicked(object sender, EventArgs e)
	{
		string words = ClubRaces.SearchWords(SearchEntry.Text);

		if (words is null)
		{
			ShowNote("Type at least two letters of the club's name.");
			return;
		}

		await RunAsync("Looking for clubs…", async () =>
		{
			ClubClient.Reply reply = await ClubClient.SearchAsync(words);

			if (!reply.Ok)
			{
				ShowNote(ClubClient.SearchUnavailable(reply)
					? "Searching for clubs isn't switched on yet. Please try again soon."
					: ClubClient.Explain(reply));
				return;
			}

			ClubRaces.SearchResult found = ClubRaces.ParseSearch(reply.Body);
			if (found is null)
			{
				ShowNote(Unreadable);
				return;
			}

			BindableLayout.SetItemsSource(ClubList, found.Clubs);
			ShowNote(found.Clubs.Count == 0
				? "No club has a name like that. Try fewer letters, or another part of the name."
				: found.More
					? "More clubs match than are shown. Type more of the name to narrow it down."
					: "");
		}, ShowNote);
	}

	// --- One club's races ---

	private async void OnClubTapped(object sender, EventArgs e)
	{
		ClubRaces.Hit hit = RowOf<ClubRaces.Hit>(sender);
		if (hit is null)
		{
			return;
		}

		await OpenClubAsync(hit.Code, hit.Name);
	}

	/// <summary>
	/// Reads one club's page and shows its races.
	/// </summary>
	private async Task OpenClubAsync(string code, string name)
	{
		await RunAsync("Opening " + name + "…", async () =>
		{
			ClubClient.Reply reply = await ClubClient.GetClubAsync(code);

			if (reply.NotFound)
			{
				// A club that is gone and still saved points the sailor to remove it; a club found
				// by search points them back to searching.
				ShowNote(FavouriteClubs.Contains(favourites, code)
					? "That club isn't there any more. You can remove it from your clubs."
					: "That club isn't there any more. Search again.");
				return;
			}

			if (!reply.Ok)
			{
				ShowNote(ClubClient.Explain(reply));
				return;
			}

			ClubRaces.Club page = ClubRaces.ParseClub(reply.Body);
			if (page is null)
			{
				ShowNote(Unreadable);
				return;
			}

			await ShowClubAsync(page);
		}, ShowNote);
	}

	private async Task ShowClubAsync(ClubRaces.Club page)
	{
		// The club is recorded before its races are shown, so OnAppearing can show them again and
		// the toggle and race taps have a club to act on.
		club = page;

		ClubNameLabel.Text = page.Name;

		string where = string.Join(" · ", new[] { page.Area, page.Address }.Where(s => s.Length > 0));
		ClubWhereLabel.Text = where;
		ClubWhereLabel.IsVisible = where.Length > 0;

		ShowRaces(page);

		// Opening a saved club refreshes its saved name and area.
		if (FavouriteClubs.Contains(favourites, page.Code))
		{
			// Added is given the club's code again so the saved name and area are brought up to
			// date. A null result leaves the saved entry unchanged.
			List<FavouriteClubs.Saved> refreshed = FavouriteClubs.Added(favourites,
				new FavouriteClubs.Saved(page.Code, page.Name, page.Area));
			// A null result from Added is how a full list is reported, as in the toggle handler.
			if (refreshed != null)
			{
				SaveFavourites(refreshed);
			}
		}

		// Showing the club card hides the search card, and RefreshFavourites runs after that so
		// the favourites card is hidden too.
		FindCard.IsVisible = false;
		ClubCard.IsVisible = true;
		RacesCard.IsVisible = true;

		RefreshFavourites();
		ShowFavouriteButton();
		ShowNote("");

		// The page goes back to the top, without animation, so the club's name is in view.
		await Scroller.ScrollToAsync(0, 0, false);
	}

	/// <summary>
	/// Shows a club's races that can still be joined, and its earlier races behind the button.
	/// </summary>
	private void ShowRaces(ClubRaces.Club page)
	{
		WatchSystemConfig config = WatchSystemConfig.LoadFromPreferences();

		// Races already added, to not show again, including the club race set up on the watch.
		HashSet<string> joined = ClubRaces.JoinedIds(
			page.Code,
			FileManager.LoadUpcomingRaces(),
			config.IsFromClub ? config.ClubCode : "",
			config.IsFromClub ? config.ClubRaceId : "");

		// The whole list and the list without the races already added, to count those left out.
		var all = ClubRaces.ListRaces(page, DateTime.Today, false, null);
		// Races already added are left out of this list only; the list before it is unfiltered, so
		// the difference between the two counts the races left out.
		List<ClubRaces.RaceInfo> races = ClubRaces.ListRaces(page, DateTime.Today, false, joined);

		// The time-zone note is worked out for the day of the first race still to come, and falls
		// back to today when there is none or its date can't be read.
		DateTime now = races.Count > 0 && ClubRaces.TryDate(races[0].Date, out var day)
			? day
			: DateTime.Today;

		string note = ClubRaces.TimeZoneNote(page.TimeZone, now);
		ClubNoteLabel.Text = note;
		ClubNoteLabel.IsVisible = note.Length > 0;

		List<RaceRow> rows = races.Select(ToRow).ToList();
		BindableLayout.SetItemsSource(RaceList, rows);

		// The unfiltered and filtered lists are built with the same day and flag, so this
		// difference is never negative. For example, 5 races in all with 2 already added shows 3
		// rows and says 2 are not shown.
		int skipped = all.Count - races.Count;

		// Zero rows with some races left out means every race still to come was added already;
		// zero rows with none left out means the club lists none.
		NoRacesLabel.Text = skipped > 0
			? "You've already added all of this club's races to come."
			: "This club has no races to come on its page yet.";
		NoRacesLabel.IsVisible = rows.Count == 0;

		JoinedNoteLabel.Text = skipped == 1
			? "1 race you've already added is not shown."
			: $"{skipped} races you've already added are not shown.";
		// With no rows, the note above already explains that everything was added, so this line
		// shows only beside a list that still has rows.
		JoinedNoteLabel.IsVisible = skipped > 0 && rows.Count > 0;

		// The earlier races stay open if the panel was open when this came round again.
		bool earlierOpen = EarlierList.IsVisible;
		List<RaceRow> earlier = ClubRaces.ListRaces(page, DateTime.Today, true, joined)
			.Select(ToRow).ToList();

		BindableLayout.SetItemsSource(EarlierList, earlier);
		// An open panel with nothing in it is never left showing.
		EarlierList.IsVisible = earlierOpen && earlier.Count > 0;

		EarlierButton.Text = EarlierList.IsVisible
			? "Hide the earlier races"
			: earlier.Count == 1 ? "Show the earlier race" : $"Show the {earlier.Count} earlier races";
		EarlierButton.IsVisible = earlier.Count > 0;
	}

	private async void OnChooseAnotherClicked(object sender, EventArgs e)
	{
		// Clearing the club stops OnAppearing from reopening its races and makes the favourite and
		// race taps do nothing.
		club = null;

		ClubCard.IsVisible = false;
		RacesCard.IsVisible = false;
		FindCard.IsVisible = true;

		RefreshFavourites();

		try
		{
			await Scroller.ScrollToAsync(0, 0, false);
		}
		catch (Exception exception)
		{
			CrashLog.Record("Join a race", exception);
		}
	}

	private void OnEarlierClicked(object sender, EventArgs e)
	{
		EarlierList.IsVisible = !EarlierList.IsVisible;

		// The count is read back from the list the panel holds, so the button names the same
		// number that ShowRaces put there.
		int shown = (BindableLayout.GetItemsSource(EarlierList) as System.Collections.ICollection)?.Count ?? 0;
		EarlierButton.Text = EarlierList.IsVisible
			? "Hide the earlier races"
			: shown == 1 ? "Show the earlier race" : $"Show the {shown} earlier races";
	}

	private async void OnRaceTapped(object sender, EventArgs e)
	{
		// A race opens only while a club is chosen, and only when the tap came from inside a row
		// bound to a race.
		if (club is null || RowOf<RaceRow>(sender) is not { } row)
		{
			return;
		}

		try
		{
			await Navigation.PushAsync(new JoinRacePreviewPage(club, row.Info, startAfterJoining, this));
		}
		catch (Exception exception)
		{
			CrashLog.Record("Join a race", exception);
		}
	}

	/// <summary>
	/// Turns the busy flag on, runs <paramref name="step"/>, and turns it off again whether
	/// it worked or not - so a failed reply never leaves the buttons greyed out.
	/// </summary>
	private async Task RunAsync(string busyText, Func<Task> step, Action<string> problem)
	{
		// A second tap while a request is running is dropped, not queued.
		if (busy)
		{
			return;
		}

		SetBusy(busyText);

		try
		{
			await step();
		}
		catch (Exception exception) when (NetFailure.Unreachable(exception))
		{
			problem("Couldn't reach the yacht clubs' service. Check your internet connection and try again. Nothing has been changed.");
		}
		catch (Exception exception)
		{
			CrashLog.Record("Join a race", exception);
			problem("Something went wrong reading the club's list. " + exception.Message);
		}
		finally
		{
			// Clearing the busy state here runs after both success and failure, so the search
			// button and entry are enabled again either way.
			SetBusy(null);
		}
	}

	private void SetBusy(string text)
	{
		busy = text != null;
		BusyRow.IsVisible = busy;
		BusyLabel.Text = text ?? "";

		SearchButton.IsEnabled = !busy;
		SearchEntry.IsEnabled = !busy;
	}

	/// <summary>Shows a note to the sailor; an empty one clears it.</summary>
	private void ShowNote(string text)
	{
		NoteLabel.Text = text;
		NoteLabel.IsVisible = text.Length > 0;
	}

	/// <summary>Finds the row a tap started on by walking up from the tap to its own row.</summary>
	private static T RowOf<T>(object sender) where T : class
	{
		// The walk starts at the tapped control and climbs through its parents until one is bound
		// to a row of the wanted type. It returns null when the tap came from outside any such
		// row.
		for (Element element = sender as Element; element != null; element = element.Parent)
		{
			if (element.BindingContext is T row)
			{
				return row;
			}
		}

		return null;
	}

	/// <summary>
	/// One race as a row: its name, when it starts - and, for a regatta, the day it ends -
	/// and its course type, distance and boats entered, each shown only if it was sent.
	/// </summary>
	private static RaceRow ToRow(ClubRaces.RaceInfo r)
	{
		// A date or start time that can't be read is still shown, using whatever value the parse
		// leaves behind.
		ClubRaces.TryDate(r.Date, out DateTime date);
		ClubRaces.TryTime(r.StartTime, out TimeSpan time);

		string when = TimeFormat.WithDate(date + time);

		// A regatta runs over days, so the row says when it ends as well as when it starts.
		if (CourseTypes.IsRegatta(r.CourseType) && ClubRaces.LastDay(r) is { } last && last > date.Date)
		{
			when += " to " + last.ToString("ddd d MMM");
		}

		var details = new List<string>();

		if (r.CourseType.Length > 0)
		{
			details.Add(r.CourseType);
		}

		// A distance of zero or less is treated as not sent; 12.5 shows as "12.5 nm" and 10 shows
		// as "10 nm".
		if (r.DistanceNm > 0)
		{
			details.Add($"{r.DistanceNm:0.##} nm");
		}

		if (r.EntryCount > 0)
		{
			details.Add(r.EntryCount == 1 ? "1 boat entered" : $"{r.EntryCount} boats entered");
		}

		return new RaceRow(r, r.Name, when, string.Join(" · ", details));
	}
}
