/*
 * Builds the join-race page in code: a scroll view whose body stacks four cards (saved clubs, club
 * search, chosen club, its races) and a closing caption. Of these, only the search card starts
 * visible. The four lists take rows from templates that each hold a reference back to this page.
 * The fields below are all assigned in InitializeComponent and are null until it runs.
 */
namespace SyneVan;

public partial class JoinRacePage : ContentPage
{
    ScrollView Scroller = null!;
    Frame FavouritesCard = null!;
    VerticalStackLayout FavouritesList = null!;
    Frame FindCard = null!;
    Entry SearchEntry = null!;
    Button SearchButton = null!;
    HorizontalStackLayout BusyRow = null!;
    Label BusyLabel = null!;
    Label NoteLabel = null!;
    VerticalStackLayout ClubList = null!;
    Frame ClubCard = null!;
    Label ClubNameLabel = null!;
    Label ClubWhereLabel = null!;
    Button FavouriteButton = null!;
    Label ClubNoteLabel = null!;
    Frame RacesCard = null!;
    Label NoRacesLabel = null!;
    Label JoinedNoteLabel = null!;
    VerticalStackLayout RaceList = null!;
    Button EarlierButton = null!;
    VerticalStackLayout EarlierList = null!;

    /// <summary>Builds the page: the saved clubs, the club search, the chosen club and its races.</summary>
    void InitializeComponent()
    {
        Title = "Join a race";

        var navBar = new NavBar();
        navBar.SetValue(NavBar.PageTitleProperty, "Join a race");
        Shell.SetTitleView(this, navBar);

        var body = new VerticalStackLayout { Padding = new Thickness(16d), Spacing = 16d };

        // Saved clubs
        var favouritesHeader = new HorizontalStackLayout { Spacing = 8d };
        favouritesHeader.Children.Add(Icon(MenuIcon.Star));
        favouritesHeader.Children.Add(new Label { Text = "YOUR CLUBS", Style = StyleFor("SectionHeader") });

        FavouritesList = new VerticalStackLayout { Spacing = 8d };
        BindableLayout.SetItemTemplate(FavouritesList, new DataTemplate(new FavouriteTemplate { root = this }.LoadDataTemplate));

        var favouritesStack = new VerticalStackLayout { Spacing = 10d };
        favouritesStack.Children.Add(favouritesHeader);
        favouritesStack.Children.Add(FavouritesList);

        FavouritesCard = new Frame { Style = StyleFor("Card"), IsVisible = false, Content = favouritesStack };
        body.Children.Add(FavouritesCard);

        // Club search
        var findHeader = new HorizontalStackLayout { Spacing = 8d };
        findHeader.Children.Add(Icon(MenuIcon.Search));
        findHeader.Children.Add(new Label { Text = "FIND YOUR YACHT CLUB", Style = StyleFor("SectionHeader") });

        var findStack = new VerticalStackLayout { Spacing = 10d };
        findStack.Children.Add(findHeader);
        findStack.Children.Add(new Label
        {
            Text = "Type part of the club's name, then pick one of its races. SyneVan copies all of it onto this phone: the start times, the class ratings and the boats entered. After that it needs no signal.",
            Style = StyleFor("Caption"),
            LineBreakMode = LineBreakMode.WordWrap
        });

        SearchEntry = new Entry { Placeholder = "Club name, e.g. Harbour Point", ReturnType = ReturnType.Search };
        SearchEntry.Completed += OnSearchClicked;
        findStack.Children.Add(SearchEntry);

        SearchButton = new Button { Text = "Find the club" };
        SearchButton.Clicked += OnSearchClicked;
        findStack.Children.Add(SearchButton);

        BusyLabel = new Label { Style = StyleFor("Caption"), VerticalOptions = LayoutOptions.Center };
        BusyRow = new HorizontalStackLayout { Spacing = 10d, IsVisible = false };
        BusyRow.Children.Add(new ActivityIndicator { IsRunning = true, VerticalOptions = LayoutOptions.Center });
        BusyRow.Children.Add(BusyLabel);
        findStack.Children.Add(BusyRow);

        NoteLabel = new Label { Style = StyleFor("Caption"), LineBreakMode = LineBreakMode.WordWrap, IsVisible = false };
        findStack.Children.Add(NoteLabel);

        ClubList = new VerticalStackLayout { Spacing = 8d };
        BindableLayout.SetItemTemplate(ClubList, new DataTemplate(new ClubTemplate { root = this }.LoadDataTemplate));
        findStack.Children.Add(ClubList);

        FindCard = new Frame { Style = StyleFor("Card"), Content = findStack };
        body.Children.Add(FindCard);

        // Chosen club
        var clubStack = new VerticalStackLayout { Spacing = 10d };

        ClubNameLabel = new Label
        {
            FontFamily = "OpenSansSemibold",
            FontSize = (double)Resource("FontSizeSubtitle")!,
            LineBreakMode = LineBreakMode.WordWrap
        };
        clubStack.Children.Add(ClubNameLabel);

        ClubWhereLabel = new Label { Style = StyleFor("Caption"), LineBreakMode = LineBreakMode.WordWrap };
        clubStack.Children.Add(ClubWhereLabel);

        FavouriteButton = new Button { Text = "Save as a favourite club" };
        FavouriteButton.Clicked += OnFavouriteToggleClicked;
        clubStack.Children.Add(FavouriteButton);

        var chooseAnotherButton = new Button { Text = "Choose another club", Style = StyleFor("SecondaryButton") };
        chooseAnotherButton.Clicked += OnChooseAnotherClicked;
        clubStack.Children.Add(chooseAnotherButton);

        ClubNoteLabel = new Label { Style = StyleFor("Caption"), LineBreakMode = LineBreakMode.WordWrap, IsVisible = false };
        clubStack.Children.Add(ClubNoteLabel);

        ClubCard = new Frame { Style = StyleFor("Card"), IsVisible = false, Content = clubStack };
        body.Children.Add(ClubCard);

        // Races of the chosen club
        var racesHeader = new HorizontalStackLayout { Spacing = 8d };
        racesHeader.Children.Add(Icon(MenuIcon.Calendar));
        racesHeader.Children.Add(new Label { Text = "RACES TO COME", Style = StyleFor("SectionHeader") });

        var racesStack = new VerticalStackLayout { Spacing = 10d };
        racesStack.Children.Add(racesHeader);

        NoRacesLabel = new Label
        {
            Text = "This club has no races to come on its page yet.",
            Style = StyleFor("Caption"),
            LineBreakMode = LineBreakMode.WordWrap,
            IsVisible = false
        };
        racesStack.Children.Add(NoRacesLabel);

        JoinedNoteLabel = new Label { Style = StyleFor("Caption"), LineBreakMode = LineBreakMode.WordWrap, IsVisible = false };
        racesStack.Children.Add(JoinedNoteLabel);

        RaceList = new VerticalStackLayout { Spacing = 8d };
        BindableLayout.SetItemTemplate(RaceList, new DataTemplate(new RaceTemplate { root = this }.LoadDataTemplate));
        racesStack.Children.Add(RaceList);

        EarlierButton = new Button { Style = StyleFor("SecondaryButton"), IsVisible = false };
        EarlierButton.Clicked += OnEarlierClicked;
        racesStack.Children.Add(EarlierButton);

        EarlierList = new VerticalStackLayout { Spacing = 8d, IsVisible = false };
        BindableLayout.SetItemTemplate(EarlierList, new DataTemplate(new EarlierTemplate { root = this }.LoadDataTemplate));
        racesStack.Children.Add(EarlierList);

        RacesCard = new Frame { Style = StyleFor("Card"), IsVisible = false, Content = racesStack };
        body.Children.Add(RacesCard);

        body.Children.Add(new Label
        {
            Text = "Anyone can set a club up on clubsite.example, and SyneVan does not check who they are, so make sure the club is the one you mean before you join one of its races.",
            Style = StyleFor("Caption"),
            LineBreakMode = LineBreakMode.WordWrap
        });

        Scroller = new ScrollView { Content = body };
        Content = Scroller;
    }

    /// <summary>A section icon, centred beside its header.</summary>
    static IconView Icon(MenuIcon icon)
    {
        var view = new IconView { VerticalOptions = LayoutOptions.Center };
        view.SetValue(IconView.IconProperty, icon);
        return view;
    }

    /// <summary>A style from the page's or the app's resources.</summary>
    Style? StyleFor(string key) => Resource(key) as Style;

    /// <summary>Looks a resource up on the page first, then in the app.</summary>
    object? Resource(string key)
    {
        if (Resources.TryGetValue(key, out var local))
        {
            return local;
        }

        // A key found in neither dictionary, or a missing application, gives null, so StyleFor
        // then yields no style.
        return Application.Current != null && Application.Current.Resources.TryGetValue(key, out var shared) ? shared : null;
    }
}
