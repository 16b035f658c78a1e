namespace SyneVan.Tests;

public class RaceTests
{
    static DateTime Minute(DateTime t) => new(t.Year, t.Month, t.Day, t.Hour, t.Minute, 0);

    // A race with its crew and watch schedule, as Race details and Watch setup store them.
    static void SaveRace(DateTime gun, string course = "", string name = "Round the Island")
    {
        var me = FileManager.LoadAllKnownCrew().Single(c => c.Id == AppSettings.MyCrewId);
        var ben = new CrewMember { Name = "Ben" };
        FileManager.SaveAllKnownCrew(new[] { me, ben });
        FileManager.SaveRaceCrew(new[] { me, ben });
        var config = WatchSystemConfig.LoadFromPreferences();
        config.RaceName = name;
        config.RaceDate = gun.Date;
        config.StartTime = gun.TimeOfDay;
        config.DurationHours = 8;
        config.CourseType = course;
        config.ClassStarts = new() { new ClassStart { Class = "IRC 1", StartTime = gun.TimeOfDay } };
        WatchSystemConfig.SaveToPreferences(config);
        FileManager.SaveSchedule(new[]
        {
            new WatchShift { StartTime = gun, EndTime = gun.AddHours(4), AssignedCrew = { me } },
            new WatchShift { StartTime = gun.AddHours(4), EndTime = gun.AddHours(8), AssignedCrew = { ben } },
        });
    }

    [Fact]
    public void Diag()
    {
        using var phone = new Device().Welcome("Anna");
        var log = new System.Text.StringBuilder();
        void Do(string c) { log.AppendLine("##### " + c); log.AppendLine(string.Join("\n", phone.Send(c).Split('\n').Where(l => !l.Contains("IconBox") && !l.Contains("IconImage")))); }
        SaveRace(Minute(DateTime.Now).AddMinutes(-30));
        foreach (var c in File.ReadAllLines("/tmp/rj/diag.txt")) Do(c);
        File.WriteAllText("/tmp/rj/diag.out", log.ToString());
    }
}
