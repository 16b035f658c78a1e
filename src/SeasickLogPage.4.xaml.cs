using SyneVan.Constants;
using SyneVan.Models;
using SyneVan.Services;
using SyneVan.Utils;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Controls.Xaml;
using System.Collections.ObjectModel;
using System.ComponentModel;

namespace SyneVan;

[XamlCompilation(XamlCompilationOptions.Compile)]
public partial class SeasickLogPage : ContentPage
{
    private SeasickLogPageReadModel _readModel = null!;

    public SeasickLogPage()
    {
        InitializeComponent();
        // A BindingContext already set by the XAML is kept. A new read model is created only when
        // none exists or it has another type.
        _readModel = BindingContext as SeasickLogPageReadModel
            ?? new SeasickLogPageReadModel();
        BindingContext = _readModel;

        // The event can be raised off the UI thread. The refresh touches bound properties and the
        // CrewOptions collection, so it is marshalled to the main thread.
        SeasickLogPageCoordinator.RoundsApplied += (_) =>
        {
            MainThread.BeginInvokeOnMainThread(() =>
                _readModel.RefreshStoredSpells());
        };
    }

    // ==================== ENTRY ====================

    public void HandleOnEntry(RoutInfoViewModel viewModel)
    {
        _readModel.ApplySpell(viewModel);
    }

    public void SetViewMode(bool isViewMode)
    {
        _readModel.IsViewMode = isViewMode;
    }

    // ==================== COMMANDS ====================

    public void OnSaveSpellClicked(object? sender, EventArgs e)
    {
        SeasickLogPageCoordinator.ApplyEdit(_readModel.Spell);
    }

    public void OnCancelSpellClicked(object? sender, EventArgs e)
    {
        SeasickLogPageCoordinator.CancelEdit(_readModel.Spell);
    }

    public void OnEndSpellClicked(object? sender, EventArgs e)
    {
        CutSpellShortSharedViewModel cutSpell = new();
        RoutInfoViewModel spell = _readModel.Spell;
        // The returned task is discarded, so any failure in ending the spell is not observed here.
        _ = cutSpell.CutSpellShort(spell, spell.EarliestYYSP);
    }

    public void OnEditSpellClicked(object? sender, EventArgs e)
    {
        EditRoutSpellSharedViewModel editSpell = new();
        editSpell.EditRoutSpell(_readModel.Spell, _readModel.OtherCoverage);
    }

    public void OnDeleteSpellClicked(object? sender, EventArgs e)
    {
        DeleteRoutSpellSharedViewModel deleteSpell = new();
        deleteSpell.DeleteRoutSpell(_readModel.Spell);
    }

    public async void HandleOnDone()
    {
        RoutInfoViewModel spell = _readModel.Spell;
        // An end equal to the start also counts as invalid, so a zero-length spell is rejected
        // before any conversion or range check.
        if (_readModel.EditEndLocal <= _readModel.EditStartLocal) {
            string title = Loc.L("ValidationInvalidTime");
            string caption = Loc.L("ValidationSeasickEndBeforeStart");
            string okButton = Loc.L("ButtonOK");
            if (this.Window?.Page is { } win)
                await win.DisplayAlert(title, caption, okButton);
            return;
        }
        // The checks and the save work in UTC, while the comparison above used local times.
        DateTime startYYSP = _readModel.EditStartLocal.ToUniversalTime();
        DateTime endYYSP = _readModel.EditEndLocal.ToUniversalTime();

        ConflictingRoutCoverage conflictBLL = new();
        BoundMaybeExistingRoutCoverage boundBLL = new();
        ValidateNewRange set = new(conflictBLL, boundBLL);

        // When validation fails it is expected to report to the user itself. This method just
        // stops and saves nothing.
        if (!await set.ValidateYYSP(
            title: "Unable to edit seasick spell",
            captionPrefix: "Problem found: ",
            startYYSP: startYYSP,
            endYYSP: endYYSP,
            check: false,
            gun: false,
            userClicked: false,
            variableEnd: true,
            lastEntry: spell.LogEntryRow,
            lastCat: spell.LogRoutCat)
        ) { return; }

        EditRoutSpellSharedViewModel editSpell = new();
        await editSpell.EditRoutSpell(spell, startYYSP, endYYSP);
        // The refresh is signalled only after the edit has been awaited, so a reload sees the
        // saved range.
        SeasickLogPageCoordinator.SignalReadModelRefresh();
    }

