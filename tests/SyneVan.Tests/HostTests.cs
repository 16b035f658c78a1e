using static SyneVan.Tests.HomeTests;

namespace SyneVan.Tests;

/// <summary>The Host as a device: every control a user can touch is reached, and the lines drag.</summary>
public class HostTests
{
    // Race entry's ticks have no name or text: each shows its number on the page, and @N reaches it.
    [Fact]
    public void ATickWithNoNameIsReachedByItsNumber()
    {
        using var phone = new Device().Welcome("Anna");
        RaceTests.QuickImport(phone, "Boat,Sail No,Class,TCC\nJolie Brise,GBR 1,IRC 1,1.050\nSlowcoach,GBR 2,IRC 2,0.950\n");
        phone.WaitFor("Imported");
        phone.Send("tap OK");
        // Slowcoach's row: its name, sail number and class, then "In race" and "Home page rival".
        var rival = System.Text.RegularExpressions.Regex.Match(phone.Screen, "Label \"GBR 2 · IRC 2\"\nCheckBox on @\\d+\nCheckBox off (@\\d+)").Groups[1].Value;
        phone.Send($"check {rival} on");
        Assert.True(FileManager.LoadCompetitors().Single(c => c.Name == "Slowcoach").IsMain);
    }

    // The Scope's rangefinder: both lines dragged out onto the rival's masthead and waterline give a
    // range, its error and the verdict.
    [Fact]
    public void TheRangefindersLinesAreDraggedIntoARangeAndAVerdict()
    {
        using var phone = ScopeTests.OpenScope();
        phone.Send("tap Measure");
        phone.Send("drag MASTHEAD 0 -40");
        phone.Send("drag WATERLINE 0 70");
        var result = phone.Send("tap Use these lines");
        Sees("Label #PingResultDistanceLabel \"480 m  ±10 m\"", result);   // on the laptop's 1888-point-wide sight
        Sees("Closer than expected. We're beating them on handicap.", result);
    }
}
