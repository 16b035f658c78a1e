/*
 * Renders one menu icon, chosen by Icon, into whatever rectangle the host passes to Draw. Draw
 * takes a square the size of the rectangle's shorter side, centred in it, and picks one of three
 * layouts: a fixed-colour disc with a white glyph for the six icons BadgeColor maps, an optional
 * DiscKey disc with a shrunken glyph inside, or a bare glyph. In every layout it first sets the
 * stroke and fill colour, width, caps and joins on the canvas, then builds a Pen bound to the
 * glyph box and passes it to exactly one glyph method. Glyph methods give shapes in 0..1 box units
 * and the Pen scales them to canvas units. The few instance methods that cut holes read DiscKey,
 * BackKey and TintKey and put the tint fill back when they finish.
 */
namespace SyneVan;

/// <summary>
/// Vector icon renderer for the settings menu screens. Glyphs are
/// built from plain canvas strokes instead of icon fonts so the
/// rendering is identical on every platform and needs no extra
/// assets. Geometry is normalised to a 0..1 box and scaled to the
/// drawing area, and line widths track the icon size, so one drawable
/// serves every row regardless of the icon's on-screen size.
///
/// Brand glyphs (WhatsApp, Instagram, ...) are drawn on their real
/// brand colour rather than the app accent, because they represent
/// other apps and are expected to look like their real logo.
/// </summary>
public sealed partial class MenuIconDrawable : IDrawable
{
    /// <summary>
    /// Fraction of the disc diameter given to the glyph box whenever a disc is drawn, on both the
    /// badge path and the DiscKey path. At 0.54 the box's half-diagonal is 0.27 × 1.414 ≈ 0.382 of
    /// the disc diameter, which is less than the 0.5 radius, so even the box's corners stay inside
    /// the disc. Raising this above about 0.707 would let glyph corners poke past the disc edge.
    /// </summary>
    private const float GlyphInDisc = 0.54f;

    /// <summary>
    /// MenuIcon.None makes Draw return before painting anything, disc included. The setter only
    /// stores the value, so a new icon appears only the next time Draw runs.
    /// </summary>
    public MenuIcon Icon { get; set; }

    /// <summary>
    /// Resource key of the glyph colour. Defaults to the accent, so an
    /// unchanged drawable renders accent-coloured.
    /// Set it to the page background for a knock-out glyph that sits
    /// on a coloured disc - a white hole in the bell badge rather than
    /// a bell printed over it. Ignored for brand badges, which draw
    /// their own fixed colour.
    /// </summary>
    public string TintKey { get; set; } = "BrandTeal";

    /// <summary>
    /// Resource key of the disc behind the glyph, drawn by the
    /// drawable rather than behind it in a view. Left null, the
    /// drawable is just a glyph and the view behind it can paint a
    /// gradient. Set it, together with <see cref="TintKey"/>, for a
    /// badge: the disc and the glyph are drawn by the same object, so
    /// the disc can never sit off-centre against the glyph however the
    /// drawable is sized.
    /// </summary>
    public string DiscKey { get; set; }

    /// <summary>
    /// Resource key of the colour used for knocked-out details when no
    /// disc is drawn.
    /// </summary>
    public string BackKey { get; set; } = "BrandSurface";

    /// <summary>
    /// Stroke width as a fraction of the drawn size.
    /// </summary>
    public float StrokeScale { get; set; } = 0.085f;

    /// <summary>
    /// Maps an icon to a resource key name, not to a colour; pass the result to Resolve to get a
    /// Color. Several icons share a key, such as Sailboat, Flag, Sleep and Passport on "BrandBlue".
    /// Any icon with no arm here falls to "BrandTeal". That covers the chevrons, Trash, Play,
    /// Close, Eye, EyeOff, Share, Download, Filter and the six badge icons. Draw does not call this
    /// method, so its choices affect only callers that read it.
    /// </summary>
    internal static string AccentKey(MenuIcon icon) => icon switch
    {
        MenuIcon.Sailboat => "BrandBlue",
        MenuIcon.Crew => "BrandOrchid",
        MenuIcon.Clock => "BrandPurple",
        MenuIcon.ClockPlus => "BrandPurple",
        MenuIcon.Fleet => "BrandGreen",
        MenuIcon.Checklist => "BrandLime",
        MenuIcon.Book => "BrandLightBlue",
        MenuIcon.Flag => "BrandBlue",
        MenuIcon.Calendar => "BrandMagenta",
        MenuIcon.Chart => "BrandForest",
        MenuIcon.Course => "BrandCyan",
        MenuIcon.Wheel => "BrandOrange",
        MenuIcon.Wave => "BrandCyan",
        MenuIcon.Bars => "BrandLime",
        MenuIcon.Trophy => "BrandAmber",
        MenuIcon.Box => "BrandBrown",
        MenuIcon.Warning => "BrandCoral",
        MenuIcon.Camera => "BrandViolet",
        MenuIcon.Swap => "BrandGreen",
        MenuIcon.Device => "BrandTeal",
        MenuIcon.Display => "BrandAmber",
        MenuIcon.AutoTheme => "BrandAmber",
        MenuIcon.Cloud => "BrandLightBlue",
        MenuIcon.Handshake => "BrandForest",
        MenuIcon.Smartwatch => "BrandForest",
        MenuIcon.Info => "BrandViolet",
        MenuIcon.Tools => "BrandBrown",
        MenuIcon.Doc => "BrandSlate",
        MenuIcon.Bell => "BrandRose",
        MenuIcon.Cog => "BrandSlate",
        MenuIcon.Bag => "BrandBrown",
        MenuIcon.Sleep => "BrandBlue",
        MenuIcon.Stars => "BrandViolet",
        MenuIcon.Pin => "BrandMuted",
        MenuIcon.Stopwatch => "BrandForest",
        MenuIcon.Sun => "BrandAmber",
        MenuIcon.RangeArrows => "BrandCyan",
        MenuIcon.Person => "BrandLightBlue",
        MenuIcon.PersonStar => "BrandMagenta",
        MenuIcon.PersonEdit => "BrandPurple",
        MenuIcon.PersonAdd => "BrandCyan",
        MenuIcon.Phone => "BrandGreen",
        MenuIcon.Mail => "BrandOrange",
        MenuIcon.Shield => "BrandCoral",
        MenuIcon.Heart => "BrandRose",
        MenuIcon.Passport => "BrandBlue",
        MenuIcon.Compass => "BrandTeal",
        MenuIcon.Anchor => "BrandSlate",
        MenuIcon.Winch => "BrandBrown",
        MenuIcon.Pill => "BrandCoral",
        MenuIcon.Droplet => "BrandLightBlue",
        MenuIcon.Meal => "BrandLime",
        MenuIcon.Podium => "BrandRose",
        MenuIcon.Globe => "BrandForest",
        MenuIcon.Rosette => "BrandOrchid",
        MenuIcon.Moon => "BrandViolet",
        MenuIcon.Sunset => "BrandOrange",
        MenuIcon.Seasick => "BrandCoral",
        MenuIcon.Star => "BrandAmber",
        MenuIcon.Shuffle => "BrandGreen",
        MenuIcon.Rotate => "BrandTeal",
        MenuIcon.Hand => "BrandOrange",
        MenuIcon.Image => "BrandViolet",
        MenuIcon.Plus => "BrandTeal",
        MenuIcon.Pencil => "BrandRose",
        MenuIcon.Check => "BrandGreen",
        MenuIcon.Save => "BrandBlue",
        MenuIcon.Search => "BrandBlue",
        MenuIcon.Link => "BrandBlue",
        MenuIcon.Rig => "BrandTeal",
        MenuIcon.Trimmer => "BrandForest",
        MenuIcon.Horizon => "BrandCyan",
        MenuIcon.Medal => "BrandAmber",
        _ => "BrandTeal",
    };

    // Brand colours: used for the badge fills and for social glyphs,
    // which are the brands' own marks rather than app semantics.
    private static readonly Color WhatsAppGreen = Color.FromArgb("#25D366");
    /// <summary>
    /// BadgeColor reads these for the disc fills. Chat also reads WhatsAppGreen for the handset it
    /// paints over its white bubble, so that handset matches the disc under it. Changing the green
    /// therefore recolours both.
    /// </summary>
    private static readonly Color InstagramPink = Color.FromArgb("#E4405F");
    private static readonly Color FacebookBlue = Color.FromArgb("#1877F2");
    private static readonly Color XBlack = Color.FromArgb("#000000");
    private static readonly Color YouTubeRed = Color.FromArgb("#FF0000");

    /// <summary>
    /// The disc colour for glyphs drawn as badges. Null means the glyph
    /// is drawn plainly in the tint colour.
    /// </summary>
    private static Color BadgeColor(MenuIcon icon) => icon switch
    {
        MenuIcon.Chat => WhatsAppGreen,
        MenuIcon.Instagram => InstagramPink,
        MenuIcon.Facebook => FacebookBlue,
        MenuIcon.X => XBlack,
        MenuIcon.YouTube => YouTubeRed,
        MenuIcon.Web => Resolve("BrandTeal", Colors.Teal),
        _ => null,
    };

