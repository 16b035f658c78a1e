/*
 * Imports race jobs from a CSV file the user picks and saves them either to the local database or
 * to the cloud. OnImportClicked drives the flow: pick a file, choose a destination, read the text,
 * ask which columns to keep on iOS, then pass the text to the Supabase service for parsing. The
 * column choice reaches the parser only through the static RaceJobImport.SelectedColumns, so it
 * must be set before ImportJobsFromCsvAsync runs. GetColumnMappings shows a checklist modal built
 * in code and hands the user's answer back through a TaskCompletionSource.
 */
using Shared.Models;
using Shared.Services;
using System.ComponentModel;

namespace SyneVan;

public partial class RaceJobsPage : ContentPage
{
    /// <summary>
    /// Injected context used by the offline save path; the two services below are created for each
    /// page instance.
    /// </summary>
    private readonly AppDbContext _dbContext;
    private readonly SupabaseService _supabaseService = new();
    private readonly Shared.Services.AuthService _authService = new();

    public RaceJobsPage(AppDbContext dbContext)
    {
        _dbContext = dbContext;
        InitializeComponent();
    }

    /// <summary>
    /// One CSV header column, shown as a checkbox row. IsSelected raises PropertyChanged, so the
    /// Select All and Clear Selection buttons update the checkboxes already bound to it.
    /// </summary>
    private class ColumnMapping : INotifyPropertyChanged
    {
        private bool _isSelected;

        public event PropertyChangedEventHandler? PropertyChanged;

        public string Name { get; set; }