    // ==================== SPELL ROW TEMPLATE ====================

    private DataTemplate CreateSpellRowTemplate() => new(() =>
    {
        var nameLabel = new Label
        {
            FontFamily = "OpenSansSemibold",
            FontSize = (double)FindResource("FontSizeLabel")!,
        };
        nameLabel.SetBinding(Label.TextProperty, new Binding("Name"));
        nameLabel.SetBinding(Label.TextColorProperty, new Binding("NameColor"));

        var whenLabel = new Label { Style = FindResource("Caption") as Style };
        whenLabel.SetBinding(Label.TextProperty, new Binding("When"));

        var whoStack = new VerticalStackLayout
        {
            Spacing = 0,
            VerticalOptions = LayoutOptions.Center,
            Children = { nameLabel, whenLabel },
        };

        var endButton = new Button
        {
            Text = "Back on deck",
            Style = FindResource("SecondaryButton") as Style,
            Padding = new Thickness(8, 2),
            FontSize = (double)FindResource("FontSizeMicro")!,
            HeightRequest = 34,
            MinimumHeightRequest = 34,
            VerticalOptions = LayoutOptions.Center,
        };
        // Only an open spell offers "Back on deck". The "To" picker below is shown only for closed
        // spells.
        endButton.SetBinding(VisualElement.IsVisibleProperty, new Binding("IsOpen"));
        endButton.Clicked += OnEndSpellClicked;

        var editButton = new ActionButton
        {
            Kind = ActionButton.ActionKind.Edit,
            Compact = true,
        };
        editButton.Clicked += OnEditSpellClicked;

        var deleteButton = new ActionButton
        {
            Kind = ActionButton.ActionKind.Delete,
            IconOnly = true,
            Compact = true,
            VerticalOptions = LayoutOptions.Center,
        };
        deleteButton.Clicked += OnDeleteSpellClicked;

        var readGrid = new Grid
        {
            ColumnDefinitions =
            {
                new ColumnDefinition(GridLength.Star),
                new ColumnDefinition(GridLength.Auto),
                new ColumnDefinition(GridLength.Auto),
                new ColumnDefinition(GridLength.Auto),
            },
            ColumnSpacing = 8,
        };
        readGrid.SetBinding(VisualElement.IsVisibleProperty, new Binding("IsViewMode"));
        readGrid.Add(whoStack, 0);
        readGrid.Add(endButton, 1);
        readGrid.Add(editButton, 2);
        readGrid.Add(deleteButton, 3);

        var whoPicker = new Picker { Title = "Who" };
        whoPicker.SetBinding(Picker.ItemsSourceProperty, new Binding("CrewOptions"));
        whoPicker.SetBinding(Picker.SelectedIndexProperty, new Binding("EditCrewIndex", BindingMode.TwoWay));

        var fromPicker = new TimePicker();
        fromPicker.SetBinding(TimePicker.TimeProperty, new Binding("EditStart", BindingMode.TwoWay));
        var fromGrid = new Grid
        {
            ColumnDefinitions =
            {
                new ColumnDefinition(GridLength.Auto),
                new ColumnDefinition(GridLength.Auto),
            },
            ColumnSpacing = 10,
        };
        fromGrid.Add(new Label
        {
            Text = "From",
            Style = FindResource("Caption") as Style,
            VerticalOptions = LayoutOptions.Center,
        }, 0);
        fromGrid.Add(fromPicker, 1);

        var toPicker = new TimePicker();
        toPicker.SetBinding(TimePicker.TimeProperty, new Binding("EditEnd", BindingMode.TwoWay));
        var toGrid = new Grid
        {
            ColumnDefinitions =
            {
                new ColumnDefinition(GridLength.Auto),
                new ColumnDefinition(GridLength.Auto),
            },
            ColumnSpacing = 10,
        };
        toGrid.SetBinding(VisualElement.IsVisibleProperty, new Binding("IsClosed"));
        toGrid.Add(new Label
        {
            Text = "To",
            Style = FindResource("Caption") as Style,
            VerticalOptions = LayoutOptions.Center,
        }, 0);
        toGrid.Add(toPicker, 1);

        var saveButton = new ActionButton { Kind = ActionButton.ActionKind.Save };
        saveButton.Clicked += OnSaveSpellClicked;
        var cancelButton = new ActionButton { Kind = ActionButton.ActionKind.Cancel };
        cancelButton.Clicked += OnCancelSpellClicked;

        var buttonGrid = new Grid
        {
            ColumnDefinitions =
            {
                new ColumnDefinition(GridLength.Auto),
                new ColumnDefinition(GridLength.Auto),
            },
            ColumnSpacing = 8,
        };
        buttonGrid.Add(saveButton, 0);
        buttonGrid.Add(cancelButton, 1);

        var editStack = new VerticalStackLayout
        {
            Spacing = 6,
            Children =
            {
                new Grid { whoPicker, new PickerCaret() },
                fromGrid,
                toGrid,
                buttonGrid,
            },
        };
        editStack.SetBinding(VisualElement.IsVisibleProperty, new Binding("IsEditing"));

        return new VerticalStackLayout
        {
            Spacing = 6,
            Children = { readGrid, editStack },
        };
    });