    /// <summary>
    /// The work happens in three stages. The early exit handles a zero size or None. The badge
    /// branch paints its own disc and glyph, then returns. Otherwise the optional DiscKey disc is
    /// painted, canvas state is set from TintKey and StrokeScale, and the glyph method runs. Canvas
    /// colours and stroke settings are assigned but never restored, so whatever the last glyph
    /// method leaves set stays on the canvas afterwards.
    /// </summary>
    public void Draw(ICanvas canvas, RectF dirtyRect)
    {
        // Using the shorter side keeps every glyph square, whatever shape the host rectangle has.
        // For a 100 × 40 rectangle, size is 40 and the glyph occupies the middle 40 × 40 square,
        // with 30 units left empty on each side.
        float size = Math.Min(dirtyRect.Width, dirtyRect.Height);
        // A rectangle with a zero or negative side gives size ≤ 0 and draws nothing. None also
        // draws nothing, and neither case touches the canvas state.
        if (size <= 0 || Icon == MenuIcon.None)
        {
            return;
        }

        // Every circle and glyph box below is centred on this point, which is why a disc and its
        // glyph always line up.
        float cx = dirtyRect.Center.X;
        float cy = dirtyRect.Center.Y;

        // A non-null result means this icon is a brand badge. Its disc colour comes from here, and
        // TintKey, DiscKey and BackKey play no part in it.
        Color badge = BadgeColor(Icon);
        if (badge is not null)
        {
            // A solid disc in the logo colour with the logo glyph knocked
            // out white.
            canvas.FillColor = badge;
            // Radius size / 2 makes the disc exactly as wide as the shorter side of the rectangle,
            // so it touches two opposite edges.
            canvas.FillCircle(cx, cy, size / 2f);
            // Worked example: a 40 × 60 rectangle gives size 40, so the disc radius is 20 and the
            // glyph box is 40 × 0.54 = 21.6 units, starting at (cx − 10.8, cy − 10.8).
            float inner = size * GlyphInDisc;
            var innerOrigin = new PointF(cx - inner / 2f, cy - inner / 2f);
            canvas.StrokeColor = Colors.White;
            canvas.FillColor = Colors.White;
            // The width follows the inner box, not the disc: 21.6 × 0.085 ≈ 1.84 units. Math.Max
            // keeps at least a one-unit line, so a tiny badge still shows its strokes.
            canvas.StrokeSize = Math.Max(1f, inner * StrokeScale);
            canvas.StrokeLineCap = LineCap.Round;
            canvas.StrokeLineJoin = LineJoin.Round;
            // This Pen maps 0..1 coordinates onto the 21.6-unit inner box. That lets brand glyph
            // methods use nearly the whole 0..1 range and still sit inside the disc.
            var badgeP = new Pen(canvas, innerOrigin, inner);
            // Only the six icons BadgeColor maps can reach this switch, and each has its own case.
            switch (Icon)
            {
                case MenuIcon.Chat: Chat(badgeP); break;
                case MenuIcon.Web: Web(badgeP); break;
                case MenuIcon.Instagram: Instagram(badgeP); break;
                case MenuIcon.Facebook: Facebook(badgeP); break;
                case MenuIcon.X: XMark(badgeP); break;
                case MenuIcon.YouTube: YouTube(badgeP); break;
            }
            // Returning here skips the DiscKey disc and the tint setup below. A brand badge
            // therefore never takes a second disc or the accent colour.
            return;
        }

        // With DiscKey null, no disc is painted and size keeps its full value, so the glyph fills
        // the whole square.
        if (DiscKey is not null)
        {
            // The disc lives in the drawable so its centre is this
            // icon's centre by construction.
            canvas.FillColor = Resolve(DiscKey, Colors.Teal);
            canvas.FillCircle(cx, cy, size / 2f);
            // The glyph box is shrunk after the disc is painted, so the disc keeps the full radius
            // while the glyph takes 54% of it. Worked example: a 48 × 48 rectangle gives a 24-unit
            // disc radius and a glyph box of 25.92 units.
            size *= GlyphInDisc;
        }

        // This corner is the box's top-left point. It is taken after any shrink, so the box stays
        // centred on (cx, cy) either way.
        var origin = new PointF(cx - size / 2f, cy - size / 2f);
        // When TintKey's resource is missing, or is not a Color, the glyph falls back to teal.
        Color tint = Resolve(TintKey, Colors.Teal);
        canvas.StrokeColor = tint;
        canvas.FillColor = tint;
        // The width is taken from the possibly shrunken size, so a glyph on a disc gets
        // proportionally thinner lines. Worked example: 25.92 × 0.085 ≈ 2.20 units on the 48-unit
        // disc above, against 4.08 units for a bare 48-unit glyph.
        canvas.StrokeSize = Math.Max(1f, size * StrokeScale);
        // Round caps and joins matter for shapes that end on their own start point instead of
        // closing, such as Heart and Droplet. They also soften the many short open strokes.
        canvas.StrokeLineCap = LineCap.Round;
        canvas.StrokeLineJoin = LineJoin.Round;
        // Glyph methods get only this Pen, so they can only draw inside the box it was built with.
        var p = new Pen(canvas, origin, size);

        // An icon value with no case here paints the disc, if any, and no glyph.
        switch (Icon)
        {
            case MenuIcon.Sailboat:
                Sailboat(p);
                break;

            case MenuIcon.Crew:
                Crew(p);
                break;

            case MenuIcon.Clock:
                Clock(p);
                break;

            case MenuIcon.Fleet:
                Fleet(p);
                break;

            case MenuIcon.Checklist:
                Checklist(p);
                break;

            case MenuIcon.Book:
                Book(p);
                break;

            case MenuIcon.Flag:
                Flag(p);
                break;

            case MenuIcon.Calendar:
                Calendar(p);
                break;

            case MenuIcon.Chart:
                Chart(p);
                break;

            case MenuIcon.Course:
                Course(p);
                break;

            case MenuIcon.Wheel:
                Wheel(p);
                break;

            case MenuIcon.Wave:
                Wave(p);
                break;

            case MenuIcon.Bars:
                Bars(p);
                break;

            case MenuIcon.Trophy:
                Trophy(p);
                break;

            case MenuIcon.Box:
                Box(p);
                break;

            case MenuIcon.Warning:
                Warning(p);
                break;

            case MenuIcon.Camera:
                Camera(p);
                break;

            case MenuIcon.Chevron:
                Chevron(p);
                break;

            case MenuIcon.Chat:
                Chat(p);
                break;

            case MenuIcon.Swap:
                Swap(p);
                break;

            case MenuIcon.Device:
                Device(p);
                break;

            case MenuIcon.Display:
                Display(p);
                break;

            case MenuIcon.Cloud:
                Cloud(p);
                break;

            case MenuIcon.Handshake:
                Handshake(p);
                break;

            case MenuIcon.Smartwatch:
                Smartwatch(p);
                break;

            case MenuIcon.Info:
                Info(p);
                break;

            case MenuIcon.Trimmer:
                Trimmer(p);
                break;

            case MenuIcon.Tools:
                Tools(p);
                break;

            case MenuIcon.Doc:
                Doc(p);
                break;

            case MenuIcon.Bell:
                Bell(p);
                break;

            case MenuIcon.Cog:
                Cog(p);
                break;

            case MenuIcon.Person:
                Person(p);
                break;

            case MenuIcon.PersonStar:
                PersonStar(p);
                break;

            case MenuIcon.PersonEdit:
                PersonEdit(p);
                break;

            case MenuIcon.Sleep:
                Sleep(p);
                break;

            case MenuIcon.Stars:
                Stars(p);
                break;

            case MenuIcon.Pin:
                Pin(p);
                break;

            case MenuIcon.Stopwatch:
                Stopwatch(p);
                break;

            case MenuIcon.Sun:
                Sun(p);
                break;

            case MenuIcon.AutoTheme:
                AutoTheme(p);
                break;

            case MenuIcon.RangeArrows:
                RangeArrows(p);
                break;

            case MenuIcon.Check:
                Check(p);
                break;

            case MenuIcon.Save:
                SaveDisk(p);
                break;

            case MenuIcon.Pencil:
                Pencil(p);
                break;

            case MenuIcon.Trash:
                Trash(p);
                break;

            case MenuIcon.Phone:
                Phone(p);
                break;

            case MenuIcon.Mail:
                Mail(p);
                break;

            case MenuIcon.Shield:
                Shield(p);
                break;

            case MenuIcon.Heart:
                Heart(p);
                break;

            case MenuIcon.Passport:
                Passport(p);
                break;

            case MenuIcon.Compass:
                Compass(p);
                break;

            case MenuIcon.Anchor:
                Anchor(p);
                break;

            case MenuIcon.Winch:
                Winch(p);
                break;

            case MenuIcon.Pill:
                Pill(p);
                break;

            case MenuIcon.Droplet:
                Droplet(p);
                break;

            case MenuIcon.Meal:
                Meal(p);
                break;

            case MenuIcon.Podium:
                Podium(p);
                break;

            case MenuIcon.Globe:
                Globe(p);
                break;

            case MenuIcon.Rosette:
                Rosette(p);
                break;

            case MenuIcon.ChevronDown:
                ChevronDown(p);
                break;

            case MenuIcon.Plus:
                Plus(p);
                break;

            case MenuIcon.Play:
                Play(p);
                break;

            case MenuIcon.Close:
                Close(p);
                break;

            case MenuIcon.Image:
                Image(p);
                break;

            case MenuIcon.Share:
                Share(p);
                break;

            case MenuIcon.Download:
                Download(p);
                break;

            case MenuIcon.Search:
                Search(p);
                break;

            case MenuIcon.Filter:
                Filter(p);
                break;

            case MenuIcon.Link:
                Link(p);
                break;

            case MenuIcon.PersonAdd:
                PersonAdd(p);
                break;

            case MenuIcon.Shuffle:
                Shuffle(p);
                break;

            case MenuIcon.Star:
                StarOutline(p);
                break;

            case MenuIcon.Rotate:
                Rotate(p);
                break;

            case MenuIcon.Hand:
                Hand(p);
                break;

            case MenuIcon.ChevronUp:
                ChevronUp(p);
                break;

            case MenuIcon.Seasick:
                Seasick(p);
                break;

            case MenuIcon.Sunset:
                Sunset(p);
                break;

            case MenuIcon.Moon:
                Moon(p);
                break;

            case MenuIcon.ClockPlus:
                ClockPlus(p);
                break;

            case MenuIcon.Bag:
                Bag(p);
                break;

            case MenuIcon.Rig:
                Rig(p);
                break;

            case MenuIcon.Eye:
                Eye(p);
                break;

            case MenuIcon.EyeOff:
                EyeOff(p);
                break;

            case MenuIcon.Horizon:
                Horizon(p);
                break;

            case MenuIcon.Medal:
                Medal(p);
                break;

            case MenuIcon.Web:
            case MenuIcon.Instagram:
            case MenuIcon.Facebook:
            case MenuIcon.X:
            case MenuIcon.YouTube:
                // Brand marks are only drawn as badges, on the path above.
                break;
        }
    }

    /// <summary>
    /// Draws open and closed paths in the tint colour. No separate mast line is drawn; the mast is
    /// implied by the 0.08-wide gap between the two sails at x 0.46 and 0.54.
    /// </summary>
    private static void Sailboat(Pen p)
    {
        // Reference: sailboat (https://lucide.dev/icons/sailboat).
        // A hull with two triangular sails either side of the mast.
        var hull = p.Path();
        // A quadratic curve does not reach its control point. The hull's lowest point is 0.25 ×
        // 0.72 + 0.5 × 0.94 + 0.25 × 0.72 = 0.83, not 0.94.
        hull.MoveTo(p.At(0.1f, 0.72f));
        hull.QuadTo(p.At(0.5f, 0.94f), p.At(0.9f, 0.72f));
        p.Stroke(hull);
        var foresail = p.Path();
        // Both sails are right triangles whose bottom edge sits at y 0.66, just above where the
        // hull starts at 0.72.
        foresail.MoveTo(p.At(0.54f, 0.1f));
        foresail.LineTo(p.At(0.54f, 0.66f));
        foresail.LineTo(p.At(0.84f, 0.66f));
        foresail.Close();
        p.Stroke(foresail);
        var mainsail = p.Path();
        mainsail.MoveTo(p.At(0.46f, 0.22f));
        mainsail.LineTo(p.At(0.46f, 0.66f));
        mainsail.LineTo(p.At(0.2f, 0.66f));
        mainsail.Close();
        p.Stroke(mainsail);
    }

    /// <summary>
    /// Draws a larger front figure (head radius 0.14) and a smaller back figure (0.11). The back
    /// figure's shoulders start at x 0.56, where the front shoulders end, so the two read as
    /// overlapping.
    /// </summary>
    private static void Crew(Pen p)
    {
        // Reference: users (https://lucide.dev/icons/users).
        // Two figures, each a head circle over a shoulders arc.
        p.Circle(0.34f, 0.30f, 0.14f);
        var shoulders = p.Path();
        shoulders.MoveTo(p.At(0.12f, 0.80f));
        shoulders.QuadTo(p.At(0.34f, 0.46f), p.At(0.56f, 0.80f));
        p.Stroke(shoulders);
        p.Circle(0.71f, 0.38f, 0.11f);
        var back = p.Path();
        back.MoveTo(p.At(0.56f, 0.82f));
        back.QuadTo(p.At(0.72f, 0.56f), p.At(0.90f, 0.82f));
        p.Stroke(back);
    }

    private static void Clock(Pen p)
    {
        // Reference: alarm-clock (https://lucide.dev/icons/alarm-clock).
        p.Circle(0.5f, 0.5f, 0.36f);
        // Both hands start at the dial centre. The upright hand is 0.24 long, and the other points
        // to the lower right, inside the 0.36 ring.
        p.Line(0.5f, 0.5f, 0.5f, 0.26f);
        p.Line(0.5f, 0.5f, 0.68f, 0.58f);
    }

    /// <summary>
    /// Both sails stand on the same base line at y 0.68. The water rule at 0.82 sits 0.14 below it.
    /// </summary>
    private static void Fleet(Pen p)
    {
        // Two triangular sails of different heights over a shared
        // water line.
        var bow = p.Path();
        // This sail is taller (from 0.18) than the other (from 0.30), which gives the pair
        // different heights.
        bow.MoveTo(p.At(0.3f, 0.18f));
        bow.LineTo(p.At(0.3f, 0.68f));
        bow.LineTo(p.At(0.1f, 0.68f));
        bow.Close();
        p.Stroke(bow);
        var stern = p.Path();
        stern.MoveTo(p.At(0.62f, 0.30f));
        stern.LineTo(p.At(0.62f, 0.68f));
        stern.LineTo(p.At(0.86f, 0.68f));
        stern.Close();
        p.Stroke(stern);
        p.Line(0.08f, 0.82f, 0.92f, 0.82f);
    }

    private static void Checklist(Pen p)
    {
        // Reference: list-checks (https://lucide.dev/icons/list-checks).
        // Three sign-off rows: a check mark before each line.
        for (var i = 0; i < 3; i++)
        {
            // The rows fall at y 0.26, 0.50 and 0.74. Each tick drops 0.10 below its row line and
            // then rises 0.10 above it. The last tick spans 0.64 to 0.84 vertically.
            float y = 0.26f + i * 0.24f;
            var tick = p.Path();
            tick.MoveTo(p.At(0.10f, y));
            tick.LineTo(p.At(0.20f, y + 0.10f));
            tick.LineTo(p.At(0.36f, y - 0.10f));
            p.Stroke(tick);
            p.Line(0.48f, y, 0.90f, y);
        }
    }

    /// <summary>
    /// Both covers start at the spine top (0.5, 0.28) and end at its bottom (0.5, 0.84). The spine
    /// line drawn last joins those end points.
    /// </summary>
    private static void Book(Pen p)
    {
        // Reference: book-open (https://lucide.dev/icons/book-open).
        var leftCover = p.Path();
        leftCover.MoveTo(p.At(0.5f, 0.28f));
        leftCover.QuadTo(p.At(0.3f, 0.16f), p.At(0.10f, 0.22f));
        leftCover.LineTo(p.At(0.10f, 0.76f));
        leftCover.QuadTo(p.At(0.30f, 0.70f), p.At(0.5f, 0.84f));
        p.Stroke(leftCover);
        var rightCover = p.Path();
        rightCover.MoveTo(p.At(0.5f, 0.28f));
        rightCover.QuadTo(p.At(0.7f, 0.16f), p.At(0.90f, 0.22f));
        rightCover.LineTo(p.At(0.90f, 0.76f));
        rightCover.QuadTo(p.At(0.70f, 0.70f), p.At(0.5f, 0.84f));
        p.Stroke(rightCover);
        p.Line(0.5f, 0.28f, 0.5f, 0.84f);
    }

