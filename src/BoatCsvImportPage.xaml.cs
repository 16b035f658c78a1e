/*
 * Loads a boat list from a CSV or .xlsx/.xlsm file, lets the user map each column to a boat field,
 * previews the outcome, and then makes the file the race entry list. Picking a file parses it into
 * headers and rows and builds one auto-detected picker per column. Every picker change re-plans
 * against the stored competitors to refresh the counts and skip reasons. Apply reloads the
 * competitors, plans again, clears every boat's race flag, applies the plan, saves, and then runs
 * class banding. The header, row, picker and competitor lists are shared across these steps.
 */
namespace SyneVan;

public partial class BoatCsvImportPage : ContentPage
{
    List<string> headers = [];
    List<List<string>> rows = [];
    // One picker per CSV column.
    readonly List<Picker> columnPickers = [];
    /// <summary>
    /// Labels are kept in AllFields order, so a picker's SelectedIndex maps straight back to an
    /// AllFields entry in CurrentMapping.
    /// </summary>
    readonly List<string> fieldLabels =
        BoatCsvImport.AllFields.Select(BoatCsvImport.Label).ToList();

    /// <summary>
    /// Loaded each time the page appears and used for the live preview; Apply reloads it so the
    /// plan matches what is saved at that moment.
    /// </summary>
    List<Competitor> existing = [];

    public BoatCsvImportPage()
    {
        InitializeComponent();
    }

    protected override void OnAppearing()
    {
        base.OnAppearing();
        existing = FileManager.LoadCompetitors();
    }

    async void OnPickFileClicked(object? sender, EventArgs e)
    {
        try
        {
            var pick = await FilePicker.Default.PickAsync(new PickOptions
            {
                PickerTitle = "Pick a CSV or Excel file of boats",
            });
            if (pick == null) return;

            // A null file name gives an empty extension. Any extension other than the Excel ones
            // is read as CSV text.
            var ext = Path.GetExtension(pick.FileName ?? "").ToLowerInvariant();

            if (ext == ".xls")
            {
                await Dialogs.ShowAlert(this, "Old Excel format",
                    "Pre-2007 .xls files aren't supported. Open it in Excel and Save As .xlsx, then try again.", "OK");
                return;
            }

            List<string> hdrs;
            List<List<string>> rws;

            if (ext == ".xlsx" || ext == ".xlsm")
            {
                var ms = new MemoryStream();
                await using (var s = await pick.OpenReadAsync()) await s.CopyToAsync(ms);
                // CopyToAsync leaves the position at the end, so the buffer is rewound before the
                // sheet is read from it.
                ms.Position = 0;
                (hdrs, rws) = BoatCsvImport.FromRawRows(XlsxReader.ReadFirstSheet(ms));
            }
            else
            {
                string content;
                await using (var stream = await pick.OpenReadAsync())
                using (var reader = new StreamReader(stream))
                    content = await reader.ReadToEndAsync();
                (hdrs, rws) = BoatCsvImport.Parse(content);
            }

            // The page's header and row fields change only after both checks pass, so a rejected
            // file leaves the previous file and mapping in place.
            if (hdrs.Count == 0)
            {
                await Dialogs.ShowAlert(this, "Empty file", "The file has no header row.", "OK");
                return;
            }
            if (rws.Count == 0)
            {
                await Dialogs.ShowAlert(this, "No rows", "The file has a header but no boats below it.", "OK");
                return;
            }

            headers = hdrs;
            rows = rws;

            FileLabel.Text = $"{pick.FileName} — {hdrs.Count} columns, {rws.Count} rows";
            BuildMappingGrid();
            MappingCard.IsVisible = true;
            ActionCard.IsVisible = true;
            UpdatePreview();
        }
        catch (Exception ex)
        {
            await Dialogs.ShowAlert(this, "Couldn't read file", ex.Message, "OK");
        }
    }

