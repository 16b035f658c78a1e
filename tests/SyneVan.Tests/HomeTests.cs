namespace SyneVan.Tests;

public class HomeTests
{
    static DateTime Minute(DateTime t) => new(t.Year, t.Month, t.Day, t.Hour, t.Minute, 0);

    // The race, its crew and watch schedule, as Race details and Watch setup (other areas' pages) store them.
    static (CrewMember Me, CrewMember Ben, CrewMember Cat) SaveRace(DateTime gun, int apMinutes = 0, string course = "")
    {
        var me = FileManager.LoadAllKnownCrew().Single(c => c.Id == AppSettings.MyCrewId);
        var ben = new CrewMember { Name = "Ben" };
        var cat = new CrewMember { Name = "Cat" };
        FileManager.SaveAllKnownCrew(new[] { me, ben, cat });
        FileManager.SaveRaceCrew(new[] { me, ben, cat });
        var config = WatchSystemConfig.LoadFromPreferences();
        config.RaceName = "Round the Island";
        config.RaceDate = gun.Date;
        config.StartTime = gun.TimeOfDay;
        config.StartPostponementMinutes = apMinutes;
        config.DurationHours = 12;
        config.CourseType = course;
        config.ClassStarts = new() { new ClassStart { Class = "IRC 1", StartTime = gun.TimeOfDay, ApMinutes = apMinutes } };
        WatchSystemConfig.SaveToPreferences(config);
        var start = gun.AddMinutes(apMinutes);
        FileManager.SaveSchedule(new[]
        {
            new WatchShift { StartTime = start, EndTime = start.AddHours(4), AssignedCrew = { me, ben } },
            new WatchShift { StartTime = start.AddHours(4), EndTime = start.AddHours(8), AssignedCrew = { cat } },
            new WatchShift { StartTime = start.AddHours(8), EndTime = start.AddHours(12), AssignedCrew = { me, ben } },
        });
        return (me, ben, cat);
    }

    [Fact]
    public void Diag()
    {
        using var server = new Services();
        using var phone = new Device(services: server.Url).Welcome("Anna");
        var log = new System.Text.StringBuilder();
        void Do(string c) { log.AppendLine("##### " + c); log.AppendLine(string.Join("\n", phone.Send(c).Split('\n').Where(l => !l.Contains("Icon")))); }
        var now = DateTime.Now;
        SaveRace(Minute(now).AddHours(-1));
        FileManager.SaveTides(new[] {
            new TideEntry { Time = now.AddHours(-2), Kind = TideKind.Low, HeightM = 0.8 },
            new TideEntry { Time = now.AddHours(4.2), Kind = TideKind.High, HeightM = 4.1 },
            new TideEntry { Time = now.AddHours(10.4), Kind = TideKind.Low, HeightM = 0.9 } });
        AppSettings.BoatName = "Syne";
        AppSettings.OurBoatRatingType = HandicapType.IRC;
        AppSettings.OurBoatRating = 1.0;
        FileManager.SaveCompetitors(new[] {
            new Competitor { Name = "Jolie Brise", Type = HandicapType.IRC, Rating = 1.05, IsMain = true, MastHeightM = 18 },
            new Competitor { Name = "Slowcoach", Type = HandicapType.IRC, Rating = 0.95, IsMain = true },
            new Competitor { Name = "Other", Type = HandicapType.IRC, Rating = 1.0 } });
        Do("gps 50.76 -1.30 6 90");
        Do("go //settings");
        Do("go //home");
        Do("tap Refresh");
        Do("wait 1");
        Do("tap WeatherModelLabel");
        Do("tap Sync now");
        Do("wait 1");
        Do("tap Jolie Brise");
        Do("wait 1");
        Assert.Fail(log.ToString());
    }
}