    /// <summary>
    /// An instance method because it reads DiscKey, BackKey and TintKey for the cut-out panel.
    /// </summary>
    private void Flag(Pen p)
    {
        p.Line(0.24f, 0.10f, 0.24f, 0.92f);
        // The flag spans x 0.24–0.86 and y 0.16–0.58, and the pole runs along its left edge.
        p.FillRect(0.24f, 0.16f, 0.62f, 0.42f);
        // Knocked-out panel in the flag: the disc behind the glyph
        // colour, not white, so the icon is usable on a badge as well
        // as on the background.
        p.FillRect(
            Resolve(DiscKey ?? BackKey, Colors.White),
            0.42f, 0.27f, 0.26f, 0.20f);
        // The colour overload of FillRect leaves the canvas fill set to the hole colour. This puts
        // the tint back so the canvas ends on the glyph colour.
        p.SetFill(Resolve(TintKey, Colors.Teal));
    }

    private static void Calendar(Pen p)
    {
        // Reference: calendar-days (https://lucide.dev/icons/calendar-days).
        // Two binding tabs, the page, a header rule and a row of dots.
        p.Line(0.32f, 0.10f, 0.32f, 0.28f);
        p.Line(0.68f, 0.10f, 0.68f, 0.28f);
        p.RoundedRect(0.10f, 0.20f, 0.80f, 0.70f, 0.10f);
        p.Line(0.1f, 0.42f, 0.9f, 0.42f);
        // Three dots spaced 0.2 apart, centred on x 0.5, on a row under the header rule at 0.42.
        foreach (float x in new[] { 0.3f, 0.5f, 0.7f })
        {
            p.Dot(x, 0.64f, 0.05f);
        }
    }

    /// <summary>
    /// A departure ring at the upper left and a destination ring at the lower right, joined by a
    /// two-segment curve. The curve ends at (0.69, 0.70), and the arrowhead is drawn at that point.
    /// </summary>
    private static void Course(Pen p)
    {
        // A route from a departure ring at top-left to a destination
        // ring at bottom-right, ending in an arrowhead.
        p.Circle(0.22f, 0.24f, 0.11f);
        p.Circle(0.78f, 0.76f, 0.11f);
        var route = p.Path();
        route.MoveTo(p.At(0.30f, 0.29f));
        route.QuadTo(p.At(0.74f, 0.26f), p.At(0.61f, 0.52f));
        route.QuadTo(p.At(0.52f, 0.68f), p.At(0.69f, 0.70f));
        p.Stroke(route);
        // The arrowhead is two separate lines meeting at the route's end point (0.69, 0.70). One
        // comes from above and one from the left.
        p.Line(0.61f, 0.59f, 0.69f, 0.70f);
        p.Line(0.69f, 0.70f, 0.56f, 0.70f);
    }

    /// <summary>
    /// An instance method because it reads DiscKey and TintKey. Without a disc, TintKey does not
    /// colour the lit cells; they always resolve "BrandTeal".
    /// </summary>
    private void Chart(Pen p)
    {
        // A three-by-three grid of cells. On a disc every lit cell takes
        // the tint and unlit cells are left out; without a disc lit cells
        // are accent and unlit cells the alert colour.
        bool hasDisc = DiscKey is not null;
        Color accent = hasDisc ? Resolve(TintKey, Colors.Teal)
                               : Resolve("BrandTeal", Colors.Teal);
        // A null off colour tells ChartRow to skip unlit cells, so a disc shows through where they
        // would be.
        Color alert = hasDisc ? null
                              : Resolve("BrandCoral", Colors.Red);
        // The three rows light cells 1–2, 2–3 and 1–3, so six of the nine cells are lit. Each
        // column is lit in exactly two rows.
        ChartRow(p, accent, alert, 0.18f, s1: true, s2: true, s3: false);
        ChartRow(p, accent, alert, 0.44f, s1: false, s2: true, s3: true);
        ChartRow(p, accent, alert, 0.70f, s1: true, s2: false, s3: true);
        // ChartRow sets the fill for every cell it paints, so this puts the tint back before Draw
        // returns.
        p.SetFill(Resolve(TintKey, Colors.Teal));
    }

    private static void ChartRow(Pen p, Color on, Color off, float y,
        bool s1, bool s2, bool s3)
    {
        // Worked example: the bar width is 0.71 / 3 ≈ 0.2367. The cells start at x 0.1, 0.3667 and
        // 0.6333, so the row runs from 0.1 to 0.87: three bars plus two 0.03 gaps.
        const float barW = (1f - 0.29f) / 3f;
        const float bh = 0.16f;
        const float gap = 0.03f;
        // This local function captures p, y, on and off. The only per-cell inputs are the lit flag
        // and the left edge.
        void Cell(bool lit, float x)
        {
            Color fill = lit ? on : off;
            // Only the unlit colour can be null, which happens in Chart when a disc is drawn. A
            // null fill paints nothing, leaving a hole in the grid.
            if (fill is null)
            {
                return;
            }
            p.FillRect(fill, x, y, barW, bh);
        }
        Cell(s1, 0.1f);
        Cell(s2, 0.1f + (barW + gap));
        Cell(s3, 0.1f + 2 * (barW + gap));
    }

    /// <summary>
    /// A rim of radius 0.40, a hub of 0.08, and three spokes 120° apart.
    /// </summary>
    private static void Wheel(Pen p)
    {
        // A rim with a small hub and three spokes.
        p.Circle(0.5f, 0.5f, 0.40f);
        p.Circle(0.5f, 0.5f, 0.08f);
        // The canvas's y axis points down, so 90° is straight down. 210° and 330° point to the
        // upper left and upper right.
        foreach (double angle in new double[] { 210, 330, 90 })
        {
            double a = angle * Math.PI / 180d;
            float dx = (float)Math.Cos(a);
            float dy = (float)Math.Sin(a);
            // Each spoke starts on the hub's edge (radius 0.08) and ends on the rim (0.40), so it
            // bridges the gap without crossing either circle.
            p.Line(0.5f + dx * 0.08f, 0.5f + dy * 0.08f,
                0.5f + dx * 0.40f, 0.5f + dy * 0.40f);
        }
    }

    private static void Wave(Pen p)
    {
        // Two stacked waves, each two cubic swells across the icon.
        foreach (float y in new[] { 0.38f, 0.66f })
        {
            var wave = p.Path();
            wave.MoveTo(p.At(0.08f, y));
            // The first control point lies above the line and the second below, so each segment
            // rises and then dips. The segment returns to y at its end, so the next one carries on
            // from the same height.
            wave.CurveTo(p.At(0.22f, y - 0.18f), p.At(0.36f, y + 0.16f), p.At(0.5f, y));
            wave.CurveTo(p.At(0.64f, y - 0.18f), p.At(0.78f, y + 0.16f), p.At(0.92f, y));
            p.Stroke(wave);
        }
    }

    private static void Bars(Pen p)
    {
        // Four vertical bars at staggered heights.
        p.Line(0.18f, 0.30f, 0.18f, 0.80f);
        p.Line(0.39f, 0.16f, 0.39f, 0.62f);
        p.Line(0.61f, 0.40f, 0.61f, 0.88f);
        p.Line(0.82f, 0.24f, 0.82f, 0.70f);
    }

    private static void Trophy(Pen p)
    {
        // Reference: trophy (https://lucide.dev/icons/trophy).
        // Cup, two handles, stem, and a two-tier base.
        var bowl = p.Path();
        // The rim runs from x 0.3 to 0.7 at y 0.12. The lower curve's lowest point is 0.25 × 0.42
        // + 0.5 × 0.62 + 0.25 × 0.42 = 0.52.
        bowl.MoveTo(p.At(0.3f, 0.12f));
        bowl.LineTo(p.At(0.7f, 0.12f));
        bowl.LineTo(p.At(0.68f, 0.42f));
        bowl.QuadTo(p.At(0.5f, 0.62f), p.At(0.32f, 0.42f));
        bowl.Close();
        p.Stroke(bowl);
        var handleL = p.Path();
        handleL.MoveTo(p.At(0.3f, 0.18f));
        // Each handle is a quadratic curve that runs from near the rim corner out to its control
        // point side and back to the bowl's side at y about 0.40.
        handleL.QuadTo(p.At(0.1f, 0.28f), p.At(0.31f, 0.40f));
        p.Stroke(handleL);
        var handleR = p.Path();
        handleR.MoveTo(p.At(0.7f, 0.18f));
        handleR.QuadTo(p.At(0.9f, 0.28f), p.At(0.69f, 0.40f));
        p.Stroke(handleR);
        // The stem runs down to the short rule at 0.74. The wider rule at 0.88 forms the foot
        // under it.
        p.Line(0.5f, 0.58f, 0.5f, 0.74f);
        p.Line(0.32f, 0.88f, 0.68f, 0.88f);
        p.Line(0.4f, 0.74f, 0.6f, 0.74f);
    }

    private static void Swap(Pen p)
    {
        // Two opposed arrows: right along the top, left along the bottom.
        p.Line(0.14f, 0.36f, 0.86f, 0.36f);
        var rightHead = p.Path();
        rightHead.MoveTo(p.At(0.68f, 0.22f));
        rightHead.LineTo(p.At(0.86f, 0.36f));
        rightHead.LineTo(p.At(0.68f, 0.50f));
        p.Stroke(rightHead);
        p.Line(0.86f, 0.64f, 0.14f, 0.64f);
        var leftHead = p.Path();
        leftHead.MoveTo(p.At(0.32f, 0.50f));
        leftHead.LineTo(p.At(0.14f, 0.64f));
        leftHead.LineTo(p.At(0.32f, 0.78f));
        p.Stroke(leftHead);
    }

    private static void Box(Pen p)
    {
        // Reference: box (https://lucide.dev/icons/box).
        // Top diamond, the two side faces, and the front edge.
        var outline = p.Path();
        // The top face is a closed diamond with corners at the top, right, front and left.
        outline.MoveTo(p.At(0.5f, 0.1f));
        outline.LineTo(p.At(0.88f, 0.3f));
        outline.LineTo(p.At(0.5f, 0.5f));
        outline.LineTo(p.At(0.12f, 0.3f));
        outline.Close();
        p.Stroke(outline);
        // Despite its name, this path traces the left side, the bottom front corner and the right
        // side in one open stroke. The vertical line that follows adds the front edge.
        var left = p.Path();
        left.MoveTo(p.At(0.12f, 0.3f));
        left.LineTo(p.At(0.12f, 0.68f));
        left.LineTo(p.At(0.5f, 0.9f));
        left.LineTo(p.At(0.88f, 0.68f));
        left.LineTo(p.At(0.88f, 0.3f));
        p.Stroke(left);
        p.Line(0.5f, 0.5f, 0.5f, 0.9f);
    }

    private static void Warning(Pen p)
    {
        // Reference: alert-triangle (https://lucide.dev/icons/alert-triangle).
        // Triangle outline plus an exclamation mark: a vertical bar
        // and a dot below it.
        var tri = p.Path();
        // The triangle's apex is at (0.5, 0.1) and its base at y 0.84. The exclamation bar and dot
        // sit on the vertical centre line.
        tri.MoveTo(p.At(0.5f, 0.1f));
        tri.LineTo(p.At(0.92f, 0.84f));
        tri.LineTo(p.At(0.08f, 0.84f));
        tri.Close();
        p.Stroke(tri);
        p.Line(0.5f, 0.38f, 0.5f, 0.58f);
        p.Dot(0.5f, 0.71f, 0.05f);
    }

    private static void Camera(Pen p)
    {
        // Reference: camera (https://lucide.dev/icons/camera).
        // The viewfinder bump, the body and the lens.
        var bump = p.Path();
        // The bump's feet end at y 0.28, just below the body's top edge at 0.26. They overlap the
        // body outline rather than leaving a gap.
        bump.MoveTo(p.At(0.34f, 0.28f));
        bump.LineTo(p.At(0.42f, 0.14f));
        bump.LineTo(p.At(0.58f, 0.14f));
        bump.LineTo(p.At(0.66f, 0.28f));
        p.Stroke(bump);
        // The body spans y 0.26 to 0.86. The lens ring, centred at 0.56, sits in its middle.
        p.RoundedRect(0.08f, 0.26f, 0.84f, 0.60f, 0.10f);
        p.Circle(0.5f, 0.56f, 0.16f);
    }

