using System.Diagnostics;
using System.Net;
using System.Net.Sockets;

namespace SyneVan.Tests;

public class ClubTests
{
    /// <summary>A new user with an account on stubs/Services, at Home.</summary>
    static Device Start(string services)
    {
        var phone = new Device(services: services);
        phone.WaitFor("WelcomeNameEntry");
        phone.Send("type WelcomeNameEntry Anna");
        phone.Send("tap WelcomeContinueButton");
        phone.Send("type WelcomeMakeEmailEntry anna@example.org");
        phone.Send("type WelcomeMakePasswordEntry sail-away-2026");
        phone.Send("type WelcomeMakeConfirmEntry sail-away-2026");
        phone.Send("tap WelcomeMakeButton");
        phone.WaitFor("(MainPage)  //home");
        return phone;
    }

    /// <summary>From the calendar: find the club, open it, preview its passage race and join it in class IRC 2.</summary>
    static void JoinFoweyRace(Device phone)
    {
        phone.Send("menu Race calendar");
        phone.Send("tap JoinClubRaceButton");
        phone.Send("type SearchEntry royal");
        phone.Send("enter SearchEntry");
        phone.WaitFor("Plymouth, England");
        phone.Send("tap Royal Western Yacht Club");
        phone.WaitFor("RACES TO COME");
        phone.Send("tap Plymouth to Fowey Passage Race");
        phone.WaitFor("BOATS ENTERED");
    }

    [Fact]
    public void JoinAClubRaceStoresTheRaceItsRatingListAndItsBoats()
    {
        using var server = new Services();
        using var phone = Start(server.Url);
        AppSettings.BoatName = "Morwenna";   // on the club's entry list, in IRC 2
        phone.Send("menu Race calendar");
        phone.Send("tap JoinClubRaceButton");
        phone.Send("type SearchEntry r");
        phone.Send("tap SearchButton");
        Assert.Contains("Type at least two letters of the club's name.", phone.Screen);
        phone.Send("type SearchEntry royal");
        phone.Send("enter SearchEntry");
        phone.WaitFor("Plymouth, England");
        phone.Send("tap Royal Western Yacht Club");
        phone.WaitFor("RACES TO COME");
        phone.Send("tap FavouriteButton");
        Assert.Contains("\"Remove from your clubs\"", phone.Screen);
        phone.Send("tap Plymouth to Fowey Passage Race");
        phone.WaitFor("BOATS ENTERED");
        Assert.Contains("Picker #StartPicker: IRC 2 · 10:40", phone.Screen);
        Assert.Contains("IRC 1 1.050 and over · IRC 2 0.980–1.050", phone.Screen);
        phone.Send("tap JoinButton");
        phone.WaitFor("Race added");
        phone.Send("OK");

        var race = Assert.Single(FileManager.LoadUpcomingRaces());
        Assert.Equal("Plymouth to Fowey Passage Race", race.Name);
        Assert.Equal(new TimeSpan(10, 40, 0), race.StartTime);
        Assert.Contains(FileManager.LoadClassBandSets(), s => s.Name == "IRC bands");
        Assert.Contains(FileManager.LoadCompetitors(), c => c.Name == "Blue Jacket" && c.Rating == 1.082);
        Assert.Contains("rwyc-plymouth", AppSettings.FavouriteClubsJson);
        phone.Send("back");
        phone.Send("back");
        phone.Send("tap JoinClubRaceButton");
        Assert.Contains("YOUR CLUBS", phone.Screen);
    }
}
