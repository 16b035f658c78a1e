/*
 * Builds, in code, the visual tree for one job row: an outer stack with an optional group title,
 * then a row stack wrapping a five-column grid of checkbox, text details, Assign, Move and a
 * compact Edit action. Nearly every piece of visible state is bound by property name to the item's
 * binding context, so the tree itself holds no job data. Taps, checkbox changes and button clicks
 * are routed to handlers on root. Styles and font sizes are looked up by key through FindResource,
 * checking root's resources before the application's, and a missing key quietly leaves the
 * control's default.
 */
using Microsoft.Maui;
using Microsoft.Maui.Controls;

namespace SyneVan;
public partial class RaceJobsPage
{
    private sealed partial class JobRowTemplate
    {
        internal object LoadDataTemplate()
        {
            // The outer stack is what the template returns; binding its margin to GroupGap lets
            // each item set its own spacing from the previous row.
            var groupStack = new VerticalStackLayout();
            groupStack.Spacing = 10.0;
            groupStack.SetBinding(View.MarginProperty, "GroupGap");

            var groupTitle = new Label();
            groupTitle.SetBinding(Label.TextProperty, "GroupTitle");
            // The title exists in every row but shows only when HasGroupTitle is true, so group
            // headers come from item data rather than from list grouping.
            groupTitle.SetBinding(VisualElement.IsVisibleProperty, "HasGroupTitle");
            ApplyStyle(groupTitle, "SectionHeader");
            // A dynamic resource keeps the colour following later changes to BrandAqua, whereas
            // ApplyStyle copies a style once at build time.
            groupTitle.SetDynamicResource(Label.TextColorProperty, "BrandAqua");
            groupTitle.Margin = new Thickness(4.0, 0.0, 0.0, 0.0);
            groupStack.Children.Add(groupTitle);

            var rowStack = new VerticalStackLayout();
            rowStack.Spacing = 6.0;
            // Opacity and highlight sit on rowStack, so they affect the grid and all its controls
            // but not the group title above.
            rowStack.SetBinding(VisualElement.OpacityProperty, "RowOpacity");
            rowStack.SetBinding(VisualElement.BackgroundColorProperty, "RowHighlightBg");

            var grid = new Grid();
            // Column 0 holds the checkbox, 1 the text (star width takes the remaining space, so
            // long text wraps there), 2 Assign, 3 Move, 4 Edit.
            grid.ColumnDefinitions = new ColumnDefinitionCollection(
                new ColumnDefinition(GridLength.Auto),
                new ColumnDefinition(GridLength.Star),
                new ColumnDefinition(GridLength.Auto),
                new ColumnDefinition(GridLength.Auto),
                new ColumnDefinition(GridLength.Auto));
            grid.ColumnSpacing = 8.0;

            var tapGestureRecognizer = new TapGestureRecognizer();
            tapGestureRecognizer.Tapped += root.OnRowTapped;
            grid.GestureRecognizers.Add(tapGestureRecognizer);

            var checkBox = new CheckBox();
            Grid.SetColumn(checkBox, 0);
            checkBox.SetBinding(CheckBox.IsCheckedProperty, "IsDone");
            checkBox.SetBinding(VisualElement.IsEnabledProperty, "CanTick");
            // CheckedChanged fires whenever IsChecked changes, including when the IsDone binding
            // pushes a value, not only on user taps.
            checkBox.CheckedChanged += root.OnToggleChanged;
            checkBox.VerticalOptions = LayoutOptions.Center;
            grid.Children.Add(checkBox);

            var textStack = new VerticalStackLayout();
            Grid.SetColumn(textStack, 1);
            textStack.Spacing = 0.0;
            textStack.VerticalOptions = LayoutOptions.Center;

            var textLabel = new Label();
            textLabel.SetBinding(Label.TextProperty, "Text");
            // Decorations come from the item, so any strike-through is decided by the data rather
            // than by the template.
            textLabel.SetBinding(Label.TextDecorationsProperty, "TextDecorationsValue");
            textLabel.LineBreakMode = LineBreakMode.WordWrap;
            textStack.Children.Add(textLabel);

            var addedByLabel = new Label();
            addedByLabel.SetBinding(Label.TextProperty, "AddedByText");
            addedByLabel.SetBinding(VisualElement.IsVisibleProperty, "HasAddedBy");
            ApplyFontSize(addedByLabel, Label.FontSizeProperty, "FontSizeMicro");
            addedByLabel.SetDynamicResource(Label.TextColorProperty, "BrandMuted");
            textStack.Children.Add(addedByLabel);

            var doneByLabel = new Label();
            doneByLabel.SetBinding(Label.TextProperty, "DoneByText");
            doneByLabel.SetBinding(VisualElement.IsVisibleProperty, "HasDoneBy");
            ApplyFontSize(doneByLabel, Label.FontSizeProperty, "FontSizeMicro");
            doneByLabel.SetDynamicResource(Label.TextColorProperty, "BrandMuted");
            textStack.Children.Add(doneByLabel);