    void BuildMappingGrid()
    {
        MappingGrid.Clear();
        MappingGrid.RowDefinitions.Clear();
        MappingGrid.ColumnDefinitions.Clear();
        columnPickers.Clear();

        // Two columns: an auto-width column for the column letter and a star column for the
        // picker, which takes the remaining width.
        MappingGrid.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Auto));
        MappingGrid.ColumnDefinitions.Add(new ColumnDefinition(new GridLength(1, GridUnitType.Star)));

        var auto = BoatCsvImport.AutoDetect(headers);

        for (var i = 0; i < headers.Count; i++)
        {
            MappingGrid.RowDefinitions.Add(new RowDefinition(GridLength.Auto));

            var labelCell = new Label
            {
                Text = ColumnLetter(i),
                FontFamily = "OpenSansSemibold",
                FontSize = AppFonts.Size("FontSizeCaption"),
                VerticalOptions = LayoutOptions.Center
            };
            MappingGrid.Add(labelCell, 0, i);

            // The detected field's enum value is used directly as the index. It selects the right
            // label only while the enum values line up with the AllFields order. The handler is
            // attached after the initial selection.
            var picker = new Picker { ItemsSource = fieldLabels, SelectedIndex = (int)auto[i] };
            picker.SelectedIndexChanged += (_, _) => UpdatePreview();
            MappingGrid.Add(PickerCaret.Wrap(picker), 1, i);
            columnPickers.Add(picker);
        }
    }

    /// <summary>
    /// Bijective base-26 column naming: 0 gives A, 25 gives Z, 26 gives AA. For 27: 27 % 26 = 1
    /// gives B, then n = 27 / 26 - 1 = 0 gives A, so the result is "AB".
    /// </summary>
    static string ColumnLetter(int index)
    {
        var s = "";
        for (var n = index; n >= 0; n = n / 26 - 1)
            s = ((char)('A' + n % 26)) + s;
        return s;
    }

    List<BoatCsvImport.Field> CurrentMapping() =>
        columnPickers.Select(p =>
            p.SelectedIndex >= 0 ? BoatCsvImport.AllFields[p.SelectedIndex] : BoatCsvImport.Field.Skip).ToList();

    void UpdatePreview()
    {
        // Returns early until a file with rows has been loaded.
        if (rows.Count == 0) return;

        var map = CurrentMapping();
        var plans = BoatCsvImport.Plan(existing, rows, map);
        var summary = BoatCsvImport.Summarise(plans);

        var hasSail = map.Contains(BoatCsvImport.Field.SailNumber);
        var note = hasSail
            ? "Matched by sail number; unmatched rows with a boat name are added."
            : "No column mapped to sail number — every row will be added as a new boat.";

        PreviewLabel.Text = $"{summary.Added} added · {summary.Updated} updated · {summary.Skipped} skipped\n{note}";

        // Up to 5 reasons worth surfacing.
        var reasons = plans.Where(p => p.Outcome == BoatCsvImport.RowOutcome.Skip && p.SkipReason != null)
            .Select(p => $"Row {p.RowIndex + 1}: {p.SkipReason}")
            .Take(5)
            .ToList();
        if (reasons.Count > 0)
        {
            SkipReasonsLabel.Text = string.Join("\n", reasons);
            SkipReasonsLabel.IsVisible = true;
        }
        else
        {
            SkipReasonsLabel.IsVisible = false;
        }

        // Import is offered only when at least one row would be added or updated.
        ApplyButton.IsEnabled = summary.Added + summary.Updated > 0;
    }

    async void OnApplyClicked(object? sender, EventArgs e)
    {
        // The plan is rebuilt from freshly loaded competitors rather than reusing the preview's
        // plan.
        existing = FileManager.LoadCompetitors();
        var map = CurrentMapping();
        var plans = BoatCsvImport.Plan(existing, rows, map);
        var summary = BoatCsvImport.Summarise(plans);

        if (summary.Added + summary.Updated == 0)
        {
            await Dialogs.ShowAlert(this, "Nothing to import",
                "No rows would be added or updated with the current mapping.", "OK");
            return;
        }

        // The CSV is the entry list — the earlier race's boats don't
        // carry over automatically. Every existing boat's InThisRace
        // resets here and Apply sets it back for the file's entrants;
        // boats left out of the race also lose IsMain.
        var ok = await Dialogs.ShowAlert(this, "Import boats?",
            $"{summary.Added} new boats, {summary.Updated} existing boats updated. " +
            "This becomes the race entry list, replacing the current one.",
            "Import", "Cancel");
        if (!ok) return;

        // All race flags are cleared before Apply so that only boats in the file end up flagged.
        // IsMain is cleared afterwards, once Apply has set InThisRace for the file's entrants.
        foreach (var c in existing)
            c.InThisRace = false;
        var result = BoatCsvImport.Apply(existing, plans);
        foreach (var c in existing)
            if (!c.InThisRace)
                c.IsMain = false;
        FileManager.SaveCompetitors(existing);

        // Classes just got replaced — assign any boat the file left
        // unclassified per the stored rules.
        var banding = ClassBandApply.ApplyToRace(FileManager.LoadClassBands(), null, true);
        var inRace = existing.Count(c => c.InThisRace);
        var bandNote = banding.Assigned > 0 ? $" {banding.Assigned} auto-classed." : "";
        await Dialogs.ShowAlert(this, "Import complete",
            $"Added {result.Added}, updated {result.Updated}, skipped {result.Skipped}. " +
            $"Entry list replaced — {inRace} boat{(inRace == 1 ? "" : "s")} now in this race.{bandNote}",
            "OK");
        // Returns to the previous page once the summary is dismissed.
        await Navigation.PopAsync();
    }
}
