namespace SyneVan;

/// <summary>
/// Picks each list's item template by the row's mode: Edit and Assign rows get
/// their own templates when set, everything else the view template.
/// </summary>
public sealed class RowModeTemplateSelector : DataTemplateSelector
{
    public DataTemplate ViewTemplate { get; set; } = null!;
    public DataTemplate? EditTemplate { get; set; }
    public DataTemplate? AssignTemplate { get; set; }

    protected override DataTemplate OnSelectTemplate(object item, BindableObject container)
    {
        // A missing ViewTemplate fails on the first row rather than returning null to the list.
        var view = ViewTemplate ?? throw new InvalidOperationException("RowModeTemplateSelector needs a ViewTemplate.");
        if (item is not IRowMode row) return view;
        // Edit is checked before Assign, so a row flagged as both gets the edit template.
        if (row.IsEditing) return EditTemplate ?? view;
        if (row.IsAssigning) return AssignTemplate ?? view;
        return view;
    }
}
