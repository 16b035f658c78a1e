
/*
 * Builds, in code, the item template for the pattern list: each item gets a framed card with a
 * vertical stack of labels bound to the item's Code, Author, Summary and Cadence, followed by a
 * row of three compact action buttons. Styles and the title font size are looked up first in the
 * page's resources, then in the application's. Several visibility bindings read boolean flags from
 * the bound item. Every card's buttons raise the same three page handlers.
 */
namespace SyneVan;

/// <summary>
/// Lists custom patterns as cards showing code, author, summary and cadence,
/// with copy, edit and delete actions.
/// </summary>
public partial class CustomPatternsPage : ContentPage
{

    /// <summary>
    /// Page resources win over application resources; returns null when neither has the key or
    /// there is no current application.
    /// </summary>
    private object? FindResource(string key)
    {
        if (Resources.TryGetValue(key, out var value))
            return value;
        // The comparison with true turns a null from a missing Application.Current into false, so
        // the result falls back to null.
        return Application.Current?.Resources.TryGetValue(key, out value) == true ? value : null;
    }

    /// <summary>
    /// The factory runs for each realized item, so each card gets its own controls and its own
    /// handler subscriptions.
    /// </summary>
    private DataTemplate BuildPatternTemplate() => new(() =>
    {
        var card = new Frame
        {
            Style = (Style?)FindResource("Card"),
            Padding = new Thickness(12)
        };

        var body = new VerticalStackLayout { Spacing = 6 };

        var code = new Label
        {
            FontSize = (double)FindResource("FontSizeTitle")!,
            FontFamily = "OpenSansSemibold"
        };
        code.SetBinding(Label.TextProperty, "Code");
        // A dynamic resource rather than a one-time lookup, so the colour follows later changes to
        // BrandTeal.
        code.SetDynamicResource(Label.TextColorProperty, "BrandTeal");
        body.Children.Add(code);

        var author = new Label { Style = (Style?)FindResource("Caption") };
        author.SetBinding(Label.TextProperty, "Author");
        author.SetBinding(VisualElement.IsVisibleProperty, "HasAuthor");
        body.Children.Add(author);

        var summary = new Label
        {
            Style = (Style?)FindResource("Caption"),
            LineBreakMode = LineBreakMode.WordWrap
        };
        summary.SetBinding(Label.TextProperty, "Summary");
        body.Children.Add(summary);

        var cadence = new Label { Style = (Style?)FindResource("Caption") };
        cadence.SetBinding(Label.TextProperty, "Cadence");
        cadence.SetBinding(VisualElement.IsVisibleProperty, "HasCadence");
        body.Children.Add(cadence);

        var actions = new HorizontalStackLayout
        {
            Spacing = 10,
            Margin = new Thickness(0, 4, 0, 0)
        };
        // A hidden row hides all three buttons. A button shows only when both CanEdit and its own
        // flag are true: with CanEdit true, CanCopy false and CanModify true, only edit and delete
        // appear.
        actions.SetBinding(VisualElement.IsVisibleProperty, "CanEdit");

        var copy = new ActionButton();
        copy.SetValue(ActionButton.KindProperty, ActionButton.ActionKind.Save);
        copy.Clicked += OnCopyClicked;
        copy.SetValue(ActionButton.CompactProperty, true);
        copy.SetBinding(VisualElement.IsVisibleProperty, "CanCopy");
        actions.Children.Add(copy);

        var edit = new ActionButton();
        edit.SetValue(ActionButton.KindProperty, ActionButton.ActionKind.Edit);
        edit.Clicked += OnEditClicked;
        edit.SetValue(ActionButton.CompactProperty, true);
        edit.SetBinding(VisualElement.IsVisibleProperty, "CanModify");
        actions.Children.Add(edit);

        var delete = new ActionButton();
        delete.SetValue(ActionButton.KindProperty, ActionButton.ActionKind.Delete);
        delete.Clicked += OnDeleteClicked;
        delete.SetValue(ActionButton.CompactProperty, true);
        delete.SetBinding(VisualElement.IsVisibleProperty, "CanModify");
        actions.Children.Add(delete);

        body.Children.Add(actions);
        card.Content = body;
        return card;
    });
}