    private object? FindResource(string key)
    {
        // Page resources take precedence over application resources. A key found in neither gives
        // null, and the (double) casts on it would then throw.
        if (Resources.TryGetValue(key, out var pageValue)) return pageValue;
        var app = Application.Current;
        if (app is not null && app.Resources.TryGetValue(key, out var appValue)) return appValue;
        return null;
    }
}

// ==================== READ MODEL ====================

internal sealed class SeasickLogPageReadModel : INotifyPropertyChanged
{
    public event PropertyChangedEventHandler? PropertyChanged;
    private void P([System.Runtime.CompilerServices.CallerMemberName] string? n = null)
        => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(n));
    private void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string? n = null) => P(n);

    public RoutInfoViewModel Spell { get; private set; } = new();

    /// <summary>
    /// The epoch is computed once when the type loads. A later change to the device time zone does
    /// not move it.
    /// </summary>
    private static readonly DateTime DeepEarthEpochUtc =
        new DateTime(2025, 1, 1, 0, 0, 0, DateTimeKind.Local).ToUniversalTime();
    /// <summary>
    /// Spell times are counts of 15-minute steps from the epoch. For example, EarliestYYSP = 4
    /// gives the epoch plus 60 minutes. The epoch is built as local midnight and then converted to
    /// UTC, so the stored values are measured from local midnight of the device's zone.
    /// </summary>
    public DateTime Start =>
        DeepEarthEpochUtc.AddMinutes(Spell.EarliestYYSP * 15);
    public DateTime End =>
        DeepEarthEpochUtc.AddMinutes(Spell.LatestYYSP * 15);

    private string _whoDisplay = "";
    public string WhoDisplay
    {
        get => _whoDisplay;
        set { _whoDisplay = value; OnPropertyChanged(); }
    }

    private string _startDisplay = "";
    public string StartDisplay
    {
        get => _startDisplay;
        set { _startDisplay = value; OnPropertyChanged(); }
    }

    private string _endDisplay = "";
    public string EndDisplay
    {
        get => _endDisplay;
        set { _endDisplay = value; OnPropertyChanged(); }
    }

    private bool _isViewMode = true;
    public bool IsViewMode
    {
        get => _isViewMode;
        // IsEditing is derived from this flag, so both names are raised to keep the read grid and
        // the edit stack in step.
        set { _isViewMode = value; OnPropertyChanged(); OnPropertyChanged(nameof(IsEditing)); }
    }
    public bool IsEditing => !_isViewMode;

    public IReadOnlyList<RoutInfoViewModel> OtherCoverage { get; private set; } =
        [];

    // ----- Edit-mode bindings -------------------------------------

    public ObservableCollection<string> CrewOptions { get; } = [];

    private int _editCrewIndex = -1;
    public int EditCrewIndex
    {
        get => _editCrewIndex;
        set
        {
            // Returning early on an unchanged index stops the two-way picker binding from raising
            // change notifications in a loop.
            if (_editCrewIndex == value) return;
            _editCrewIndex = value;
            // An index outside CrewOptions, including the -1 "no selection" value, falls back to
            // SpellInfo.SeasickName.
            SpacedName = value >= 0 && value < CrewOptions.Count
                ? Crew.SpacedName(CrewOptions[value])
                : SpellInfo.SeasickName;
            OnPropertyChanged();
        }
    }

    public string SpacedName { get; private set; } = SpellInfo.SeasickName;

    private TimeSpan _editStart;
    public TimeSpan EditStart
    {
        get => _editStart;
        set { _editStart = value; P(); }
    }

    private TimeSpan _editEnd;
    public TimeSpan EditEnd
    {
        get => _editEnd;
        set { _editEnd = value; P(); }
    }

    public DateTime EditStartLocal => Start.ToLocalTime();
    public DateTime EditEndLocal => End.ToLocalTime();
    public DateTime EditDateLocal => EditStartLocal.Date;

    // ----- API ----------------------------------------------------

    public void ApplySpell(RoutInfoViewModel spell)
    {
        Spell = spell;

        WhoDisplay = spell.Name;

        var startLocal = Start.ToLocalTime();
        var endLocal = End.ToLocalTime();
        // For example, 14:05 shows as "1405" on a 24-hour clock and as "2:05 PM" otherwise,
        // according to Loc.Culture.
        var pattern = AppPrefsService.Current.Clock == ClockMode.H24 ? "HHmm" : "h:mm tt";
        StartDisplay = startLocal.ToString(pattern, Loc.Culture);
        EndDisplay = endLocal.ToString(pattern, Loc.Culture);

        // This collects every logged spell except the one being shown, so the edit check can
        // compare against the others. A null Routs leaves the list as it was.
        foreach (RoutInfoViewModel other in MainPage.Routs ?? [])
        {
            // The shown spell is matched on row, start and end together. A different spell sharing
            // all three would also be skipped.
            if (other.LogEntryRow == spell.LogEntryRow &&
                other.EarliestYYSP == spell.EarliestYYSP &&
                other.LatestYYSP == spell.LatestYYSP)
            {
                continue;
            }
            // A new list is built on each addition rather than mutating the existing one, because
            // OtherCoverage is exposed as read-only.
            OtherCoverage =
            [
                .. OtherCoverage,
                other
            ];
        }

        RefreshEditFields();
    }

    public void RefreshEditFields()
    {
        // Edit fields are filled only while editing. Toggling into edit mode needs another call to
        // this method to load them.
        if (IsEditing) {
            CrewOptions.Clear();
            foreach (string name in Crew.AllNames(MainPage.AdminSeasickNames, false))
                CrewOptions.Add(name);
            string whoName = Crew.RealName(Spell.Name);
            int idx = CrewOptions.IndexOf(whoName);
            // When the spell's name is not among the crew, the first entry is selected. With an
            // empty list the index stays at -1.
            EditCrewIndex = idx >= 0 ? idx : (CrewOptions.Count > 0 ? 0 : -1);

            // Only the time of day is taken, so the pickers drop the date part of Start and End.
            EditStart = Start.ToLocalTime().TimeOfDay;
            EditEnd = End.ToLocalTime().TimeOfDay;
        }
    }

    public void RefreshStoredSpells()
    {
        // ApplySpell only ever appends to OtherCoverage. The list is emptied here first so that
        // reapplying the same spell does not add every other spell a second time.
        OtherCoverage = [];
        ApplySpell(Spell);
    }
}
