/*
 * Builds the item template that shows a snag row in edit mode: a two-column grid with a styled
 * card in the wide column, holding a description box, a priority picker and Save, Cancel and
 * Delete buttons. The controls bind two-way to EditDescription and EditPriorityIndex on the row's
 * bound item, and the card's opacity follows RowOpacity. The buttons hand clicks to the page's own
 * edit handlers.
 */
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Controls.Shapes;
using Microsoft.Maui.Devices;
using Microsoft.Maui.Graphics;
using Microsoft.Maui.Layouts;
using Microsoft.Maui.Platform;

namespace SyneVan;

public partial class SnagListPage : ContentPage
{
    private DataTemplate CreateSnagEditTemplate()
    {
        // The factory runs for each row that is created, so every row gets its own controls, and
        // bindings resolve against that row's item.
        return new DataTemplate(() =>
        {
            // Nothing is placed in the Auto column here, so it takes no width and the card in
            // column 1 fills the row.
            var rowGrid = new Grid
            {
                Padding = new Thickness(0, 0, 0, 8),
                ColumnDefinitions =
                {
                    new ColumnDefinition(GridLength.Auto),
                    new ColumnDefinition(GridLength.Star)
                },
                ColumnSpacing = 6
            };

            var card = new Frame();
            Grid.SetColumn(card, 1);
            // Page resources are checked first, then application resources. If neither has a Card
            // entry, the frame keeps its default look.
            if (Resources.TryGetValue("Card", out var cardStyle)
                || (Application.Current?.Resources.TryGetValue("Card", out cardStyle) ?? false))
            {
                card.Style = cardStyle as Style;
            }
            card.SetBinding(VisualElement.OpacityProperty, new Binding("RowOpacity"));

            var editStack = new VerticalStackLayout { Spacing = 8 };

            var descriptionEntry = new Entry();
            descriptionEntry.SetBinding(Entry.TextProperty, new Binding("EditDescription", BindingMode.TwoWay));
            descriptionEntry.SetValue(AutoCapitalize.SentenceProperty, true);
            editStack.Children.Add(descriptionEntry);

            var priorityGrid = new Grid();
            var priorityPicker = new Picker();
            // The index follows the order the items are added, so EditPriorityIndex 0 is High, 1
            // is Medium and 2 is Low.
            priorityPicker.SetBinding(Picker.SelectedIndexProperty, new Binding("EditPriorityIndex", BindingMode.TwoWay));
            priorityPicker.Items.Add("High");
            priorityPicker.Items.Add("Medium");
            priorityPicker.Items.Add("Low");
            priorityGrid.Children.Add(priorityPicker);
            // The caret is added after the picker in the same cell, so it draws on top of it.
            priorityGrid.Children.Add(new PickerCaret());
            editStack.Children.Add(priorityGrid);

            var buttonGrid = new Grid
            {
                ColumnDefinitions =
                {
                    new ColumnDefinition(GridLength.Star),
                    new ColumnDefinition(GridLength.Star),
                    new ColumnDefinition(GridLength.Star)
                },
                ColumnSpacing = 8
            };

            var saveButton = new ActionButton();
            saveButton.SetValue(ActionButton.KindProperty, ActionButton.ActionKind.Save);
            Grid.SetColumn(saveButton, 0);
            // Every row's buttons share the same page handlers, so the clicked button arrives as
            // sender.
            saveButton.Clicked += OnSaveEditClicked;
            saveButton.SetValue(ActionButton.CompactProperty, true);
            buttonGrid.Children.Add(saveButton);

            var cancelButton = new ActionButton();
            cancelButton.SetValue(ActionButton.KindProperty, ActionButton.ActionKind.Cancel);
            Grid.SetColumn(cancelButton, 1);
            cancelButton.Clicked += OnCancelEditClicked;
            cancelButton.SetValue(ActionButton.CompactProperty, true);
            buttonGrid.Children.Add(cancelButton);

            var deleteButton = new ActionButton();
            deleteButton.SetValue(ActionButton.KindProperty, ActionButton.ActionKind.Delete);
            Grid.SetColumn(deleteButton, 2);
            deleteButton.Clicked += OnDeleteClicked;
            deleteButton.SetValue(ActionButton.CompactProperty, true);
            buttonGrid.Children.Add(deleteButton);

            editStack.Children.Add(buttonGrid);

            card.Content = editStack;
            rowGrid.Children.Add(card);
            return rowGrid;
        });
    }
}
