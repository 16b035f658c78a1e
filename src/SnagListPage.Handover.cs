using System.Text.Json;
using Microsoft.Maui.Controls;
using Plugin.LocalNotification;

namespace SyneVan;

/// <summary>
/// Shared Snag List page — one XAML, mode-keyed via
/// <see cref="SnagListViewModel"/>.Mode.
/// </summary>
public partial class SnagListPage : ContentPage
{
	private readonly SnagListViewModel _vm;

	public SnagListPage() : this(SnagListViewModel.SnagListMode.Defects) { }

	public SnagListPage(SnagListViewModel.SnagListMode mode)
	{
		InitializeComponent();
		// The callbacks are wired before BindingContext is set, so the view model can request
		// close or hand-over as soon as it is bound.
		_vm = new SnagListViewModel(mode)
		{
			CloseRequested = async r => await OnModalClosedAsync(r),
			CompleteHandoverRequested = async filename => await CompleteHandoverAsync(filename)
		};
		BindingContext = _vm;
	}

	/// <summary>
	/// ▲ button on a row — moves that item one place up the list.
	/// </summary>
	private void OnMoveUpClicked(object? sender, EventArgs e)
	{
		if (sender is Button btn
			&& btn.BindingContext is SyneVan.Services.InspectionItem item)
			_vm.MoveUpCommand.Execute(item);
	}

	/// <summary>Down counterpart to <see cref="OnMoveUpClicked"/>.</summary>
	private void OnMoveDownClicked(object? sender, EventArgs e)
	{
		if (sender is Button btn
			&& btn.BindingContext is SyneVan.Services.InspectionItem item)
			_vm.MoveDownCommand.Execute(item);
	}

	/// <summary>
	/// Toggle-Done button on a row → ToggleDoneCommand.
	/// </summary>
	private void OnToggleDoneClicked(object? sender, EventArgs e)
	{
		// CanExecute is checked here because a Clicked handler bypasses the command's own enable
		// state, unlike a Command binding.
		if (sender is Button btn
			&& btn.BindingContext is SyneVan.Services.InspectionItem item
			&& _vm.ToggleDoneCommand.CanExecute(item))
			_vm.ToggleDoneCommand.Execute(item);
	}

	/// <summary>Edit row pencil → EditCommand.</summary>
	private void OnEditClicked(object? sender, EventArgs e)
	{
		if (sender is Button btn
			&& btn.BindingContext is SyneVan.Services.InspectionItem item)
			_vm.EditCommand.Execute(item);
	}

	protected override void OnDisappearing()
	{
		base.OnDisappearing();
		// Refresh the badge after this page leaves so the count
		// reflects anything added or completed during the session.
		PageNav.RefreshUnreadBadge();
	}

	/// <summary>
	/// Modal should close — either Save (Result != null) or Back
	/// (Result == null). Pop back to wherever this page was opened from,
	/// then, when the user saved, publish hand-over items and signal
	/// completion.
	/// </summary>
	private async Task OnModalClosedAsync(SnagListViewModel.ModalResult? result)
	{
		// The modal may have been opened outside a navigation stack; popping an empty stack would
		// throw, so the pop is skipped and the save result is still processed.
		if (Navigation.NavigationStack.Count > 0)
			await Navigation.PopAsync(animated: true);
		if (result != null)
		{
			// Only hand-over items are published to the recipient.
			// Publish failures are non-fatal (the local row is already saved).
			if (_vm.Mode == SnagListViewModel.SnagListMode.HandOver)
			{
				// Publishing is best-effort: any exception is logged and swallowed so
				// OnWhatToSnagCompleted below still runs after a save.
				try
				{
					var shipName = _vm.CurrentStateService.CurrentState?.OurShip?.Name ?? string.Empty;
					// Without a ship name there is no recipient to publish to, so an empty or
					// whitespace name skips the call rather than sending it.
					if (!string.IsNullOrWhiteSpace(shipName))
					{
						await DataService.Instance.PublishHandoverItemAsync(
							shipName,
							result.ItemNumber,
							result.Summary,
							result.DetailText,
							_vm.Author,
							_vm.PriorityCode,
							_vm.PhotoBase64,
							_vm.PhotoFilename);
					}
					else
					{
						System.Diagnostics.Debug.WriteLine(
							"[SnagListModal] ⏭ publish skipped — no ship name.");
					}
				}
				catch (Exception ex)
				{
					System.Diagnostics.Debug.WriteLine(
						$"[SnagListModal] ❌ Publish dispatch threw: {ex.Message}");
				}
			}
			// Runs for every mode on Save, hand-over or not; Back (null result) only pops the
			// page.
			OnWhatToSnagCompleted();
		}
	}

	/// <summary>
	/// Completes the hand-over letter: checks the saved file exists,
	/// confirms the receiving ship, then hands the file to
	/// HOLDeliveryService for archiving and notification.
	///
	/// Returns true on success, false on failure (caller stays put
	/// so the user can retry).
	/// </summary>
	private async Task<bool> CompleteHandoverAsync(string? filename)
	{
		// A null or empty filename means nothing was saved, so the user is told to add an item and
		// the caller stays on the page.
		if (string.IsNullOrEmpty(filename))
		{
			await DisplayAlert(
				"No items to include",
				"Snag List has no items — add at least one before completing hand-over-letter.",
				"OK");
			return false;
		}

		// The save flow should already have written the file; guard
		// against it having been removed in between.
		var rootDocs = FileSystem.AppDataDirectory;
		var path = Path.Combine(rootDocs, "Send", filename);
		// The file may have been removed between save and completion; returning false lets the
		// user retry instead of passing a missing path on.
		if (!File.Exists(path))
		{
			await DisplayAlert(
				"Save didn't complete",
				$"Saved HOL file not found at:\n  Send/{filename}\n\nTry completing again.",
				"OK");
			return false;
		}

		// HandoverSavedAsync handles its own alert on failure, so the
		// bool is returned as is.
		var csn = _vm.CurrentStateService?.CurrentState ?? new CurrentState();
		// Confirm the receiving ship before firing the HOL save.
		if (!await SyneVan.Pages.Settings.EnsurePartnerShipChosenAsync(
				Application.Current?.Windows.FirstOrDefault()?.Page))
			return false;
		// Delivery runs only after the partner ship is confirmed; cancelling that prompt returns
		// false without archiving anything.
		return await HOLDeliveryService.Instance.HandoverSavedAsync(
			csn,
			path,
			filename,
			Application.Current?.Windows.FirstOrDefault()?.Page);
	}
}