        public bool IsSelected
        {
            get => _isSelected;
            set
            {
                // Skipping an equal value avoids raising a change event when the two-way checkbox
                // binding writes back the value it just read.
                if (_isSelected == value) return;
                _isSelected = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsSelected)));
            }
        }
    }

    private async void OnImportClicked(object sender, EventArgs e)
    {
        var button = (Button)sender;
        // Disabled while picking and parsing run, so a second tap cannot start a parallel import.
        // The finally block restores it on every exit from the try, including the early returns.
        button.IsEnabled = false;
        button.Text = "Loading...";

        List<RaceJob> newJobs;
        bool saveOffline;
        // Read once; it decides whether the column dialog is shown.
        bool isIOS = DeviceInfo.Platform == DevicePlatform.iOS;

        try
        {
            var customFileType = new FilePickerFileType(
                new Dictionary<DevicePlatform, IEnumerable<string>>
                {
                    { DevicePlatform.Android, new[] { "text/*", "text/csv", "text/comma-separated-values", "application/vnd.ms-excel" } },
                    { DevicePlatform.iOS, new[] { "public.comma-separated-values-text", "public.plain-text" } },
                    { DevicePlatform.WinUI, new[] { ".csv" } }
                });

            var result = await FilePicker.Default.PickAsync(new PickOptions
            {
                PickerTitle = "Select a CSV Race File",
                FileTypes = customFileType
            });

            // Null means the picker was dismissed, and the method ends quietly.
            if (result == null) return;

            // Ask for destination
            var choice = await DisplayActionSheet("Where should this import go?", "Cancel", null, "Online (Cloud)", "Offline (Local Only)");
            // The action sheet returns the cancel text, or null when dismissed, and both end the
            // import.
            if (choice == null || choice == "Cancel") return;
            saveOffline = choice.Contains("Offline");

            string csvContent;
            using (var stream = await result.OpenReadAsync())
            using (var reader = new StreamReader(stream))
            {
                csvContent = await reader.ReadToEndAsync();
            }

            // Cleared before the column dialog so a list from an earlier import cannot reach this
            // parse.
            RaceJobImport.SelectedColumns = null;
            List<ColumnMapping> userMappings = null;

            // Only iOS shows the column picker. On other platforms SelectedColumns stays null
            // during parsing.
            if (isIOS)
            {
                userMappings = await GetColumnMappings(csvContent);
                // Null comes from Cancel, a swiped-away sheet, a refused fallback or a blank
                // header line, and each of these ends the import.
                if (userMappings == null) return;

                // Limit the import to the columns the user picked
                if (userMappings.Any(x => x.IsSelected))
                {
                    var selectedColumns = userMappings.Where(x => x.IsSelected).Select(x => x.Name).ToList();
                    // SelectedColumns is static and shared between imports. It is cleared at the
                    // start of each import and after an import completes.
                    RaceJobImport.SelectedColumns = selectedColumns;
                }
            }

            newJobs = await _supabaseService.ImportJobsFromCsvAsync(csvContent);
        }
        catch (Exception ex)
        {
            await DisplayAlert("File Error", $"Could not open the file: {ex.Message}", "OK");
            return;
        }
        finally
        {
            button.IsEnabled = true;
            button.Text = "Import";
        }

        // Reached only after the try succeeded, because the catch returns, so newJobs is always
        // assigned here.
        if (newJobs.Count == 0)
        {
            await DisplayAlert("Import Result", "No new jobs were added — the file may be empty, headerless, or all jobs already exist.", "OK");
            return;
        }

        // Nothing has been saved yet, so Cancel here discards the parsed jobs.
        bool confirm = await DisplayAlert("Import Confirmed", $"Successfully read {newJobs.Count} jobs. Save now?", "Save", "Cancel");
        if (!confirm) return;

        if (saveOffline)
        {
            foreach (var job in newJobs)
            {
                // Ensure company ID is null for offline/Local jobs to avoid FK violations
                job.CompanyId = null!; 
                if (job.LocalId == 0) job.LocalId = null;
                _dbContext.RaceJobs.Add(job);
            }
            try
            {
                // All offline jobs go through one SaveChangesAsync call, so any failure is
                // reported once for the whole batch.
                await _dbContext.SaveChangesAsync();
            }
            catch (Exception ex)
            {
                await DisplayAlert("Local Storage Error", $"Could not save the jobs: {ex.Message}", "OK");
                return;
            }
        }
        else
        {
            // For Cloud, we still need a tenant with a valid company
            var user = await _authService.GetUserAsync();
            // A Guid.Empty company is treated the same as a signed-out user.
            if (user == null || user.CompanyId == Guid.Empty)
            {
                await DisplayAlert("Cloud Storage Error", "You must be signed in and associated with a company to save to the Cloud. Please use 'Offline (Local Only)' or check your account.", "OK");
                return;
            }

            await _dbContext.SaveChangesAsync();
            foreach (var job in newJobs)
            {
                job.LocalId = null; // Ensure new record in Supabase
                // Every uploaded job gets the signed-in user's company, whatever the CSV held.
                job.CompanyId = user.CompanyId;
                job.User = null;
                job.Vendor = null;
                // Each save is awaited and a failure stops the import. The 50 ms delay spaces the
                // requests: 200 jobs take at least 10 seconds to dispatch.
                try
                {
                    await _supabaseService.SaveRaceJobAsync(job);
                }
                catch (Exception ex)
                {
                    await DisplayAlert("Cloud Storage Error", $"Could not save a job to the Cloud: {ex.Message}", "OK");
                    // Jobs uploaded before the failing one stay in the cloud, because the loop has
                    // nothing to undo them.
                    return;
                }
                await Task.Delay(50);
            }
        }
        
        // Reached only after every job has been saved.
        RaceJobImport.SelectedColumns = null; // Reset for next time
        await DisplayAlert("Success", $"Import complete. New jobs saved to {(saveOffline ? "Offline" : "Cloud")}.", "OK");
    }

    /// <summary>
    /// Builds one ColumnMapping per header field, then waits for the modal's answer. A null result
    /// tells the caller to stop the import.
    /// </summary>
    private async Task<List<ColumnMapping>> GetColumnMappings(string csvContent)
    {
        // Only the first line is used. Trim drops a trailing carriage return and every double
        // quote is removed, so the header "Name","Date",Venue\r becomes Name,Date,Venue and gives
        // three columns.
        var firstLine = csvContent.Split('\n').FirstOrDefault()?.Trim()?.Replace("\"", "");
        if (string.IsNullOrWhiteSpace(firstLine)) return null;

        var columns = firstLine.Split(',').Select(s => s.Trim()).ToList();
        var mappings = columns.Select(c => new ColumnMapping { Name = c }).ToList();

        // The modal answers through callbacks, so the result comes back through this source.
        // TrySetResult lets only the first of Save, Cancel, Disappearing or the fallback decide
        // the outcome.
        var tcs = new TaskCompletionSource<List<ColumnMapping>>();

        // The UI is built and pushed through the dispatcher, and the method returns to its caller
        // only when the task completes.
        Dispatcher.Dispatch(async () =>
        {
            var view = new VerticalStackLayout { Spacing = 16, Padding = 8 };
            
            view.Children.Add(new Label
            {
                Text = "Select which columns you want to import from your CSV file. Everything else will be safely ignored.",
                Opacity = 0.75,
                FontSize = 13
            });

            var selectAllBtn = new Button { Text = "Select All", Padding = new Thickness(10, 4), FontSize = 12 };
            var deselectAllBtn = new Button { Text = "Clear Selection", Padding = new Thickness(10, 4), FontSize = 12, BackgroundColor = Colors.Gray, TextColor = Colors.White };

            selectAllBtn.Clicked += (s, e) => mappings.ForEach(m => m.IsSelected = true);
            deselectAllBtn.Clicked += (s, e) => mappings.ForEach(m => m.IsSelected = false);

            var header = new Grid
            {
                ColumnDefinitions =
                {
                    new ColumnDefinition { Width = GridLength.Star },
                    new ColumnDefinition { Width = GridLength.Auto }
                },
                Children =
                {
                    new Label { Text = "Detected Columns:", FontSize = 18, FontAttributes = FontAttributes.Bold, VerticalOptions = LayoutOptions.Center }
                }
            };
            // Puts the two buttons in column 1 of row 0, beside the title in the star-sized
            // column.
            header.Add(new HorizontalStackLayout
            {
                Spacing = 8,
                Children = { selectAllBtn, deselectAllBtn }
            }, 1, 0);
            view.Children.Add(header);
            
            foreach (var mapping in mappings)
            {
                var checkBox = new CheckBox { VerticalOptions = LayoutOptions.Center };
                checkBox.SetBinding(CheckBox.IsCheckedProperty, "IsSelected");

                var nameLabel = new Label { VerticalOptions = LayoutOptions.Center };
                nameLabel.SetBinding(Label.TextProperty, "Name");

                // The row's BindingContext lets both child bindings resolve against this mapping.
                var hsl = new HorizontalStackLayout
                {
                    BindingContext = mapping,
                    WidthRequest = 150,
                    Spacing = 6,
                    Children = { checkBox, nameLabel }
                };
                view.Children.Add(hsl);
            }

            var btnSave = new Button { Text = "Save Mappings", BackgroundColor = Color.FromArgb("#0F52D7"), Margin = new Thickness(0, 20, 0, 0) };
            var btnCancel = new Button { Text = "Cancel", BackgroundColor = Colors.Gray };
            view.Children.Add(btnSave);
            view.Children.Add(btnCancel);

            var scroll = new ScrollView { Content = view, MaximumHeightRequest = 450 };

            var modal = new ContentPage { Title = "Column Mapping", Content = scroll, Padding = 18, BackgroundColor = Colors.Transparent };
            // Present as a page sheet on iOS
            Microsoft.Maui.Controls.PlatformConfiguration.iOSSpecific.Page.SetModalPresentationStyle(
                modal.On<Microsoft.Maui.Controls.PlatformConfiguration.iOS>(),
                Microsoft.Maui.Controls.PlatformConfiguration.iOSSpecific.UIModalPresentationStyle.PageSheet);

            // Set before popping, so the Disappearing handler can tell a button close from a
            // swipe-down of the page sheet.
            var closedByButton = false;
            modal.Disappearing += (s, e) =>
            {
                // A sheet dismissed without Save or Cancel counts as a cancel.
                if (!closedByButton) tcs.TrySetResult(null);
            };

            btnSave.Clicked += async (s, e) =>
            {
                closedByButton = true;
                await Navigation.PopModalAsync();
                // Returns the same list, carrying the IsSelected values set through the
                // checkboxes.
                tcs.TrySetResult(mappings);
            };

            btnCancel.Clicked += async (s, e) =>
            {
                closedByButton = true;
                await Navigation.PopModalAsync();
                tcs.TrySetResult(null);
            };

            try
            {
                await Navigation.PushModalAsync(modal);
            }
            catch (Exception ex)
            {
                // Fallback for non-iOS issues or other presentation constraints
                var fallback = await DisplayAlert("Presentation Error", $"Failed to open the custom viewer ({ex.Message}). Import all columns anyway?", "Import All", "Cancel");
                // If the modal cannot be shown, Import All returns every mapping unticked, which
                // the caller treats as no selection, so SelectedColumns stays null.
                tcs.TrySetResult(fallback ? mappings : null);
            }
        });

        return await tcs.Task;
    }
}