            var recurringLabel = new Label();
            // The caption text is fixed; only its visibility depends on the item.
            recurringLabel.Text = "RECURRING";
            recurringLabel.SetBinding(VisualElement.IsVisibleProperty, "IsRecurring");
            ApplyStyle(recurringLabel, "Caption");
            ApplyFontSize(recurringLabel, Label.FontSizeProperty, "FontSizeMicro");
            recurringLabel.SetDynamicResource(Label.TextColorProperty, "BrandAmber");
            textStack.Children.Add(recurringLabel);

            grid.Children.Add(textStack);

            var assignButton = new Button();
            Grid.SetColumn(assignButton, 2);
            assignButton.Text = "Assign";
            assignButton.SetBinding(VisualElement.IsVisibleProperty, "CanAssignAndEdit");
            // Assign and the Edit action share OnEditClicked; only the sender tells them apart.
            assignButton.Clicked += root.OnEditClicked;
            assignButton.VerticalOptions = LayoutOptions.Center;
            ApplyStyle(assignButton, "SecondaryButton");
            // Both the Background brush and BackgroundColor are bound; when the brush is non-null
            // MAUI draws it in preference to the colour.
            assignButton.SetBinding(VisualElement.BackgroundProperty, "AssignButtonBrush");
            assignButton.SetBinding(VisualElement.BackgroundColorProperty, "AssignButtonBg");
            assignButton.SetBinding(Button.TextColorProperty, "AssignButtonTextColor");
            assignButton.Padding = new Thickness(8.0, 2.0);
            ApplyFontSize(assignButton, Button.FontSizeProperty, "FontSizeMicro");
            // Explicit local values such as these height and padding settings take precedence over
            // matching setters in SecondaryButton.
            assignButton.HeightRequest = 30.0;
            assignButton.MinimumHeightRequest = 30.0;
            SemanticProperties.SetHint(assignButton, "Choose who's assigned to this job");
            grid.Children.Add(assignButton);

            var moveButton = new Button();
            Grid.SetColumn(moveButton, 3);
            // The text is bound because one button both picks a job up and drops the picked-up
            // job, as the hint describes.
            moveButton.SetBinding(Button.TextProperty, "MoveButtonText");
            moveButton.SetBinding(VisualElement.IsVisibleProperty, "CanReorder");
            moveButton.Clicked += root.OnMoveClicked;
            moveButton.VerticalOptions = LayoutOptions.Center;
            ApplyStyle(moveButton, "SecondaryButton");
            moveButton.SetBinding(VisualElement.BackgroundProperty, "MoveButtonBrush");
            moveButton.SetBinding(VisualElement.BackgroundColorProperty, "MoveButtonBg");
            moveButton.Padding = new Thickness(8.0, 2.0);
            ApplyFontSize(moveButton, Button.FontSizeProperty, "FontSizeMicro");
            moveButton.HeightRequest = 30.0;
            moveButton.MinimumHeightRequest = 30.0;
            SemanticProperties.SetHint(moveButton, "Pick this job up, or drop the picked-up job here");
            grid.Children.Add(moveButton);

            var actionButton = new ActionButton();
            // Kind and Compact are set once rather than bound, since they are the same for every
            // row.
            actionButton.SetValue(ActionButton.KindProperty, ActionButton.ActionKind.Edit);
            Grid.SetColumn(actionButton, 4);
            actionButton.Clicked += root.OnEditClicked;
            actionButton.SetValue(ActionButton.CompactProperty, true);
            actionButton.SetBinding(VisualElement.IsVisibleProperty, "CanEdit");
            grid.Children.Add(actionButton);

            rowStack.Children.Add(grid);
            groupStack.Children.Add(rowStack);
            return groupStack;
        }

        /// <summary>
        /// Does nothing when the key is absent or holds something other than a Style.
        /// </summary>
        private void ApplyStyle(VisualElement element, string key)
        {
            if (FindResource(key) is Style style)
                element.Style = style;
        }

        /// <summary>
        /// The resource must be a boxed double; an int or string stored under the key fails the
        /// pattern and the size is left unchanged.
        /// </summary>
        private void ApplyFontSize(BindableObject target, BindableProperty property, string key)
        {
            if (FindResource(key) is double size)
                target.SetValue(property, size);
        }

        /// <summary>
        /// Page resources are searched first so they override application ones; returns null when
        /// neither has the key or Application.Current is null, which the == true comparison
        /// handles.
        /// </summary>
        private object? FindResource(string key)
        {
            if (root.Resources.TryGetValue(key, out var value))
                return value;
            if (Application.Current?.Resources.TryGetValue(key, out value) == true)
                return value;
            return null;
        }
    }
}
