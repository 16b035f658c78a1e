/*
 * Code-behind click handlers for a snag list page: row buttons read the snag from the tapped
 * control's BindingContext and forward it to the view model, while the add form is opened, checked
 * and hidden here. Every handler except OnAddClicked uses null-conditional calls, so it does
 * nothing while _viewModel is unset.
 */
using Microsoft.Maui;
using Microsoft.Maui.Graphics;

namespace SyneVan;

public partial class SnagListPage : ContentPage
{
    public SnagListPage()
    {
        InitializeComponent();
    }

    /// <summary>
    /// If the sender isn't bindable or its context isn't a Snag, MoveSnag receives null.
    /// </summary>
    void OnMoveSnagUpClicked(object? sender, EventArgs e) =>
        _viewModel?.MoveSnag((sender as BindableObject)?.BindingContext as Snag, -1);

    void OnMoveSnagDownClicked(object? sender, EventArgs e) =>
        _viewModel?.MoveSnag((sender as BindableObject)?.BindingContext as Snag, 1);

    /// <summary>
    /// The context is passed uncast, so the command gets whatever object the row is bound to.
    /// </summary>
    void OnDeleteSnagClicked(object? sender, EventArgs e) =>
        _viewModel?.DeleteSnagCommand.Execute((sender as BindableObject)?.BindingContext);

    void OnDoneEditingClicked(object? sender, EventArgs e) => _viewModel?.StopEditing();

    void OnShowAddFormClicked(object? sender, EventArgs e)
    {
        // Open the add form at the top, whichever snag was last scrolled
        // into view.
        PageScroll.ScrollToAsync(0, 0, false);
        AddSnagCard.IsVisible = true;
        NewDescriptionEntry.Focus();
    }

    void OnAddClicked(object? sender, EventArgs e)
    {
        // Null text becomes empty, so blank or whitespace-only input fails the check below.
        var description = NewDescriptionEntry.Text?.Trim() ?? "";
        if (string.IsNullOrWhiteSpace(description))
        {
            DisplayAlert("Snag", "Type what needs fixing first.", "OK");
            NewDescriptionEntry.Focus();
            return;
        }
        // SelectedIndex is -1 when no priority is picked, and the form stays visible after adding.
        _viewModel!.QuickAddHandler(description, NewPriorityPicker.SelectedIndex);
    }

    void OnCancelAddClicked(object? sender, EventArgs e)
    {
        HideAddForm();
    }

    /// <summary>
    /// Only hides the card; text and picker choice are kept for the next opening.
    /// </summary>
    void HideAddForm() => AddSnagCard.IsVisible = false;

    void OnFilterChanged(object? sender, EventArgs e) => _viewModel?.ApplyFilter();

    void OnToggleShowDoneClicked(object? sender, EventArgs e) => _viewModel?.ToggleShowDone();
}