    /// <summary>
    /// Builds the shape from two stacked Ellipse rings, short verticals, three sagging wraps, two
    /// flaring cubic sides, a base of two curves and a separate diagonal line. Every part except
    /// that diagonal is centred on x 0.38, so it sits left of the box centre.
    /// </summary>
    private static void Trimmer(Pen p)
    {
        // The small upper ring is 0.28 wide and 0.10 tall. Its vertical sides from 0.18 to 0.25
        // drop into the cap curve below it.
        Ellipse(p, 0.38f, 0.18f, 0.14f, 0.05f);
        p.Line(0.24f, 0.18f, 0.24f, 0.25f);
        p.Line(0.52f, 0.18f, 0.52f, 0.25f);
        var cap = p.Path();
        cap.MoveTo(p.At(0.24f, 0.25f));
        cap.QuadTo(p.At(0.38f, 0.30f), p.At(0.52f, 0.25f));
        p.Stroke(cap);
        // The wider ring is centred at y 0.29 with half-width 0.265, so its left and right
        // extremes land at x 0.115 and 0.645.
        Ellipse(p, 0.38f, 0.29f, 0.265f, 0.07f);
        p.Line(0.21f, 0.36f, 0.21f, 0.46f);
        p.Line(0.55f, 0.36f, 0.55f, 0.46f);
        // Three wraps at y 0.45, 0.53 and 0.59. Each sags to about y + 0.015 at its middle,
        // because a quadratic curve reaches only half of its control offset.
        foreach (float y in new[] { 0.45f, 0.53f, 0.59f })
        {
            var wrap = p.Path();
            wrap.MoveTo(p.At(0.21f, y));
            wrap.QuadTo(p.At(0.38f, y + 0.03f), p.At(0.55f, y));
            p.Stroke(wrap);
        }
        // The flares leave the sides at y 0.60 and curve outward to x 0.11 and 0.65 at y 0.76.
        // There the base curves begin.
        var flareL = p.Path();
        flareL.MoveTo(p.At(0.21f, 0.60f));
        flareL.CurveTo(p.At(0.18f, 0.66f), p.At(0.11f, 0.66f), p.At(0.11f, 0.76f));
        p.Stroke(flareL);
        var flareR = p.Path();
        flareR.MoveTo(p.At(0.55f, 0.60f));
        flareR.CurveTo(p.At(0.58f, 0.66f), p.At(0.65f, 0.66f), p.At(0.65f, 0.76f));
        p.Stroke(flareR);
        p.Line(0.11f, 0.76f, 0.11f, 0.80f);
        p.Line(0.65f, 0.76f, 0.65f, 0.80f);
        var baseTop = p.Path();
        baseTop.MoveTo(p.At(0.11f, 0.76f));
        baseTop.CurveTo(p.At(0.20f, 0.80f), p.At(0.56f, 0.80f), p.At(0.65f, 0.76f));
        p.Stroke(baseTop);
        var baseBottom = p.Path();
        baseBottom.MoveTo(p.At(0.11f, 0.80f));
        baseBottom.CurveTo(p.At(0.14f, 0.88f), p.At(0.62f, 0.88f), p.At(0.65f, 0.80f));
        p.Stroke(baseBottom);
        p.Line(0.5f, 0.51f, 0.89f, 0.62f);
    }

    /// <summary>
    /// Shared helper that strokes an ellipse centred at (cx, cy) with radii rx and ry, all in box
    /// units.
    /// </summary>
    private static void Ellipse(Pen p, float cx, float cy, float rx, float ry)
    {
        // Four cubic quarter arcs approximating an ellipse.
        const float k = 0.5523f;
        var ring = p.Path();
        ring.MoveTo(p.At(cx, cy - ry));
        ring.CurveTo(p.At(cx + rx * k, cy - ry), p.At(cx + rx, cy - ry * k), p.At(cx + rx, cy));
        ring.CurveTo(p.At(cx + rx, cy + ry * k), p.At(cx + rx * k, cy + ry), p.At(cx, cy + ry));
        ring.CurveTo(p.At(cx - rx * k, cy + ry), p.At(cx - rx, cy + ry * k), p.At(cx - rx, cy));
        ring.CurveTo(p.At(cx - rx, cy - ry * k), p.At(cx - rx * k, cy - ry), p.At(cx, cy - ry));
        // The path already ends at its start point. Close makes it a closed figure, so the joint
        // is drawn as a join rather than two caps.
        ring.Close();
        p.Stroke(ring);
    }

    private static void Chevron(Pen p)
    {
        // Reference: chevron-right
        // (https://lucide.dev/icons/chevron-right).
        var glyph = p.Path();
        // The point is at (0.66, 0.50), and the two arms run back to x 0.36 at y 0.18 and 0.82.
        glyph.MoveTo(p.At(0.36f, 0.18f));
        glyph.LineTo(p.At(0.66f, 0.50f));
        glyph.LineTo(p.At(0.36f, 0.82f));
        p.Stroke(glyph);
    }

    private static void Device(Pen p)
    {
        // A phone outline with a speaker slot and home dot, and signal
        // strokes beside it.
        p.RoundedRect(0.2f, 0.1f, 0.42f, 0.80f, 0.08f);
        p.Line(0.34f, 0.20f, 0.48f, 0.20f);
        p.Dot(0.41f, 0.79f, 0.045f);
        p.Line(0.66f, 0.40f, 0.82f, 0.32f);
        p.Line(0.72f, 0.58f, 0.88f, 0.50f);
        p.Line(0.74f, 0.36f, 0.80f, 0.54f);
    }

    /// <summary>
    /// Same layout as Sun, but its rays run from radius 0.30 to 0.42. That leaves a 0.08 gap from
    /// the 0.22 ring instead of Sun's 0.04.
    /// </summary>
    private static void Display(Pen p)
    {
        // Reference: sun (https://lucide.dev/icons/sun).
        // The brightness control: a centre ring with eight rays.
        p.Circle(0.5f, 0.5f, 0.22f);
        // Eight steps of π/4 place a ray every 45°, starting at the right-hand one.
        for (var i = 0; i < 8; i++)
        {
            double angle = i * Math.PI / 4d;
            float dx = (float)Math.Cos(angle);
            float dy = (float)Math.Sin(angle);
            p.Line(0.5f + dx * 0.30f, 0.5f + dy * 0.30f,
                0.5f + dx * 0.42f, 0.5f + dy * 0.42f);
        }
    }

    private static void Cloud(Pen p)
    {
        // A cloud with the sun behind it.
        p.Circle(0.68f, 0.32f, 0.14f);
        var cloud = p.Path();
        cloud.MoveTo(p.At(0.18f, 0.72f));
        cloud.QuadTo(p.At(0.04f, 0.58f), p.At(0.22f, 0.50f));
        cloud.QuadTo(p.At(0.26f, 0.30f), p.At(0.48f, 0.36f));
        cloud.QuadTo(p.At(0.64f, 0.34f), p.At(0.66f, 0.52f));
        cloud.QuadTo(p.At(0.86f, 0.54f), p.At(0.78f, 0.72f));
        cloud.Close();
        p.Stroke(cloud);
    }

    private static void Handshake(Pen p)
    {
        // Two arms meeting in the middle, drawn as open polylines.
        p.Line(0.06f, 0.42f, 0.26f, 0.34f);
        p.Line(0.94f, 0.42f, 0.74f, 0.34f);
        var leftCuff = p.Path();
        leftCuff.MoveTo(p.At(0.26f, 0.34f));
        leftCuff.LineTo(p.At(0.46f, 0.52f));
        leftCuff.LineTo(p.At(0.62f, 0.44f));
        leftCuff.LineTo(p.At(0.74f, 0.34f));
        p.Stroke(leftCuff);
        var rightCuff = p.Path();
        rightCuff.MoveTo(p.At(0.14f, 0.60f));
        rightCuff.LineTo(p.At(0.38f, 0.72f));
        rightCuff.LineTo(p.At(0.60f, 0.66f));
        rightCuff.LineTo(p.At(0.86f, 0.60f));
        p.Stroke(rightCuff);
    }

    private static void Smartwatch(Pen p)
    {
        // A round watch face with hands and a strap above and below.
        p.Circle(0.5f, 0.5f, 0.25f);
        var strap = p.Path();
        strap.MoveTo(p.At(0.40f, 0.27f));
        strap.LineTo(p.At(0.42f, 0.08f));
        strap.LineTo(p.At(0.58f, 0.08f));
        strap.LineTo(p.At(0.60f, 0.27f));
        p.Stroke(strap);
        var strapBottom = p.Path();
        strapBottom.MoveTo(p.At(0.40f, 0.73f));
        strapBottom.LineTo(p.At(0.42f, 0.92f));
        strapBottom.LineTo(p.At(0.58f, 0.92f));
        strapBottom.LineTo(p.At(0.60f, 0.73f));
        p.Stroke(strapBottom);
        p.Line(0.5f, 0.5f, 0.5f, 0.37f);
        p.Line(0.5f, 0.5f, 0.60f, 0.56f);
    }

    private static void Info(Pen p)
    {
        // Reference: Lucide info glyph (https://lucide.dev/icons/info).
        p.Circle(0.5f, 0.5f, 0.38f);
        p.Dot(0.5f, 0.30f, 0.055f);
        p.Line(0.5f, 0.44f, 0.5f, 0.72f);
    }

    /// <summary>
    /// Draws a long diagonal, a four-point head outline near the upper left, a second diagonal
    /// crossing it, and two short end strokes. Each part is a separate path or line.
    /// </summary>
    private static void Tools(Pen p)
    {
        // Crossed tools.
        p.Line(0.30f, 0.30f, 0.74f, 0.74f);
        var head = p.Path();
        head.MoveTo(p.At(0.32f, 0.14f));
        head.LineTo(p.At(0.16f, 0.20f));
        head.LineTo(p.At(0.18f, 0.36f));
        head.LineTo(p.At(0.34f, 0.32f));
        p.Stroke(head);
        p.Line(0.70f, 0.26f, 0.34f, 0.66f);
        p.Line(0.68f, 0.18f, 0.84f, 0.30f);
        p.Line(0.26f, 0.74f, 0.36f, 0.82f);
    }

    private static void Doc(Pen p)
    {
        // A sheet with a folded corner and two text lines.
        var sheet = p.Path();
        sheet.MoveTo(p.At(0.22f, 0.10f));
        sheet.LineTo(p.At(0.60f, 0.10f));
        sheet.LineTo(p.At(0.80f, 0.30f));
        sheet.LineTo(p.At(0.80f, 0.90f));
        sheet.LineTo(p.At(0.22f, 0.90f));
        sheet.Close();
        p.Stroke(sheet);
        var fold = p.Path();
        fold.MoveTo(p.At(0.60f, 0.10f));
        fold.LineTo(p.At(0.60f, 0.30f));
        fold.LineTo(p.At(0.80f, 0.30f));
        p.Stroke(fold);
        p.Line(0.34f, 0.52f, 0.68f, 0.52f);
        p.Line(0.34f, 0.68f, 0.68f, 0.68f);
    }

    private static void Bell(Pen p)
    {
        // Reference: Lucide bell glyph (https://lucide.dev/icons/bell),
        // a closed dome plus the clapper rule below it.
        var dome = p.Path();
        dome.MoveTo(p.At(0.18f, 0.68f));
        dome.QuadTo(p.At(0.28f, 0.62f), p.At(0.28f, 0.44f));
        dome.QuadTo(p.At(0.28f, 0.16f), p.At(0.50f, 0.16f));
        dome.QuadTo(p.At(0.72f, 0.16f), p.At(0.72f, 0.44f));
        dome.QuadTo(p.At(0.72f, 0.62f), p.At(0.82f, 0.68f));
        dome.Close();
        p.Stroke(dome);
        p.Line(0.42f, 0.80f, 0.58f, 0.80f);
    }

    private static void Cog(Pen p)
    {
        // A settings gear: a ring with a hub and eight teeth.
        p.Circle(0.5f, 0.5f, 0.24f);
        p.Circle(0.5f, 0.5f, 0.09f);
        for (var i = 0; i < 8; i++)
        {
            double angle = i * Math.PI / 4d;
            float dx = (float)Math.Cos(angle);
            float dy = (float)Math.Sin(angle);
            p.Line(0.5f + dx * 0.24f, 0.5f + dy * 0.24f,
                0.5f + dx * 0.40f, 0.5f + dy * 0.40f);
        }
    }

    /// <summary>
    /// An instance method because it reads DiscKey, BackKey and TintKey. The order matters: the
    /// tint disc must be painted before the hole colour disc, or the hole would be covered.
    /// </summary>
    private void Sleep(Pen p)
    {
        // A crescent moon: a tint disc with a background-coloured disc
        // knocked out of it.
        p.Dot(0.46f, 0.5f, 0.34f);
        // With a disc drawn, the hole takes the disc colour so it looks cut through to the disc.
        // Otherwise it takes BackKey, white if that key cannot be resolved.
        p.SetFill(Resolve(DiscKey ?? BackKey, Colors.White));
        p.Dot(0.60f, 0.38f, 0.30f);
        p.SetFill(Resolve(TintKey, Colors.Teal));
    }

