/*
 * Holds the row models behind the race calendar's upcoming and past lists, plus the tap handler
 * for a past race's links. Each Has flag is recomputed on every read from its summary or link
 * string, so an empty or whitespace-only value counts as absent. The handler takes the row from
 * the tapped sender, chooses the link from the tap's parameter, validates it and passes it to the
 * system launcher.
 */
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Controls;

namespace SyneVan;

public partial class RaceCalendarPage : ContentPage
{
	private class UpcomingRow
	{
		public Guid Id { get; set; }
		public View DateBadge { get; set; } = null!;
		public bool HasWhere => !string.IsNullOrWhiteSpace(WhereSummary);
		public bool HasClub => !string.IsNullOrWhiteSpace(ClubSummary);
		public bool HasStarts => !string.IsNullOrWhiteSpace(StartsSummary);
		public DateTime SortDate { get; set; }
		public bool FromArchive { get; set; }
		/// <summary>
		/// IsPlanned is just the inverse of FromArchive, so a row is never both planned and
		/// archived.
		/// </summary>
		public bool IsPlanned => !FromArchive;
		public string Name { get; set; } = "";
		public string StartSummary { get; set; } = "";
		public string WhereSummary { get; set; } = "";
		public string WhenSummary { get; set; } = "";
		public string AvailabilitySummary { get; set; } = "";
		public string ClubSummary { get; set; } = "";
		public string StartsSummary { get; set; } = "";
	}

	private class PastRaceRow
	{
		public Guid Id { get; set; }
		public bool HasResult => !string.IsNullOrWhiteSpace(ResultSummary);
		public bool HasHelm => !string.IsNullOrWhiteSpace(HelmSummary);
		public bool HasPings => !string.IsNullOrWhiteSpace(PingSummary);
		public bool HasRoles => !string.IsNullOrWhiteSpace(RolesSummary);
		public bool HasReview => !string.IsNullOrWhiteSpace(RaceReview);
		public bool HasResultsLink => !string.IsNullOrWhiteSpace(ResultsLink);
		public bool HasNewsLink => !string.IsNullOrWhiteSpace(NewsLink);
		public string Name { get; set; } = "";
		public string WhenSummary { get; set; } = "";
		public string CrewSummary { get; set; } = "";
		public string ResultSummary { get; set; } = "";
		public string HelmSummary { get; set; } = "";
		public string PingSummary { get; set; } = "";
		public string RolesSummary { get; set; } = "";
		public string RaceReview { get; set; } = "";
		public string ResultsLink { get; set; } = "";
		public string NewsLink { get; set; } = "";
	}

	/// <summary>Opens a past race's results link, or its news link when the tap's parameter is "News".</summary>
	private async void HandleLinkTapped(object? sender, EventArgs e)
	{
		var row = FindRow(sender);
		// The parameter is compared ignoring case, so "news" also picks NewsLink. Any other
		// parameter, or none, picks ResultsLink. A null row yields a null link, which leads to the
		// alert below.
		var link = string.Equals((e as TappedEventArgs)?.Parameter as string, "News", StringComparison.OrdinalIgnoreCase)
			? row?.NewsLink
			: row?.ResultsLink;
		// Only absolute URIs pass. A relative text such as "results.html" fails TryCreate and
		// shows the alert instead of reaching the launcher.
		if (string.IsNullOrWhiteSpace(link) || !Uri.TryCreate(link, UriKind.Absolute, out var uri))
		{
			await Dialogs.ShowAlert(this, "Bad link", "That link is missing or invalid.", "OK");
			return;
		}
		// The handler is async void, so an exception thrown here would escape to the UI thread.
		// Catching it turns a failed launch into an alert.
		try
		{
			await Launcher.Default.OpenAsync(uri);
		}
		catch (Exception ex)
		{
			await Dialogs.ShowAlert(this, "Couldn't open", ex.Message, "OK");
		}
	}
}
