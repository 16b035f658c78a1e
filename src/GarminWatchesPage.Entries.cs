using Microsoft.Maui.Controls;

namespace SyneVan;

// Plain-English comparison of Garmin watches for offshore sailing and racing, and our
// top picks.
public partial class GarminWatchesPage : ContentPage {
    public GarminWatchesPage() {
        InitializeComponent();

        // This must follow InitializeComponent, because WatchList only exists once the XAML has
        // been loaded.
        BindableLayout.SetItemsSource(WatchList, Watches);

        // The two watch faces drawn in the app: on watch, and off watch and asleep.
        WatchOnMock.Drawable = WatchMock.PoseSource(true);
        WatchAsleepMock.Drawable = WatchMock.PoseSource(false);
    }

    /// <summary>Retail price, text and link, as the bindings need them.</summary>
    private sealed class Offer {
        public Offer(GarminOffer offer) {
            Merchant = offer.Merchant;
            Price = offer.Price;
            Link = offer.Url;
        }

        public string Merchant { get; }
        public string Price { get; }
        public string Link { get; }
    }

    /// <summary>
    /// One watch card's text: scores, then why it suits SyneVan and why not, then
    /// version, material, battery and price.
    /// </summary>
    private sealed class Entry {
        public Entry(GarminWatch watch) {
            // Total is taken as given and is not recomputed from the four parts here. For example,
            // 30, 20, 12 and 18 would need a Total of 80 for the line to add up.
            var scores = $"Our score out of 100: {watch.Suitability} for SyneVan on the watch, {watch.Offshore} for offshore sailing, {watch.Other} for its other features, {watch.Value} for price and looks — {watch.Total} in all.";

            Title = watch.Name;
            Scores = scores;
            // This is the short pill text, such as "Our score 80/100". The full breakdown stays in
            // Scores.
            Score = $"Our score {watch.Total}/100";
            ScreenSize = $"{watch.ScreenSize}-inch screen";
            Intro = watch.Intro;
            Rrp = $"RRP {watch.Rrp}";
            // The array order is the order the sections appear on the card. The single-value
            // fields are wrapped in one-item arrays so every section has the same bullet-list
            // shape.
            Sections = new[] {
                new BulletSection("WHY IT'S AMONG OUR PICKS", watch.ForUs),
                new BulletSection("WORTH KNOWING", watch.AgainstUs),
                new BulletSection("VERSION AND MATERIAL", new[] { watch.VersionAndMaterial }),
                new BulletSection("BATTERY LIFE", new[] { watch.BatteryLife }),
            };
            // When a watch has no retailers, it gets no offers view rather than an empty one.
            Offers = watch.Offers.Count == 0
                ? null
                : new OffersView(watch.Offers.Select(offer => new Offer(offer)).ToArray());
        }

        public string Title { get; }

        // The full score breakdown, spoken as one line.
        public string Scores { get; }

        // What tapping the card opens.
        public string AccessibilityHint => $"Opens in your browser: Garmin's page for the {Title}.";
        public string Score { get; }
        public string ScreenSize { get; }
        public string Intro { get; }
        public string Rrp { get; }
        public IReadOnlyList<BulletSection> Sections { get; }

        // Null when the catalogue lists no retailers for this watch.
        public OffersView? Offers { get; }
    }
}