    /// <summary>
    /// An instance method for the same cut-out reason as Sleep. The sun ring stays centred while
    /// its rays cover only the left half, leaving room for the crescent on the right.
    /// </summary>
    private void AutoTheme(Pen p)
    {
        // Reference: Lucide SunMoon glyph (https://lucide.dev/icons/sun-moon).
        // A sun ring with rays on its left side.
        p.Circle(0.5f, 0.5f, 0.22f);
        // With y pointing down, 135° is lower left, 180° is left and 225° is upper left. The rays
        // run from radius 0.26 to 0.44.
        foreach (double deg in new double[] { 135, 180, 225 })
        {
            double a = deg * Math.PI / 180d;
            float dx = (float)Math.Cos(a);
            float dy = (float)Math.Sin(a);
            p.Line(0.5f + dx * 0.26f, 0.5f + dy * 0.26f,
                0.5f + dx * 0.44f, 0.5f + dy * 0.44f);
        }

        // A crescent on the right: a tint dot with a background-coloured
        // dot knocked out of it.
        p.Dot(0.66f, 0.5f, 0.18f);
        p.SetFill(Resolve(DiscKey ?? BackKey, Colors.White));
        p.Dot(0.73f, 0.43f, 0.15f);
        p.SetFill(Resolve(TintKey, Colors.Teal));
    }

    private static void Stars(Pen p)
    {
        // A filled four-pointed sparkle with a small companion dot.
        var star = p.Path();
        // The sparkle is centred at (0.42, 0.40). Its four outer points lie 0.34 from that centre
        // and its inner corners 0.10 from it on each axis.
        star.MoveTo(p.At(0.42f, 0.06f));
        star.LineTo(p.At(0.52f, 0.30f));
        star.LineTo(p.At(0.76f, 0.40f));
        star.LineTo(p.At(0.52f, 0.50f));
        star.LineTo(p.At(0.42f, 0.74f));
        star.LineTo(p.At(0.32f, 0.50f));
        star.LineTo(p.At(0.08f, 0.40f));
        star.LineTo(p.At(0.32f, 0.30f));
        star.Close();
        // This is filled, not stroked, so it uses the tint fill set in Draw.
        p.Fill(star);
        p.Dot(0.78f, 0.80f, 0.08f);
    }

    private void Pin(Pen p)
    {
        // Reference: map-pin (https://lucide.dev/icons/map-pin).
        // A ring over a pointed tail, with an eyelet dot knocked out
        // in the background colour at the ring's centre.
        p.Circle(0.5f, 0.36f, 0.24f);
        var tail = p.Path();
        tail.MoveTo(p.At(0.32f, 0.52f));
        tail.LineTo(p.At(0.5f, 0.92f));
        tail.LineTo(p.At(0.68f, 0.52f));
        p.Stroke(tail);
        // The eyelet is painted after the ring, in the disc or background colour, and the fill is
        // set back to the tint afterwards.
        p.SetFill(Resolve(DiscKey ?? BackKey, Colors.White));
        p.Dot(0.5f, 0.36f, 0.08f);
        p.SetFill(Resolve(TintKey, Colors.Teal));
    }

    private static void Stopwatch(Pen p)
    {
        // Top button, crown, side button, body ring and one hand.
        p.Line(0.40f, 0.10f, 0.60f, 0.10f);
        p.Line(0.50f, 0.10f, 0.50f, 0.20f);
        p.Line(0.72f, 0.16f, 0.80f, 0.24f);
        p.Circle(0.5f, 0.58f, 0.32f);
        p.Line(0.5f, 0.58f, 0.5f, 0.38f);
    }

    private static void Sun(Pen p)
    {
        // Reference: sun (https://lucide.dev/icons/sun).
        p.Circle(0.5f, 0.5f, 0.22f);
        for (var i = 0; i < 8; i++)
        {
            double angle = i * Math.PI / 4d;
            float dx = (float)Math.Cos(angle);
            float dy = (float)Math.Sin(angle);
            p.Line(0.5f + dx * 0.26f, 0.5f + dy * 0.26f,
                0.5f + dx * 0.44f, 0.5f + dy * 0.44f);
        }
    }

    private static void RangeArrows(Pen p)
    {
        // The shaft spans the full width, and each head is two one-segment paths starting at a
        // shaft end. Both ends therefore show identical heads.
        p.Line(0.14f, 0.5f, 0.86f, 0.5f);
        var left = p.Path();
        left.MoveTo(p.At(0.14f, 0.5f));
        left.LineTo(p.At(0.30f, 0.34f));
        p.Stroke(left);
        var left2 = p.Path();
        left2.MoveTo(p.At(0.14f, 0.5f));
        left2.LineTo(p.At(0.30f, 0.66f));
        p.Stroke(left2);
        var right1 = p.Path();
        right1.MoveTo(p.At(0.86f, 0.5f));
        right1.LineTo(p.At(0.70f, 0.34f));
        p.Stroke(right1);
        var right2 = p.Path();
        right2.MoveTo(p.At(0.86f, 0.5f));
        right2.LineTo(p.At(0.70f, 0.66f));
        p.Stroke(right2);
    }

    private static void Check(Pen p)
    {
        // Reference: check glyph (https://lucide.dev/icons/check)
        var check = p.Path();
        // The short arm runs down to (0.40, 0.76) and the long arm up to (0.82, 0.24).
        check.MoveTo(p.At(0.18f, 0.52f));
        check.LineTo(p.At(0.40f, 0.76f));
        check.LineTo(p.At(0.82f, 0.24f));
        p.Stroke(check);
    }

    private static void SaveDisk(Pen p)
    {
        // Reference: Lucide save (floppy) glyph: body, filled shutter
        // and label.
        p.RoundedRect(0.14f, 0.14f, 0.72f, 0.72f, 0.10f);
        p.FillRect(0.36f, 0.14f, 0.28f, 0.22f);
        p.RoundedRect(0.28f, 0.52f, 0.44f, 0.30f, 0.04f);
    }

    private static void Pencil(Pen p)
    {
        // A pencil body with its nib at the lower left.
        var body = p.Path();
        // The body is a closed quadrilateral slanting up and to the right. The nib shares its two
        // lower corners (0.34, 0.60) and (0.48, 0.74), so the tip joins the body without a gap.
        body.MoveTo(p.At(0.34f, 0.60f));
        body.LineTo(p.At(0.66f, 0.26f));
        body.LineTo(p.At(0.80f, 0.40f));
        body.LineTo(p.At(0.48f, 0.74f));
        body.Close();
        p.Stroke(body);
        var nib = p.Path();
        nib.MoveTo(p.At(0.34f, 0.60f));
        nib.LineTo(p.At(0.24f, 0.84f));
        nib.LineTo(p.At(0.48f, 0.74f));
        p.Stroke(nib);
    }

    private static void Trash(Pen p)
    {
        // Reference: Lucide trash glyph.
        p.Line(0.14f, 0.28f, 0.86f, 0.28f);
        var lid = p.Path();
        lid.MoveTo(p.At(0.38f, 0.28f));
        lid.LineTo(p.At(0.40f, 0.16f));
        lid.LineTo(p.At(0.60f, 0.16f));
        lid.LineTo(p.At(0.62f, 0.28f));
        p.Stroke(lid);
        var bin = p.Path();
        bin.MoveTo(p.At(0.24f, 0.28f));
        bin.LineTo(p.At(0.31f, 0.86f));
        bin.LineTo(p.At(0.69f, 0.86f));
        bin.LineTo(p.At(0.76f, 0.28f));
        p.Stroke(bin);
        p.Line(0.43f, 0.42f, 0.45f, 0.74f);
        p.Line(0.57f, 0.42f, 0.55f, 0.74f);
    }

    private static void Person(Pen p)
    {
        // Reference: user-round glyph
        // (https://lucide.dev/icons/user-round).
        // Head circle plus shoulders.
        p.Circle(0.5f, 0.32f, 0.16f);
        var shoulders = p.Path();
        shoulders.MoveTo(p.At(0.2f, 0.86f));
        shoulders.QuadTo(p.At(0.5f, 0.48f), p.At(0.8f, 0.86f));
        p.Stroke(shoulders);
    }

    private static void PersonStar(Pen p)
    {
        // Reference: Lucide user-star glyph
        // (https://lucide.dev/icons/user-star). A figure with a
        // filled star at the lower right.
        p.Circle(0.38f, 0.28f, 0.15f);
        var shoulders = p.Path();
        shoulders.MoveTo(p.At(0.1f, 0.8f));
        shoulders.QuadTo(p.At(0.38f, 0.44f), p.At(0.62f, 0.70f));
        p.Stroke(shoulders);
        // Star's outer radius is 0.19. The star therefore reaches from y 0.57 at its top point to
        // about x 0.96 at its right point.
        Star(p, 0.78f, 0.76f, 0.19f);
    }

    private static void PersonEdit(Pen p)
    {
        // Reference: Lucide user-pen glyph
        // (https://lucide.dev/icons/user-pen). A figure with a small
        // pencil beside it.
        p.Circle(0.36f, 0.28f, 0.15f);
        var shoulders = p.Path();
        shoulders.MoveTo(p.At(0.08f, 0.8f));
        shoulders.QuadTo(p.At(0.36f, 0.44f), p.At(0.58f, 0.68f));
        p.Stroke(shoulders);
        // The pencil is just two lines: a long diagonal shaft and a short crossing stroke near its
        // upper end.
        p.Line(0.62f, 0.92f, 0.94f, 0.60f);
        p.Line(0.80f, 0.62f, 0.90f, 0.72f);
    }

    /// <summary>
    /// Filled five-pointed star helper. It walks ten vertices 36° apart, alternating between the
    /// outer radius r and an inner radius of 0.45 × r.
    /// </summary>
    private static void Star(Pen p, float cx, float cy, float r)
    {
        var points = p.Path();
        for (var i = 0; i < 10; i++)
        {
            // Starting at −π/2 puts the first point straight up, because y points down. For r 0.19
            // at (0.78, 0.76), vertex 0 is (0.78, 0.57).
            double angle = -Math.PI / 2d + i * Math.PI / 5d;
            float rr = i % 2 == 0 ? r : r * 0.45f;
            float px = cx + (float)Math.Cos(angle) * rr;
            float py = cy + (float)Math.Sin(angle) * rr;
            // The first vertex starts the figure and the other nine are line segments. Close then
            // adds the tenth edge back to the top point.
            if (i == 0)
            {
                points.MoveTo(p.At(px, py));
            }
            else
            {
                points.LineTo(p.At(px, py));
            }
        }
        points.Close();
        p.Fill(points);
    }

    private static void Phone(Pen p)
    {
        // Reference: Lucide phone handset glyph (https://lucide.dev/icons/phone).
        var handset = p.Path();
        // One closed outline traces the handset's outer curve and then its inner notch back to the
        // start.
        handset.MoveTo(p.At(0.24f, 0.14f));
        handset.QuadTo(p.At(0.12f, 0.28f), p.At(0.26f, 0.52f));
        handset.QuadTo(p.At(0.44f, 0.80f), p.At(0.72f, 0.88f));
        handset.QuadTo(p.At(0.86f, 0.82f), p.At(0.88f, 0.66f));
        handset.LineTo(p.At(0.68f, 0.58f));
        handset.LineTo(p.At(0.58f, 0.70f));
        handset.QuadTo(p.At(0.44f, 0.60f), p.At(0.36f, 0.46f));
        handset.LineTo(p.At(0.48f, 0.36f));
        handset.LineTo(p.At(0.40f, 0.16f));
        handset.Close();
        p.Stroke(handset);
    }

    private static void Mail(Pen p)
    {
        // Reference: Lucide mail glyph (https://lucide.dev/icons/mail).
        p.RoundedRect(0.10f, 0.22f, 0.80f, 0.56f, 0.08f);
        // The flap starts 0.04 inside each side of the envelope and meets at (0.50, 0.56), below
        // the envelope's middle.
        var flap = p.Path();
        flap.MoveTo(p.At(0.14f, 0.28f));
        flap.LineTo(p.At(0.50f, 0.56f));
        flap.LineTo(p.At(0.86f, 0.28f));
        p.Stroke(flap);
    }

