using static SyneVan.Tests.HomeTests;

namespace SyneVan.Tests;

/// <summary>The Scope (BoatSightPage) and its rangefinder, opened from Home's rivals card.</summary>
public class ScopeTests
{
    // A race an hour old, our IRC rating and two chosen rivals (as Race details, Boat details and
    // the Handicap page store them), then Home's rivals card opens the Scope on Jolie Brise.
    internal static Device OpenScope()
    {
        var phone = HomeTests.Start();
        HomeTests.SaveRace(HomeTests.Minute(DateTime.Now).AddHours(-1));
        AppSettings.OurBoatRatingType = HandicapType.IRC;
        AppSettings.OurBoatRating = 1.0;
        FileManager.SaveCompetitors(new[]
        {
            new Competitor { Name = "Jolie Brise", Type = HandicapType.IRC, Rating = 1.05, IsMain = true, MastHeightM = 18 },
            new Competitor { Name = "Slowcoach", Type = HandicapType.IRC, Rating = 0.95, IsMain = true },
        });
        HomeTests.ReopenHome(phone);
        phone.Send("tap Jolie Brise");
        return phone;
    }

    // Taps the "+" printed next after the label named <paramref name="row"/>, by its @N (the page's
    // "+" buttons have no name of their own).
    static string Plus(Device phone, string row)
    {
        var after = phone.Screen[phone.Screen.IndexOf("#" + row + " ")..];
        return phone.Send("tap " + System.Text.RegularExpressions.Regex.Match(after, "Button \"\\+\" (@\\d+)").Groups[1].Value);
    }

    // The phone lays the page out: the sight gets its size on screen.
    static void Lay(Device phone) => phone.Host.Run(() =>
        ((Grid)Shell.Current.CurrentPage.FindByName("SightHost")).Layout(new Rect(0, 0, 360, 380)));

    // A finger drags the band named <paramref name="band"/> by <paramref name="dy"/> points.
    static void Drag(Device phone, string band, double dy) => phone.Send(FormattableString.Invariant($"drag {band} 0 {dy}"));

    [Fact]
    public void ScopeGivesTheExpectedDistanceAndItsSteppersZoomCameraAndFleetWork()
    {
        using var phone = OpenScope();
        var scope = phone.Screen;
        Sees("Label #BoatNameHeading \"Jolie Brise\"", scope);
        // 1.05 against our 1.0 after an hour: 3 minutes of corrected time at the 6 kt finish speed.
        SeesMatch("Label #HeadlineLabel \"Jolie Brise is approx. 5[5-7]0 m ahead of us \\(03:0\\d corrected time\\).\"", scope);
        Sees("Label #ReadoutLabel \"18 m rig\"", scope);   // the figure is sized from her mast
        Sees("Button #ModeButton \"Drawn horizon\"", scope);   // the camera is on
        Sees("Label #ZoomLabel \"Zoom (6× digital)\"", phone.Send("tap ZoomPlusButton"));

        Sees("Label #HeelLabel \"5° starboard — looks shorter\"", Plus(phone, "HeelLabel"));
        Assert.Equal(5, AppSettings.SightHeelDegrees);
        Sees("Label #ReadoutLabel \"18 m rig, 17.9 m at 5° heel\"", phone.Screen);
        scope = Plus(phone, "OffsetLabel");
        Sees("Label #OffsetLabel \"190 m to the side\"", scope);
        SeesMatch("should be about 5[89]0 m away — 5[5-7]0 m ahead of us along the course \\(03:0\\d of corrected time at 6.0 kt to the finish\\) and 190 m off track", scope);
        scope = Plus(phone, "OffsetLabel");   // the next step out: a quarter mile
        SeesMatch("should be about 7[2-4]0 m away — 5[5-7]0 m ahead of us along the course .* and 460 m off track", scope);
        scope = Plus(phone, "FinishSpeedRowLabel");
        Sees("Label #FinishSpeedRowLabel \"6.5 kt\"", scope);
        SeesMatch("6[01]0 m ahead of us along the course \\(03:0\\d of corrected time at 6.5 kt to the finish\\)", scope);
        Sees("[watch] received", phone.WaitFor("[watch] received"));   // the finish speed goes to the watch
        Sees("\"finishKt\":6.5,\"useFinish\":true", phone.Send("watch json"));

        scope = phone.Send("tap ModeButton");   // camera off: the drawn horizon, no zoom
        Sees("Button #ModeButton \"Camera\"", scope);
        Assert.DoesNotContain("ZoomLabel", scope);

        scope = phone.Send("tap NextBoatButton");
        Sees("Label #BoatNameHeading \"Slowcoach\"", scope);
        Sees("behind us", scope);
        Sees("Label #ReadoutLabel \"~15.1 m rig (IRC 0.950 estimate), 15.1 m at 5° heel\"", scope);   // no mast set: estimated
        Sees("Label #OffsetLabel \"none\"", scope);
        scope = phone.Send("tap PrevBoatButton");
        Sees("Label #BoatNameHeading \"Jolie Brise\"", scope);
        Sees("Label #OffsetLabel \"460 m to the side\"", scope);   // her offset is kept for the race
    }

    [Fact]
    public void RangefinderTurnsTheDraggedLinesIntoARangeWithItsErrorAndAVerdict()
    {
        using var phone = OpenScope();
        Sees("Button #PingButton \"Use these lines\"", phone.Send("tap Measure"));
        Lay(phone);
        Drag(phone, "MastheadBand", 60);   // the lines 65 points apart on a 380-point sight
        Sees("Label #ReadoutLabel \"Reading 330 m · against 18 m of rig.\"", phone.Screen);

        var result = phone.Send("tap Use these lines");
        Sees("Label #PingResultDistanceLabel \"330 m  ±20 m\"", result);
        SeesMatch("Label #PingResultTimeLabel \"03:0\\d of corrected time at 6.0 kt — expected 5[5-7]0 m.\"", result);
        Sees("Label #PingResultConclusionLabel \"Closer than expected. We're beating them on handicap.\"", result);
        Sees("Button #ModeButton \"Camera\"", result);   // the preview stops once there's a reading

        phone.Send("tap Measure again");
        Drag(phone, "MastheadBand", 56);   // 9 points apart: much further off
        result = phone.Send("tap Use these lines");
        Sees("Further off than expected. They're beating us on handicap.", result);

        phone.Send("tap Measure again");
        Drag(phone, "WaterlineBand", -200);   // the waterline can't pass the masthead: no angle left
        result = phone.Send("tap Use these lines");
        Sees("The two lines are almost on top of each other — drag them onto the masthead and the waterline.", result);
        Assert.DoesNotContain("PingResultDistanceLabel", result);
    }

    // A refusal goes once the lines are dragged apart and give a range.
    [Fact]
    public void AGoodReadingClearsTheEarlierRefusal()
    {
        using var phone = OpenScope();
        phone.Send("tap Measure");
        Lay(phone);
        Drag(phone, "WaterlineBand", -200);   // onto the masthead
        Sees("The two lines are almost on top of each other", phone.Send("tap Use these lines"));
        Drag(phone, "WaterlineBand", 65);
        var result = phone.Send("tap Use these lines");
        Sees("Label #PingResultDistanceLabel \"330 m  ±20 m\"", result);
        Assert.DoesNotContain("The two lines are almost on top of each other", result);
    }
}
