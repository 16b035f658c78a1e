namespace SyneVan.Tests;

public class HomeTests
{
    [Fact]
    public void Diag()
    {
        using var server = new Services();
        using var phone = new Device(services: server.Url).Welcome("Anna");
        phone.Send("gps 50.76 -1.30 6 90");
        phone.Send("wait 32");
        var w = FileManager.LoadWeather();
        Assert.Fail($"w {w?.Hourly.Count} {WeatherService.LastError}\n" + phone.Screen);
    }
}