    private static void Shield(Pen p)
    {
        // Reference: Lucide shield glyph (https://lucide.dev/icons/shield).
        var shield = p.Path();
        // The top is a pointed peak at (0.50, 0.10). The two curved sides meet at the bottom point
        // (0.50, 0.90), and Close joins the upper left corner back to the peak.
        shield.MoveTo(p.At(0.50f, 0.10f));
        shield.LineTo(p.At(0.84f, 0.24f));
        shield.QuadTo(p.At(0.84f, 0.68f), p.At(0.50f, 0.90f));
        shield.QuadTo(p.At(0.16f, 0.68f), p.At(0.16f, 0.24f));
        shield.Close();
        p.Stroke(shield);
        // The cross is centred at (0.50, 0.47) and has arms 0.30 long in both directions.
        p.Line(0.50f, 0.32f, 0.50f, 0.62f);
        p.Line(0.35f, 0.47f, 0.65f, 0.47f);
    }

    private static void Heart(Pen p)
    {
        // Reference: heart glyph (https://lucide.dev/icons/heart).
        var heart = p.Path();
        // The path starts and ends at the bottom point (0.5, 0.86) without Close. The round caps
        // set in Draw hide the meeting point.
        heart.MoveTo(p.At(0.5f, 0.86f));
        heart.QuadTo(p.At(0.1f, 0.56f), p.At(0.22f, 0.30f));
        heart.QuadTo(p.At(0.38f, 0.12f), p.At(0.50f, 0.36f));
        heart.QuadTo(p.At(0.62f, 0.12f), p.At(0.78f, 0.30f));
        heart.QuadTo(p.At(0.9f, 0.56f), p.At(0.5f, 0.86f));
        p.Stroke(heart);
    }

    private static void Passport(Pen p)
    {
        // A booklet with a spine, a portrait ring and two text lines.
        p.RoundedRect(0.22f, 0.10f, 0.58f, 0.80f, 0.08f);
        p.Line(0.31f, 0.12f, 0.31f, 0.88f);
        p.Circle(0.57f, 0.38f, 0.15f);
        p.Line(0.42f, 0.68f, 0.70f, 0.68f);
        p.Line(0.46f, 0.78f, 0.66f, 0.78f);
    }

    /// <summary>
    /// Draws a small ring and plate at the top, vertical lines down the middle, two arrow outlines,
    /// a rounded block with two dots, a cubic bowl, a rim curve and two small rings. Every part is
    /// stroked in the tint, except the two dots, which are filled.
    /// </summary>
    private static void Compass(Pen p)
    {
        p.Circle(0.5f, 0.13f, 0.03f);
        p.RoundedRect(0.453f, 0.14f, 0.112f, 0.025f, 0.01f);
        p.Line(0.4725f, 0.17f, 0.4725f, 0.44f);
        p.Line(0.5269f, 0.17f, 0.5269f, 0.44f);
        p.Line(0.4935f, 0.17f, 0.4935f, 0.48f);
        p.Line(0.5063f, 0.17f, 0.5063f, 0.48f);
        p.Line(0.4725f, 0.44f, 0.4875f, 0.5f);
        p.Line(0.5269f, 0.44f, 0.513f, 0.5f);
        var arrowL = p.Path();
        // This outline and the one that follows are mirror images across x 0.5: each x here equals
        // 1 − x of its partner (0.4737 ↔ 0.5263, 0.3438 ↔ 0.6562). Edit the two together to keep
        // the shape symmetric.
        arrowL.MoveTo(p.At(0.4737f, 0.2166f));
        arrowL.LineTo(p.At(0.3967f, 0.1472f));
        arrowL.LineTo(p.At(0.3438f, 0.2001f));
        arrowL.LineTo(p.At(0.4513f, 0.2858f));
        arrowL.LineTo(p.At(0.3438f, 0.3723f));
        arrowL.LineTo(p.At(0.3967f, 0.4244f));
        arrowL.LineTo(p.At(0.4737f, 0.3471f));
        arrowL.Close();
        p.Stroke(arrowL);
        var arrowR = p.Path();
        arrowR.MoveTo(p.At(0.5263f, 0.2166f));
        arrowR.LineTo(p.At(0.6033f, 0.1472f));
        arrowR.LineTo(p.At(0.6562f, 0.2001f));
        arrowR.LineTo(p.At(0.5487f, 0.2858f));
        arrowR.LineTo(p.At(0.6562f, 0.3723f));
        arrowR.LineTo(p.At(0.6033f, 0.4244f));
        arrowR.LineTo(p.At(0.5263f, 0.3471f));
        arrowR.Close();
        p.Stroke(arrowR);
        var pin = p.Path();
        pin.MoveTo(p.At(0.4333f, 0.5113f));
        pin.QuadTo(p.At(0.4333f, 0.4897f), p.At(0.46f, 0.4897f));
        pin.LineTo(p.At(0.538f, 0.4897f));
        pin.QuadTo(p.At(0.5647f, 0.4897f), p.At(0.5647f, 0.5113f));
        pin.LineTo(p.At(0.5647f, 0.5612f));
        pin.LineTo(p.At(0.4333f, 0.5612f));
        pin.Close();
        p.Stroke(pin);
        p.Dot(0.4706f, 0.5264f, 0.012f);
        p.Dot(0.5269f, 0.5264f, 0.012f);
        var bowl = p.Path();
        // Four cubic segments trace the bowl. The control points at y 0.83 pull the lower edge
        // down past the 0.8012 points the curve passes through.
        bowl.MoveTo(p.At(0.2665f, 0.7461f));
        bowl.CurveTo(p.At(0.2665f, 0.62f), p.At(0.38f, 0.5612f), p.At(0.5f, 0.5612f));
        bowl.CurveTo(p.At(0.62f, 0.5612f), p.At(0.7329f, 0.62f), p.At(0.7329f, 0.7461f));
        bowl.CurveTo(p.At(0.7329f, 0.83f), p.At(0.62f, 0.8012f), p.At(0.5f, 0.8012f));
        bowl.CurveTo(p.At(0.38f, 0.8012f), p.At(0.2665f, 0.83f), p.At(0.2665f, 0.7461f));
        bowl.Close();
        p.Stroke(bowl);
        var rim = p.Path();
        rim.MoveTo(p.At(0.2944f, 0.693f));
        rim.QuadTo(p.At(0.5f, 0.7215f), p.At(0.7079f, 0.693f));
        p.Stroke(rim);
        // These two small rings sit on the bowl's upper sides at y 0.6073.
        p.Circle(0.321f, 0.6073f, 0.031f);
        p.Circle(0.6781f, 0.6073f, 0.031f);
    }

    private static void Anchor(Pen p)
    {
        // Reference: Lucide anchor glyph (https://lucide.dev/icons/anchor).
        p.Circle(0.5f, 0.17f, 0.09f);
        p.Line(0.5f, 0.26f, 0.5f, 0.86f);
        p.Line(0.3f, 0.38f, 0.7f, 0.38f);
        var arc = p.Path();
        arc.MoveTo(p.At(0.18f, 0.58f));
        arc.QuadTo(p.At(0.24f, 0.86f), p.At(0.5f, 0.86f));
        // The hook is two quadratic curves meeting at the shaft's foot (0.5, 0.86), so the arms
        // and the shaft end at one point.
        arc.QuadTo(p.At(0.76f, 0.86f), p.At(0.82f, 0.58f));
        p.Stroke(arc);
    }

    private static void Winch(Pen p)
    {
        // A winch drum: a domed top, three wraps of line and the two
        // sides of the drum.
        var braceL = p.Path();
        // The top curve bulges upward to about y 0.24, halfway to its 0.18 control point.
        braceL.MoveTo(p.At(0.28f, 0.30f));
        braceL.QuadTo(p.At(0.5f, 0.18f), p.At(0.72f, 0.30f));
        p.Stroke(braceL);
        for (var i = 0; i < 3; i++)
        {
            // The wraps fall at y 0.30, 0.47 and 0.64. Each sags 0.08 at its middle. The drum
            // sides end at 0.64, the last wrap's height.
            float ny = 0.30f + i * 0.17f;
            var middle = p.Path();
            middle.MoveTo(p.At(0.28f, ny));
            middle.QuadTo(p.At(0.5f, ny + 0.16f), p.At(0.72f, ny));
            p.Stroke(middle);
        }
        p.Line(0.28f, 0.30f, 0.28f, 0.64f);
        p.Line(0.72f, 0.30f, 0.72f, 0.64f);
    }

    private static void Pill(Pen p)
    {
        // Reference: Lucide pill glyph (https://lucide.dev/icons/pill):
        // a rounded capsule with a divider.
        p.RoundedRect(0.12f, 0.36f, 0.76f, 0.28f, 0.14f);
        p.Line(0.5f, 0.36f, 0.5f, 0.64f);
    }

    private static void Droplet(Pen p)
    {
        // Reference: Lucide droplet glyph (https://lucide.dev/icons/droplet).
        var drop = p.Path();
        // The path returns to its start (0.5, 0.10) instead of calling Close, and the round caps
        // cover that point.
        drop.MoveTo(p.At(0.5f, 0.10f));
        drop.QuadTo(p.At(0.84f, 0.50f), p.At(0.74f, 0.70f));
        drop.QuadTo(p.At(0.5f, 0.94f), p.At(0.26f, 0.70f));
        drop.QuadTo(p.At(0.16f, 0.50f), p.At(0.5f, 0.10f));
        p.Stroke(drop);
    }

    private static void Meal(Pen p)
    {
        // Reference: Lucide utensils glyph (https://lucide.dev/icons/utensils).
        p.Line(0.16f, 0.12f, 0.16f, 0.32f);
        p.Line(0.27f, 0.12f, 0.27f, 0.32f);
        p.Line(0.38f, 0.12f, 0.38f, 0.32f);
        var guard = p.Path();
        guard.MoveTo(p.At(0.16f, 0.32f));
        guard.QuadTo(p.At(0.27f, 0.48f), p.At(0.38f, 0.32f));
        p.Stroke(guard);
        p.Line(0.27f, 0.44f, 0.27f, 0.88f);
        var spoon = p.Path();
        // The spoon is a curved bowl edge from the top down to 0.54, stroked over a full-height
        // straight line at x 0.72.
        spoon.MoveTo(p.At(0.72f, 0.12f));
        spoon.QuadTo(p.At(0.86f, 0.34f), p.At(0.72f, 0.54f));
        p.Stroke(spoon);
        p.Line(0.72f, 0.12f, 0.72f, 0.88f);
    }

    private static void Podium(Pen p)
    {
        // Three blocks on a shared base, the tallest in the middle.
        p.RoundedRect(0.37f, 0.28f, 0.26f, 0.58f, 0.03f);
        p.RoundedRect(0.11f, 0.48f, 0.26f, 0.38f, 0.03f);
        p.RoundedRect(0.63f, 0.58f, 0.26f, 0.28f, 0.03f);
    }

    private static void Globe(Pen p)
    {
        // Reference: Lucide globe glyph (https://lucide.dev/icons/globe).
        p.Circle(0.5f, 0.5f, 0.36f);
        p.Line(0.14f, 0.5f, 0.86f, 0.5f);
        var meridian = p.Path();
        meridian.MoveTo(p.At(0.5f, 0.14f));
        meridian.QuadTo(p.At(0.28f, 0.5f), p.At(0.5f, 0.86f));
        p.Stroke(meridian);
        var meridianCradle = p.Path();
        meridianCradle.MoveTo(p.At(0.5f, 0.14f));
        meridianCradle.QuadTo(p.At(0.72f, 0.5f), p.At(0.5f, 0.86f));
        p.Stroke(meridianCradle);
    }

    private static void Plus(Pen p)
    {
        // Reference: plus glyph (https://lucide.dev/icons/plus).
        p.Line(0.50f, 0.16f, 0.50f, 0.84f);
        p.Line(0.16f, 0.50f, 0.84f, 0.50f);
    }

    private static void Close(Pen p)
    {
        // Reference: X close glyph (https://lucide.dev/icons/x).
        p.Line(0.24f, 0.24f, 0.76f, 0.76f);
        p.Line(0.76f, 0.24f, 0.24f, 0.76f);
    }

    private static void Play(Pen p)
    {
        // Reference: play glyph (https://lucide.dev/icons/play).
        var tri = p.Path();
        // Filled rather than stroked, so it takes the fill colour. Its tip is at x 0.84.
        tri.MoveTo(p.At(0.28f, 0.16f));
        tri.LineTo(p.At(0.84f, 0.50f));
        tri.LineTo(p.At(0.28f, 0.84f));
        tri.Close();
        p.Fill(tri);
    }

    private static void Eye(Pen p)
    {
        // Reference: Lucide eye glyph (https://lucide.dev/icons/eye).
        var lid = p.Path();
        lid.MoveTo(p.At(0.06f, 0.50f));
        lid.QuadTo(p.At(0.50f, 0.10f), p.At(0.94f, 0.50f));
        lid.QuadTo(p.At(0.50f, 0.90f), p.At(0.06f, 0.50f));
        p.Stroke(lid);
        p.Circle(0.5f, 0.5f, 0.15f);
    }

