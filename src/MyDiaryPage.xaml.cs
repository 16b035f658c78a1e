/*
 * Shows a month calendar of diary items, with a coloured stripe on every visible day an item
 * covers, the selected day's items beneath it, and an upcoming list. It also adds and deletes the
 * user's own entries through FileManager and exports the upcoming items as an .ics file. The page
 * keeps its state in the shown month, the selected day and two item lists. Refresh rebuilds
 * everything, while navigation rebuilds only the calendar and the selected day. BuildCalendar must
 * run before BuildSelectedDay, because it reloads _monthItems, which the day list filters.
 */
using System.Globalization;

using Microsoft.Maui.ApplicationModel.DataTransfer;
using Microsoft.Maui.Graphics;
using RoundRectangle = Microsoft.Maui.Controls.Shapes.RoundRectangle;

namespace SyneVan;

/// <summary>
/// MyDiary — the boats you're In or Maybe for, plus your own events, down to the hour.
/// A race takes the whole of every day it covers, so the chip colours a range of cells,
/// the way a date range paints a diary. Plain .NET MAUI: a Grid per month, no extra NuGet.
/// </summary>
public partial class MyDiaryPage : ContentPage
{
    /// <summary>
    /// Only lanes 0 to 2 are drawn in a cell. An item that AssignLanes puts on a higher lane gets
    /// no stripe, but it still counts in the cell's spoken description and still shows in the
    /// selected-day list.
    /// </summary>
    const int MaxStripes = 3;
    const double StripeHeight = 4;
    const double StripeGap = 2;
    const double NumberSize = 24;

    /// <summary>The month on screen — the 1st of it.</summary>
    DateTime _month;
    /// <summary>The day open below the calendar.</summary>
    DateTime _selected;

    /// <summary>
    /// Built from today in Refresh. It feeds the upcoming list, the export button's visibility and
    /// the .ics export.
    /// </summary>
    List<DiaryItem> _upcoming = new();
    /// <summary>
    /// Built from the first visible grid day in BuildCalendar, and read by BuildSelectedDay.
    /// </summary>
    List<DiaryItem> _monthItems = new();

    /// <summary>
    /// Presets the add form to today at 09:00 and opens the calendar on the current month with
    /// today selected.
    /// </summary>
    public MyDiaryPage()
    {
        InitializeComponent();
        FloatingAdd.Attach(this, AddToggle, AddCard);

        DatePick.Date = DateTime.Today;
        TimePick.Time = new TimeSpan(9, 0, 0);

        _selected = DateTime.Today;
        _month = new DateTime(_selected.Year, _selected.Month, 1);
    }

    protected override void OnAppearing()
    {
        base.OnAppearing();
        // Rebuilds on every appearance, so entries changed while the page was hidden show up.
        Refresh();
    }

    /// <summary>
    /// Casts an application resource to a Style, so the key must exist and hold a Style.
    /// </summary>
    static Style Res(string key) => (Style)Application.Current!.Resources[key];

    void Refresh()
    {
        // Refreshes the upcoming list before the calendar so the export button matches it.
        _upcoming = MyDiary.Build(DateTime.Today);
        ExportButton.IsVisible = _upcoming.Count > 0;
        // The calendar comes before the selected day because it repopulates _monthItems.
        BuildCalendar();
        BuildSelectedDay();
        BuildUpcoming();
    }

    // ---------------------------------------------------------------------
    // The calendar — a month grid, a coloured chip over every day a race covers
    // ---------------------------------------------------------------------