    private static void EyeOff(Pen p)
    {
        // Lucide eye-off: the eye with a diagonal through it.
        Eye(p);
        p.Line(0.18f, 0.84f, 0.82f, 0.16f);
    }

    private static void ChevronDown(Pen p)
    {
        // Reference: chevron-down
        // (https://lucide.dev/icons/chevron-down).
        var glyph = p.Path();
        // The arms run from y 0.36 down to the point at (0.50, 0.66).
        glyph.MoveTo(p.At(0.20f, 0.36f));
        glyph.LineTo(p.At(0.50f, 0.66f));
        glyph.LineTo(p.At(0.80f, 0.36f));
        p.Stroke(glyph);
    }

    private static void Rosette(Pen p)
    {
        // A ring with a centre dot and two ribbon tails.
        p.Circle(0.5f, 0.36f, 0.24f);
        p.Dot(0.5f, 0.36f, 0.07f);
        var tailL = p.Path();
        tailL.MoveTo(p.At(0.38f, 0.56f));
        tailL.LineTo(p.At(0.30f, 0.90f));
        tailL.LineTo(p.At(0.47f, 0.80f));
        p.Stroke(tailL);
        var tailR = p.Path();
        tailR.MoveTo(p.At(0.62f, 0.56f));
        tailR.LineTo(p.At(0.70f, 0.90f));
        tailR.LineTo(p.At(0.53f, 0.80f));
        p.Stroke(tailR);
    }

    /// <summary>
    /// Sets every colour itself and ignores TintKey. It paints a white bubble and tail, then
    /// switches both stroke and fill to the badge green for the handset. The canvas is left on that
    /// green.
    /// </summary>
    private static void Chat(Pen p)
    {
        // A white speech bubble with a tail, and a handset drawn in
        // WhatsApp green inside it.
        p.SetFill(Colors.White);
        // The bubble's radius is 0.42 of the inner box, so it nearly fills the box. The tail
        // points down to the lower left corner.
        p.Dot(0.52f, 0.46f, 0.42f);
        var tail = p.Path();
        tail.MoveTo(p.At(0.30f, 0.74f));
        tail.LineTo(p.At(0.06f, 0.96f));
        tail.LineTo(p.At(0.46f, 0.84f));
        tail.Close();
        p.Fill(tail);
        p.SetStroke(WhatsAppGreen);
        p.SetFill(WhatsAppGreen);
        var handset = p.Path();
        handset.MoveTo(p.At(0.38f, 0.28f));
        handset.QuadTo(p.At(0.33f, 0.46f), p.At(0.50f, 0.50f));
        handset.QuadTo(p.At(0.54f, 0.64f), p.At(0.70f, 0.58f));
        p.Stroke(handset);
        // The end dots sit on the handset path's two ends at (0.38, 0.28) and (0.70, 0.58).
        p.Dot(0.38f, 0.28f, 0.06f);
        p.Dot(0.70f, 0.58f, 0.06f);
    }

    private static void Web(Pen p)
    {
        // Reference: Lucide globe glyph (https://lucide.dev/icons/globe).
        p.Circle(0.5f, 0.5f, 0.44f);
        p.Line(0.06f, 0.5f, 0.94f, 0.5f);
        var meridian = p.Path();
        meridian.MoveTo(p.At(0.5f, 0.06f));
        meridian.QuadTo(p.At(0.14f, 0.5f), p.At(0.5f, 0.94f));
        meridian.QuadTo(p.At(0.86f, 0.5f), p.At(0.5f, 0.06f));
        p.Stroke(meridian);
    }

    private static void Instagram(Pen p)
    {
        // Instagram camera mark: rounded square, lens ring and flash dot.
        p.RoundedRect(0.06f, 0.06f, 0.88f, 0.88f, 0.28f);
        p.Circle(0.5f, 0.5f, 0.22f);
        p.Dot(0.76f, 0.24f, 0.06f);
    }

    private static void Facebook(Pen p)
    {
        // Facebook "f" mark.
        var f = p.Path();
        // The top bar curves into the stem, which runs down to 0.94. The crossbar at 0.44 is drawn
        // as a separate line.
        f.MoveTo(p.At(0.76f, 0.12f));
        f.LineTo(p.At(0.64f, 0.12f));
        f.QuadTo(p.At(0.52f, 0.13f), p.At(0.52f, 0.32f));
        f.LineTo(p.At(0.52f, 0.94f));
        p.Stroke(f);
        p.Line(0.32f, 0.44f, 0.74f, 0.44f);
    }

    private static void XMark(Pen p)
    {
        // X mark: two crossed diagonals.
        p.Line(0.16f, 0.16f, 0.84f, 0.84f);
        p.Line(0.84f, 0.16f, 0.16f, 0.84f);
    }

    private static void YouTube(Pen p)
    {
        // YouTube play triangle.
        var play = p.Path();
        // Filled in white, with its tip at x 0.86.
        play.MoveTo(p.At(0.34f, 0.16f));
        play.LineTo(p.At(0.86f, 0.50f));
        play.LineTo(p.At(0.34f, 0.84f));
        play.Close();
        p.Fill(play);
    }

    /// <summary>
    /// Looks the key up in the running application's resources on every call. A changed resource
    /// value is therefore picked up the next time Draw runs. The fallback is returned when no
    /// application is current, when the key is absent, or when its value is not a Color, such as a
    /// brush.
    /// </summary>
    internal static Color Resolve(string key, Color fallback)
    {
        // The comparison with true turns the null produced by a missing Application.Current into
        // false, so that case falls through to the fallback.
        if (Application.Current?.Resources.TryGetValue(key, out var found) == true
            && found is Color color)
        {
            return color;
        }
        return fallback;
    }

    private static void Image(Pen p)
    {
        // Reference: image glyph (https://lucide.dev/icons/image).
        p.RoundedRect(0.12f, 0.18f, 0.76f, 0.64f, 0.08f);
        var hill = p.Path();
        hill.MoveTo(p.At(0.20f, 0.74f));
        hill.LineTo(p.At(0.40f, 0.50f));
        hill.LineTo(p.At(0.54f, 0.64f));
        hill.LineTo(p.At(0.64f, 0.54f));
        hill.LineTo(p.At(0.80f, 0.74f));
        p.Stroke(hill);
        p.Dot(0.66f, 0.34f, 0.06f);
    }

    private static void Share(Pen p)
    {
        // Reference: share glyph (https://lucide.dev/icons/share).
        var tray = p.Path();
        // The tray is open along the top between x 0.32 and 0.68, leaving a gap for the upward
        // arrow shaft.
        tray.MoveTo(p.At(0.32f, 0.42f));
        tray.LineTo(p.At(0.20f, 0.42f));
        tray.LineTo(p.At(0.20f, 0.86f));
        tray.LineTo(p.At(0.80f, 0.86f));
        tray.LineTo(p.At(0.80f, 0.42f));
        tray.LineTo(p.At(0.68f, 0.42f));
        p.Stroke(tray);
        p.Line(0.50f, 0.12f, 0.50f, 0.62f);
        var head = p.Path();
        head.MoveTo(p.At(0.34f, 0.28f));
        head.LineTo(p.At(0.50f, 0.12f));
        head.LineTo(p.At(0.66f, 0.28f));
        p.Stroke(head);
    }

    private static void Download(Pen p)
    {
        // Reference: download glyph (https://lucide.dev/icons/download).
        p.Line(0.50f, 0.12f, 0.50f, 0.62f);
        var head = p.Path();
        head.MoveTo(p.At(0.32f, 0.46f));
        head.LineTo(p.At(0.50f, 0.64f));
        head.LineTo(p.At(0.68f, 0.46f));
        p.Stroke(head);
        var tray = p.Path();
        tray.MoveTo(p.At(0.18f, 0.64f));
        tray.LineTo(p.At(0.18f, 0.86f));
        tray.LineTo(p.At(0.82f, 0.86f));
        tray.LineTo(p.At(0.82f, 0.64f));
        p.Stroke(tray);
    }

    private static void Search(Pen p)
    {
        // Reference: search glyph (https://lucide.dev/icons/search).
        p.Circle(0.44f, 0.44f, 0.26f);
        p.Line(0.63f, 0.63f, 0.86f, 0.86f);
    }

    private static void Filter(Pen p)
    {
        // Three narrowing lines, a flat stroked filter mark.
        p.Line(0.14f, 0.28f, 0.86f, 0.28f);
        p.Line(0.26f, 0.50f, 0.74f, 0.50f);
        p.Line(0.40f, 0.72f, 0.60f, 0.72f);
    }

    private static void Link(Pen p)
    {
        // Reference: link glyph (https://lucide.dev/icons/link):
        // two overlapping rounded links.
        p.RoundedRect(0.06f, 0.34f, 0.50f, 0.32f, 0.16f);
        p.RoundedRect(0.44f, 0.34f, 0.50f, 0.32f, 0.16f);
    }

    private static void PersonAdd(Pen p)
    {
        // Reference: user-round-plus glyph
        // (https://lucide.dev/icons/user-round-plus).
        p.Circle(0.38f, 0.30f, 0.15f);
        var shoulders = p.Path();
        shoulders.MoveTo(p.At(0.10f, 0.84f));
        shoulders.QuadTo(p.At(0.38f, 0.46f), p.At(0.66f, 0.84f));
        p.Stroke(shoulders);
        p.Line(0.82f, 0.30f, 0.82f, 0.58f);
        p.Line(0.68f, 0.44f, 0.96f, 0.44f);
    }

    /// <summary>
    /// The fall and rise paths are mirror images across y 0.5. Their slanted middles cross at
    /// (0.49, 0.5).
    /// </summary>
    private static void Shuffle(Pen p)
    {
        // Reference: shuffle glyph
        // (https://lucide.dev/icons/shuffle).
        var fall = p.Path();                       // top-left -> bottom-right
        fall.MoveTo(p.At(0.12f, 0.3f));
        fall.LineTo(p.At(0.36f, 0.3f));
        fall.LineTo(p.At(0.62f, 0.7f));
        fall.LineTo(p.At(0.86f, 0.7f));
        p.Stroke(fall);
        var fallHead = p.Path();                   // arrowhead at the lower right end
        fallHead.MoveTo(p.At(0.74f, 0.58f));
        fallHead.LineTo(p.At(0.86f, 0.7f));
        fallHead.LineTo(p.At(0.74f, 0.82f));
        p.Stroke(fallHead);
        var rise = p.Path();                       // bottom-left -> top-right
        rise.MoveTo(p.At(0.12f, 0.7f));
        rise.LineTo(p.At(0.36f, 0.7f));
        rise.LineTo(p.At(0.62f, 0.3f));
        rise.LineTo(p.At(0.86f, 0.3f));
        p.Stroke(rise);
        var riseHead = p.Path();                   // arrowhead at the upper right end
        riseHead.MoveTo(p.At(0.74f, 0.18f));
        riseHead.LineTo(p.At(0.86f, 0.3f));
        riseHead.LineTo(p.At(0.74f, 0.42f));
        p.Stroke(riseHead);
    }

    /// <summary>
    /// A stroked five-pointed star. It uses the same angle walk as Star, with a fixed outer radius
    /// of 0.42 and an inner radius of 0.189 = 0.42 × 0.45.
    /// </summary>
    private static void StarOutline(Pen p)
    {
        // Reference: star glyph
        // (https://lucide.dev/icons/star).
        var points = p.Path();
        for (var i = 0; i < 10; i++)
        {
            double angle = -Math.PI / 2d + i * Math.PI / 5d;
            float r = i % 2 == 0 ? 0.42f : 0.189f;
            float px = 0.5f + (float)Math.Cos(angle) * r;
            // The centre is set to y 0.54 rather than 0.5 so the star is vertically balanced. The
            // top point is at 0.54 − 0.42 = 0.12, and the lowest points at 54° are at 0.54 + 0.42
            // × sin 54° ≈ 0.88.
            float py = 0.54f + (float)Math.Sin(angle) * r;
            if (i == 0)
            {
                points.MoveTo(p.At(px, py));
            }
            else
            {
                points.LineTo(p.At(px, py));
            }
        }
        points.Close();
        p.Stroke(points);
    }

    private static void Rotate(Pen p)
    {
        // Two arcs with arrowheads chasing each other round the centre.
        var arc = p.Path();
        arc.MoveTo(p.At(0.18f, 0.46f));
        arc.QuadTo(p.At(0.20f, 0.18f), p.At(0.50f, 0.18f));
        arc.QuadTo(p.At(0.80f, 0.18f), p.At(0.82f, 0.42f));
        p.Stroke(arc);
        var arrowhead = p.Path();
        arrowhead.MoveTo(p.At(0.70f, 0.34f));
        arrowhead.LineTo(p.At(0.82f, 0.44f));
        arrowhead.LineTo(p.At(0.90f, 0.30f));
        p.Stroke(arrowhead);
        var tail = p.Path();
        tail.MoveTo(p.At(0.82f, 0.54f));
        tail.QuadTo(p.At(0.80f, 0.82f), p.At(0.50f, 0.82f));
        tail.QuadTo(p.At(0.20f, 0.82f), p.At(0.18f, 0.58f));
        p.Stroke(tail);
        var arrowhead2 = p.Path();
        arrowhead2.MoveTo(p.At(0.30f, 0.66f));
        arrowhead2.LineTo(p.At(0.18f, 0.56f));
        arrowhead2.LineTo(p.At(0.10f, 0.70f));
        p.Stroke(arrowhead2);
    }

    private static void Hand(Pen p)
    {
        // A raised hand: four fingers, a thumb and the palm.
        p.Line(0.40f, 0.20f, 0.40f, 0.54f);
        p.Line(0.52f, 0.14f, 0.52f, 0.54f);
        p.Line(0.64f, 0.20f, 0.64f, 0.56f);
        p.Line(0.76f, 0.30f, 0.76f, 0.60f);
        p.Line(0.22f, 0.46f, 0.34f, 0.64f);
        var palm = p.Path();
        palm.MoveTo(p.At(0.34f, 0.64f));
        palm.QuadTo(p.At(0.36f, 0.90f), p.At(0.58f, 0.90f));
        palm.QuadTo(p.At(0.76f, 0.90f), p.At(0.76f, 0.60f));
        p.Stroke(palm);
    }

    private static void ChevronUp(Pen p)
    {
        // Reference: chevron-up
        // (https://lucide.dev/icons/chevron-up).
        var glyph = p.Path();
        // The point is at (0.5, 0.34) and the arms reach down to y 0.64.
        glyph.MoveTo(p.At(0.2f, 0.64f));
        glyph.LineTo(p.At(0.5f, 0.34f));
        glyph.LineTo(p.At(0.8f, 0.64f));
        p.Stroke(glyph);
    }

    private static void Seasick(Pen p)
    {
        // A face with two eyes and a wavy mouth.
        p.Circle(0.5f, 0.5f, 0.38f);
        p.Dot(0.38f, 0.40f, 0.045f);
        p.Dot(0.62f, 0.40f, 0.045f);
        // Three quadratic pieces meeting at x 0.44 and 0.56 form the mouth. The middle piece bows
        // down while the outer two bow up, giving the wavy line.
        var frown = p.Path();
        frown.MoveTo(p.At(0.30f, 0.66f));
        frown.QuadTo(p.At(0.37f, 0.56f), p.At(0.44f, 0.66f));
        frown.QuadTo(p.At(0.50f, 0.74f), p.At(0.56f, 0.66f));
        frown.QuadTo(p.At(0.63f, 0.56f), p.At(0.70f, 0.66f));
        p.Stroke(frown);
    }

    private static void Sunset(Pen p)
    {
        // Reference: Lucide sunset glyph (https://lucide.dev/icons/sunset),
        // shape only: a half sun on the horizon with five rays.
        var sun = p.Path();
        sun.MoveTo(p.At(0.28f, 0.66f));
        sun.QuadTo(p.At(0.28f, 0.44f), p.At(0.50f, 0.44f));
        sun.QuadTo(p.At(0.72f, 0.44f), p.At(0.72f, 0.66f));
        p.Stroke(sun);
        p.Line(0.08f, 0.66f, 0.92f, 0.66f);
        p.Line(0.26f, 0.80f, 0.74f, 0.80f);
        // The angles run from 30° to 150° around the vertical, symmetric about 90°, so the rays
        // fan over the top of the sun.
        foreach (double deg in new double[] { 30, 65, 90, 115, 150 })
        {
            double a = deg * Math.PI / 180d;
            float dx = (float)Math.Cos(a);
            float dy = (float)Math.Sin(a);
            // Subtracting dy turns the upward angle into an upward ray, because y grows downward
            // on the canvas. The rays run from radius 0.30 to 0.42 around the sun's centre at
            // (0.5, 0.66).
            p.Line(0.5f + dx * 0.30f, 0.66f - dy * 0.30f,
                0.5f + dx * 0.42f, 0.66f - dy * 0.42f);
        }
    }

    private static void Horizon(Pen p)
    {
        // A small sail standing on the horizon line, with the sea
        // drawn as two shorter rules below it.
        var sail = p.Path();
        sail.MoveTo(p.At(0.50f, 0.18f));
        sail.LineTo(p.At(0.50f, 0.50f));
        sail.LineTo(p.At(0.68f, 0.50f));
        sail.Close();
        p.Stroke(sail);
        p.Line(0.08f, 0.56f, 0.92f, 0.56f);
        p.Line(0.22f, 0.72f, 0.78f, 0.72f);
        p.Line(0.36f, 0.86f, 0.64f, 0.86f);
    }

    private static void Medal(Pen p)
    {
        // Reference: medal (https://lucide.dev/icons/medal).
        // Two ribbon straps meeting above a round medal with a centre dot.
        p.Line(0.26f, 0.10f, 0.42f, 0.46f);
        p.Line(0.74f, 0.10f, 0.58f, 0.46f);
        p.Line(0.26f, 0.10f, 0.40f, 0.10f);
        p.Line(0.60f, 0.10f, 0.74f, 0.10f);
        p.Circle(0.5f, 0.66f, 0.22f);
        p.Dot(0.5f, 0.66f, 0.07f);
    }

    private static void Moon(Pen p)
    {
        // Reference: Lucide moon glyph (https://lucide.dev/icons/moon),
        // stroke only.
        var glyph = p.Path();
        glyph.MoveTo(p.At(0.62f, 0.12f));
        // The outer control point lies outside the box at x −0.10. A quadratic curve only reaches
        // half way toward it, though, so the outer edge stops at x 0.25 × 0.62 + 0.5 × −0.10 +
        // 0.25 × 0.62 = 0.26. The inner edge stops at 0.44, so the crescent is 0.18 thick at its
        // middle.
        glyph.QuadTo(p.At(-0.10f, 0.50f), p.At(0.62f, 0.88f));
        glyph.QuadTo(p.At(0.26f, 0.50f), p.At(0.62f, 0.12f));
        glyph.Close();
        p.Stroke(glyph);
    }

    private static void ClockPlus(Pen p)
    {
        // Reference: Lucide clock-plus glyph (https://lucide.dev/icons/clock-plus):
        // a clock face with a small plus at the upper right.
        p.Circle(0.44f, 0.54f, 0.32f);
        p.Line(0.44f, 0.54f, 0.44f, 0.36f);
        p.Line(0.44f, 0.54f, 0.58f, 0.62f);
        p.Line(0.82f, 0.10f, 0.82f, 0.34f);
        p.Line(0.70f, 0.22f, 0.94f, 0.22f);
    }

    private static void Bag(Pen p)
    {
        // Reference: Lucide briefcase glyph.
        p.RoundedRect(0.10f, 0.36f, 0.80f, 0.50f, 0.12f);
        var handle = p.Path();
        handle.MoveTo(p.At(0.34f, 0.36f));
        handle.LineTo(p.At(0.34f, 0.26f));
        handle.QuadTo(p.At(0.34f, 0.16f), p.At(0.44f, 0.16f));
        handle.LineTo(p.At(0.56f, 0.16f));
        handle.QuadTo(p.At(0.66f, 0.16f), p.At(0.66f, 0.26f));
        handle.LineTo(p.At(0.66f, 0.36f));
        p.Stroke(handle);
        p.Line(0.20f, 0.52f, 0.80f, 0.52f);
        p.Line(0.68f, 0.52f, 0.68f, 0.62f);
    }

    private static void Rig(Pen p)
    {
        // A mast with masthead dot, two sails, the hull and a
        // waterline with end dots.
        p.Line(0.5f, 0.15f, 0.5f, 0.66f);
        p.Dot(0.5f, 0.09f, 0.05f);
        var jib = p.Path();
        jib.MoveTo(p.At(0.55f, 0.18f));
        jib.LineTo(p.At(0.55f, 0.60f));
        jib.LineTo(p.At(0.78f, 0.60f));
        jib.Close();
        p.Stroke(jib);
        var main = p.Path();
        main.MoveTo(p.At(0.45f, 0.26f));
        main.LineTo(p.At(0.45f, 0.60f));
        main.LineTo(p.At(0.26f, 0.60f));
        main.Close();
        p.Stroke(main);
        var hull = p.Path();
        hull.MoveTo(p.At(0.2f, 0.66f));
        hull.QuadTo(p.At(0.5f, 0.9f), p.At(0.8f, 0.66f));
        p.Stroke(hull);
        // The waterline is drawn below the hull's ends, and its end dots cover the stroke's
        // rounded caps.
        p.Line(0.07f, 0.74f, 0.93f, 0.74f);
        p.Dot(0.07f, 0.74f, 0.05f);
        p.Dot(0.93f, 0.74f, 0.05f);
    }

    /// <summary>
    /// Draws onto the canvas in coordinates normalised to the icon box.
    /// </summary>
    private sealed partial class Pen
    {
        /// <summary>
        /// The same canvas that Draw configured. Every colour change made through this Pen persists
        /// on it after the glyph method returns.
        /// </summary>
        private readonly ICanvas _canvas;
        /// <summary>
        /// The top-left corner of the square glyph box in canvas units. Draw computes it as the
        /// centre minus half the box size.
        /// </summary>
        private readonly PointF _origin;
        /// <summary>
        /// The side length of the glyph box. It scales x, y and every radius and size, so glyphs
        /// never stretch.
        /// </summary>
        private readonly float _size;

        public Pen(ICanvas canvas, PointF origin, float size)
        {
            _canvas = canvas;
            _origin = origin;
            _size = size;
        }

        /// <summary>
        /// Maps a point given in 0..1 units of the glyph box to canvas units.
        /// </summary>
        public PointF At(float x, float y)
        {
            // Worked example: with origin (11.04, 11.04) and size 25.92, At(0.5, 0.5) gives (24,
            // 24), the centre of a 48-unit disc. Values outside 0..1 land outside the box and are
            // not clamped.
            return new PointF(_origin.X + x * _size, _origin.Y + y * _size);
        }

        public PathF Path()
        {
            // Points are converted when they are added through At, so a finished path is already
            // in canvas units. It belongs to this Pen's box size.
            return new PathF();
        }

        public void Stroke(PathF path)
        {
            // Strokes with the canvas's current stroke colour and width. Only the fill colour
            // changes between glyphs, so every stroke uses the width set in Draw.
            _canvas.DrawPath(path);
        }

        public void Line(float x1, float y1, float x2, float y2)
        {
            PointF from = At(x1, y1);
            PointF to = At(x2, y2);
            // Both ends go through At, so lines follow the same box mapping as paths.
            _canvas.DrawLine(from, to);
        }

        public void Circle(float x, float y, float r)
        {
            PointF centre = At(x, y);
            // The radius is scaled by the box size, not by the rectangle. A radius of 0.5 would
            // just touch the box edges.
            _canvas.DrawCircle(centre.X, centre.Y, r * _size);
        }

        public void Dot(float x, float y, float r)
        {
            PointF centre = At(x, y);
            // Filled rather than stroked, so the dot takes the current fill colour. That is why
            // the cut-out glyphs set the fill before calling this.
            _canvas.FillCircle(centre.X, centre.Y, r * _size);
        }

        public void RoundedRect(float x, float y, float w, float h, float r)
        {
            PointF corner = At(x, y);
            // The corner radius scales with the box like the width and height. A radius of half
            // the height gives fully round ends.
            _canvas.DrawRoundedRectangle(corner.X, corner.Y, w * _size, h * _size, r * _size);
        }

        public void FillRect(float x, float y, float w, float h)
        {
            PointF corner = At(x, y);
            // Uses whatever fill colour is current, which is the tint unless a glyph method
            // changed it.
            _canvas.FillRectangle(corner.X, corner.Y, w * _size, h * _size);
        }

        public void FillRect(Color color, float x, float y, float w, float h)
        {
            // Sets the canvas fill and does not put it back. Callers such as Flag and Chart call
            // SetFill afterwards to return to the tint.
            _canvas.FillColor = color;
            FillRect(x, y, w, h);
        }

        public void SetFill(Color color)
        {
            // Changes only the fill colour. The stroke colour stays as it was.
            _canvas.FillColor = color;
        }

        public void SetStroke(Color color)
        {
            // Used by Chat to change the stroke colour partway through a glyph. The new colour
            // stays on the canvas after the glyph returns.
            _canvas.StrokeColor = color;
        }

        public void Fill(PathF path)
        {
            // Fills the path with the current fill colour. An open path is filled as if closed by
            // the canvas.
            _canvas.FillPath(path);
        }
    }
}