    void BuildCalendar()
    {
        CalendarHost.Children.Clear();

        var dtf = CultureInfo.CurrentCulture.DateTimeFormat;

        // The 7 cells of the column headers start at the user's first day of the week.
        int lead = ((int)_month.DayOfWeek - (int)dtf.FirstDayOfWeek + 7) % 7;
        // Example: a month starting on Wednesday with Monday as first weekday gives lead (3 - 1 +
        // 7) % 7 = 2, so two days of the previous month are shown. A Sunday start with a Monday
        // week gives 6.
        var gridStart = _month.AddDays(-lead);
        // Rounds up to whole weeks. Example: lead 2 plus 31 days gives (33 + 6) / 7 = 5 weeks, and
        // a 28-day February with lead 0 gives 4.
        int weeks = (lead + DateTime.DaysInMonth(_month.Year, _month.Month) + 6) / 7;
        // Exclusive end: the first day after the last visible cell.
        var gridEnd = gridStart.AddDays(weeks * 7);

        _monthItems = MyDiary.Build(gridStart);
        // Lanes are fixed for the whole grid, so a multi-day item keeps one stripe position across
        // week rows.
        var lanes = AssignLanes(_monthItems, gridStart, gridEnd);

        // Which days have anything on them, for the stripes and the screen reader hint.
        var byDay = new Dictionary<DateTime, List<DiaryItem>>();
        // Registers each item under every visible day it spans. Items that lie wholly off the grid
        // add nothing.
        foreach (var item in _monthItems)
            foreach (var day in DaysIn(item, gridStart, gridEnd))
            {
                if (!byDay.TryGetValue(day, out var list)) byDay[day] = list = new();
                list.Add(item);
            }

        CalendarHost.Children.Add(BuildMonthHeader());

        var grid = new Grid { ColumnSpacing = 0, RowSpacing = 2 };
        for (int c = 0; c < 7; c++)
            grid.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));
        // The extra row 0 holds the weekday headers, so week rows are placed at week + 1.
        for (int r = 0; r <= weeks; r++)
            grid.RowDefinitions.Add(new RowDefinition(GridLength.Auto));

        for (int c = 0; c < 7; c++)
        {
            // Rotates the weekday names to begin at the culture's first day of the week, matching
            // lead above.
            var day = (DayOfWeek)(((int)dtf.FirstDayOfWeek + c) % 7);
            grid.Add(new Label
            {
                Text = dtf.GetShortestDayName(day),
                Style = Res("Caption"),
                HorizontalTextAlignment = TextAlignment.Center
            }, c, 0);
        }

        var today = DateTime.Today;
        for (int week = 0; week < weeks; week++)
            for (int c = 0; c < 7; c++)
            {
                var day = gridStart.AddDays(week * 7 + c);
                byDay.TryGetValue(day, out var items);
                // items stays null for empty days, which BuildDayCell accepts. The equality tests
                // rely on grid days being midnight dates.
                grid.Add(BuildDayCell(day, day.Month == _month.Month, day == today,
                                      day == _selected.Date, items, lanes), c, week + 1);
            }

        CalendarHost.Children.Add(grid);
        CalendarHost.Children.Add(BuildLegend());
    }

    /// <summary>The days of <paramref name="item"/> that fall on the visible grid.</summary>
    static List<DateTime> DaysIn(DiaryItem item, DateTime gridStart, DateTime gridEnd)
    {
        var days = new List<DateTime>();
        // gridEnd is exclusive, so the last visible day is the one before it.
        var last = gridEnd.AddDays(-1);
        // Clamps the item's range to the grid. If the item lies entirely outside it, from passes
        // to and the list comes back empty.
        var from = item.FirstDay < gridStart ? gridStart : item.FirstDay;
        var to = item.LastDay > last ? last : item.LastDay;
        for (var d = from; d <= to; d = d.AddDays(1))
            days.Add(d);
        return days;
    }

    /// <summary>
    /// A chip must sit on the same stripe every day of its range, so each event is given
    /// one stripe that is free across all of those days, walking down the list.
    /// </summary>
    static Dictionary<DiaryItem, int> AssignLanes(List<DiaryItem> items,
        DateTime gridStart, DateTime gridEnd)
    {
        // The first-fit result: each item maps to the lowest stripe index it can hold.
        var lanes = new Dictionary<DiaryItem, int>();
        // One set of occupied days per lane, indexed by lane number.
        var taken = new List<HashSet<DateTime>>();

        foreach (var item in items)
        {
            var days = DaysIn(item, gridStart, gridEnd);
            // Items with no visible days get no lane and so draw no stripe.
            if (days.Count == 0) continue;

            int lane = 0;
            while (lane < taken.Count && days.Any(taken[lane].Contains)) lane++;
            // Opens a new lane only when every existing lane clashes. The lane count is not capped
            // at MaxStripes here.
            if (lane == taken.Count) taken.Add(new());

            foreach (var day in days) taken[lane].Add(day);
            lanes[item] = lane;
        }

        return lanes;
    }

    /// <summary>
    /// Any status other than "In" or "Maybe" falls back to light blue.
    /// </summary>
    static string ColourKey(DiaryItem item) => item.Status switch
    {
        "In" => "BrandGreen",
        "Maybe" => "BrandAmber",
        _ => "BrandLightBlue"
    };

    View BuildMonthHeader()
    {
        var title = new Label
        {
            Text = _month.ToString("MMMM yyyy", CultureInfo.CurrentCulture),
            Style = Res("SubHeadline"),
            HorizontalTextAlignment = TextAlignment.Center,
            VerticalOptions = LayoutOptions.Center
        };

        // The arrows sit in auto-width columns and the title takes the remaining width between
        // them.
        var header = new Grid();
        header.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Auto));
        header.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));
        header.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Auto));
        header.Add(NavArrow("‹", -1, "Previous month"), 0, 0);
        header.Add(title, 1, 0);
        header.Add(NavArrow("›", 1, "Next month"), 2, 0);
        return header;
    }

    View NavArrow(string glyph, int months, string hint)
    {
        var label = new Label
        {
            Text = glyph,
            FontSize = 26,
            HorizontalOptions = LayoutOptions.Center,
            VerticalOptions = LayoutOptions.Center
        };
        label.SetDynamicResource(Label.TextColorProperty, "BrandTeal");

        // A fixed 44 by 44 host gives the small glyph a larger tap target and carries the
        // screen-reader description.
        var host = new Grid { WidthRequest = 44, HeightRequest = 44, Children = { label } };
        host.SetDynamicResource(VisualElement.BackgroundColorProperty, "BrandSurface");
        SemanticProperties.SetDescription(host, hint);

        var tap = new TapGestureRecognizer();
        // months is passed through as given: -1 for back, 1 for forward.
        tap.Tapped += (_, _) => ShiftMonth(months);
        host.GestureRecognizers.Add(tap);
        return host;
    }

    View BuildDayCell(DateTime day, bool inMonth, bool isToday, bool isSelected,
                      List<DiaryItem>? dayItems, Dictionary<DiaryItem, int> lanes)
    {
        var number = new Label
        {
            Text = day.Day.ToString(CultureInfo.CurrentCulture),
            FontFamily = "OpenSansSemibold",
            FontSize = AppFonts.Size("FontSizeCaption"),
            HorizontalTextAlignment = TextAlignment.Center,
            VerticalTextAlignment = TextAlignment.Center
        };

        View numberHost;
        // Today's number sits on a teal disc with the on-accent text colour instead of the
        // in-month and out-of-month colours.
        if (isToday)
        {
            // Today gets a teal disc behind the number.
            number.SetDynamicResource(Label.TextColorProperty, "OnAccent");
            var disc = new Border
            {
                StrokeShape = new RoundRectangle { CornerRadius = 12 },
                StrokeThickness = 0,
                Padding = 0,
                WidthRequest = NumberSize,
                HeightRequest = NumberSize,
                HorizontalOptions = LayoutOptions.Center,
                Content = number
            };
            disc.SetDynamicResource(VisualElement.BackgroundColorProperty, "BrandTeal");
            numberHost = disc;
        }
        else
        {
            number.SetDynamicResource(Label.TextColorProperty,
                                      inMonth ? "BrandOffWhite" : "BrandMuted");
            // Days padding the grid from neighbouring months are dimmed.
            if (!inMonth) number.Opacity = 0.55;
            // Matching the disc's height keeps today's cell the same height as the others.
            number.HeightRequest = NumberSize;
            numberHost = number;
        }

        // Three fixed stripes, so cells in a week stay the same height whether or not
        // they hold anything.
        var stripes = new VerticalStackLayout { Spacing = StripeGap };
        // Because AssignLanes never gives two overlapping items the same lane, at most one of this
        // day's items matches each lane.
        for (int lane = 0; lane < MaxStripes; lane++)
        {
            DiaryItem? item = null;
            if (dayItems != null)
                foreach (var candidate in dayItems)
                    if (lanes.TryGetValue(candidate, out int l) && l == lane) { item = candidate; break; }

            if (item == null)
            {
                // An empty placeholder of stripe height keeps the stripe rows aligned across the
                // week.
                stripes.Children.Add(new Grid { HeightRequest = StripeHeight });
                continue;
            }

            // Input-transparent, so a tap on a stripe reaches the cell's gesture recognizer.
            var box = new BoxView { HeightRequest = StripeHeight, InputTransparent = true };
            box.SetDynamicResource(VisualElement.BackgroundColorProperty, ColourKey(item));
            stripes.Children.Add(box);
        }

        var body = new VerticalStackLayout { Spacing = 3, Children = { numberHost, stripes } };
        var cell = new Border
        {
            StrokeShape = new RoundRectangle { CornerRadius = 8 },
            StrokeThickness = 0,
            Padding = new Thickness(0, 4),
            Content = body,
            BindingContext = day
        };
        cell.SetDynamicResource(VisualElement.BackgroundColorProperty,
                                isSelected ? "BrandSurfaceAlt" : "BrandSurface");

        int count = dayItems?.Count ?? 0;
        // Example description: "Friday 7 March, 2 on". The count includes items that have no
        // visible stripe.
        SemanticProperties.SetDescription(cell, day.ToString("dddd d MMMM", CultureInfo.CurrentCulture)
                                                + (count == 0 ? "" : $", {count} on"));

        var tap = new TapGestureRecognizer();
        tap.Tapped += OnDayTapped;
        cell.GestureRecognizers.Add(tap);
        return cell;
    }

    View BuildLegend()
    {
        var chips = new HorizontalStackLayout
        {
            Spacing = 12,
            VerticalOptions = LayoutOptions.Center,
            Children =
            {
                LegendChip("BrandGreen", "In"),
                LegendChip("BrandAmber", "Maybe"),
                LegendChip("BrandLightBlue", "My event")
            }
        };

        var today = new Label
        {
            Text = "Today",
            FontFamily = "OpenSansSemibold",
            FontSize = AppFonts.Size("FontSizeCaption"),
            Padding = new Thickness(10, 8),
            VerticalOptions = LayoutOptions.Center
        };
        today.SetDynamicResource(Label.TextColorProperty, "BrandTeal");
        var tap = new TapGestureRecognizer();
        // Tapping "Today" jumps the calendar back to the current month and day.
        tap.Tapped += (_, _) => GoToToday();
        today.GestureRecognizers.Add(tap);

        var grid = new Grid { ColumnDefinitions = { new(GridLength.Star), new(GridLength.Auto) }, ColumnSpacing = 8 };
        grid.Add(chips, 0, 0);
        grid.Add(today, 1, 0);
        return grid;
    }

    static View LegendChip(string colourKey, string text)
    {
        var dot = new BoxView { WidthRequest = 10, HeightRequest = 10, VerticalOptions = LayoutOptions.Center };
        dot.SetDynamicResource(VisualElement.BackgroundColorProperty, colourKey);

        var label = new Label { Text = text, Style = Res("Caption"), VerticalOptions = LayoutOptions.Center };
        return new HorizontalStackLayout { Spacing = 4, Children = { dot, label } };
    }

    void OnDayTapped(object? sender, TappedEventArgs e)
    {
        // Ignores taps from anything that does not carry a DateTime.
        if ((sender as BindableObject)?.BindingContext is not DateTime day) return;
        _selected = day.Date;

        // A day in the next/previous month's padding jumps there.
        if (day.Month != _month.Month || day.Year != _month.Year)
            _month = new DateTime(day.Year, day.Month, 1);

        // Rebuilds the grid to move the selection highlight, and the selected-day list to show
        // that day.
        BuildCalendar();
        BuildSelectedDay();
    }

    void ShiftMonth(int months)
    {
        _month = _month.AddMonths(months);
        var today = DateTime.Today;
        // Moving into the current month selects today. Any other month selects its 1st, so the day
        // list always belongs to the shown month.
        _selected = _month.Year == today.Year && _month.Month == today.Month ? today : _month;
        BuildCalendar();
        BuildSelectedDay();
    }

    void GoToToday()
    {
        _selected = DateTime.Today;
        _month = new DateTime(_selected.Year, _selected.Month, 1);
        BuildCalendar();
        BuildSelectedDay();
    }

    void BuildSelectedDay()
    {
        // Example: "FRIDAY 7 MARCH", or "TODAY · FRIDAY 7 MARCH" when it is today.
        var header = _selected.ToString("dddd d MMMM", CultureInfo.CurrentCulture).ToUpperInvariant();
        SelectedDayHeader.Text = _selected.Date == DateTime.Today ? "TODAY · " + header : header;

        SelectedDayList.Children.Clear();
        // Filters the calendar's items rather than reloading them, so it reflects whatever
        // BuildCalendar last built.
        var onThatDay = _monthItems.Where(i => i.Covers(_selected)).ToList();
        SelectedDayEmpty.IsVisible = onThatDay.Count == 0;
        foreach (var item in onThatDay)
            SelectedDayList.Children.Add(BuildRow(item, withBadge: false, fillKey: "BrandSurfaceAlt"));
    }

    void BuildUpcoming()
    {
        ItemsList.Children.Clear();
        EmptyHint.IsVisible = _upcoming.Count == 0;
        foreach (var item in _upcoming)
            ItemsList.Children.Add(BuildRow(item, withBadge: true, fillKey: "BrandSurface"));
    }

    /// <summary>
    /// Badge, text stack and delete button take successive grid columns. column only advances for
    /// the parts that are present, so the delete button always lands in the last column.
    /// </summary>
    View BuildRow(DiaryItem item, bool withBadge, string fillKey)
    {
        var stack = new VerticalStackLayout
        {
            Spacing = 2,
            VerticalOptions = LayoutOptions.Center,
            Children =
            {
                new Label { Text = item.Title, Style = Res("SubHeadline"), LineBreakMode = LineBreakMode.WordWrap },
                new Label { Text = item.When, Style = Res("Caption"), LineBreakMode = LineBreakMode.WordWrap }
            }
        };
        // Detail and notes lines are added only when there is text. Notes are trimmed first.
        if (!string.IsNullOrEmpty(item.Detail))
            stack.Children.Add(new Label { Text = item.Detail, Style = Res("Caption"), LineBreakMode = LineBreakMode.WordWrap });
        if (!string.IsNullOrWhiteSpace(item.Notes))
            stack.Children.Add(new Label { Text = item.Notes.Trim(), Style = Res("Caption"), LineBreakMode = LineBreakMode.WordWrap });

        var row = new Grid { ColumnSpacing = 12 };
        int column = 0;
        if (withBadge)
        {
            row.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Auto));
            row.Add(IconDecor.DateBadge(item.FirstDay), column++, 0);
        }
        row.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));
        row.Add(stack, column++, 0);

        // Only items with an EntryId get a delete button. The id travels as the button's binding
        // context to OnDeleteClicked.
        if (item.EntryId is Guid entryId)
        {
            row.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Auto));
            var delete = new ActionButton
            {
                Kind = ActionButton.ActionKind.Delete,
                IconOnly = true,
                Compact = true,
                BindingContext = entryId,
                VerticalOptions = LayoutOptions.Center
            };
            delete.Clicked += OnDeleteClicked;
            row.Add(delete, column, 0);
        }

        var frame = new Frame { Padding = 12, HasShadow = false, Content = row };
        frame.SetDynamicResource(VisualElement.BackgroundColorProperty, fillKey);
        return frame;
    }

    // ----- Your own events ------------------------------------------------

    void OnAddToggleClicked(object? sender, EventArgs e)
    {
        // Opens the form on the day currently selected in the calendar.
        DatePick.Date = _selected;
        AddCard.IsVisible = true;
        AddToggle.IsVisible = false;
    }

    void OnCancelClicked(object? sender, EventArgs e) => CloseForm();

    void CloseForm()
    {
        // Clears the text fields, but the date and time pickers keep their last values.
        TitleEntry.Text = "";
        HoursEntry.Text = "";
        NotesEditor.Text = "";
        AddCard.IsVisible = false;
        AddToggle.IsVisible = true;
    }

    async void OnSaveClicked(object? sender, EventArgs e)
    {
        try
        {
            if (string.IsNullOrWhiteSpace(TitleEntry.Text))
            {
                await Dialogs.ShowAlert(this, "Add an event", "Give it a name first.", "OK");
                return;
            }

            // A blank length means one hour. A comma is read as a decimal point, so "1,5" parses
            // to 1.5. Zero, negative or unparsable values are rejected.
            double hours = 1;
            if (!string.IsNullOrWhiteSpace(HoursEntry.Text)
                && (!double.TryParse(HoursEntry.Text.Replace(',', '.'),
                                     NumberStyles.Float, CultureInfo.InvariantCulture, out hours)
                    || hours <= 0))
            {
                await Dialogs.ShowAlert(this, "Add an event", "Length should be a number of hours.", "OK");
                return;
            }

            // A diary entry carries an hour of its own, so the picked date takes the picked time.
            var start = PickerValues.DateOrToday(DatePick).Date + PickerValues.TimeOrZero(TimePick);
            // Loads the whole stored list, appends the entry and writes the list back.
            var entries = FileManager.LoadDiary();
            entries.Add(new DiaryEntry
            {
                Title = TitleEntry.Text.Trim(),
                Start = start,
                End = start.AddHours(hours),
                Notes = NotesEditor.Text?.Trim() ?? ""
            });
            FileManager.SaveDiary(entries);

            // Land the calendar on the new event.
            _selected = start.Date;
            // Moves the calendar to the new event's month, so Refresh builds the grid around it.
            _month = new DateTime(start.Year, start.Month, 1);

            CloseForm();
            Refresh();
        }
        catch (Exception ex)
        {
            await Dialogs.ShowAlert(this, "Couldn't save", ex.Message, "OK");
        }
    }

    async void OnDeleteClicked(object? sender, EventArgs e)
    {
        try
        {
            // The entry id comes from the delete button's binding context set in BuildRow.
            if ((sender as BindableObject)?.BindingContext is not Guid id) return;

            // Nothing is changed unless the user confirms with Delete.
            if (!await Dialogs.ShowAlert(this, "Delete event?",
                                         "Remove this from your diary?", "Delete", "Cancel"))
                return;

            var entries = FileManager.LoadDiary();
            // Removes every stored entry with that id, then saves and rebuilds the page.
            entries.RemoveAll(d => d.Id == id);
            FileManager.SaveDiary(entries);
            Refresh();
        }
        catch (Exception ex)
        {
            await Dialogs.ShowAlert(this, "Couldn't delete", ex.Message, "OK");
        }
    }

    async void OnExportClicked(object? sender, EventArgs e)
    {
        try
        {
            // A fixed file name in the cache directory, so each export overwrites the previous
            // file.
            var path = Path.Combine(FileSystem.CacheDirectory, "synevan-diary.ics");
            await File.WriteAllTextAsync(path, MyDiary.ToIcs(_upcoming));
            // Hands the file to the platform share sheet with the calendar MIME type so receiving
            // apps can import it.
            await Share.Default.RequestAsync(new ShareFileRequest
            {
                Title = "SyneVan diary",
                File = new ShareFile(path, "text/calendar")
            });
        }
        catch (Exception ex)
        {
            await Dialogs.ShowAlert(this, "Couldn't export", ex.Message, "OK");
        }
    }
}
