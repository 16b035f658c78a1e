using SyneVan.Host;

namespace SyneVan.Tests;

/// <summary>The app started on a fresh device (its own data folder), as the program itself starts.</summary>
public sealed class Device : IDisposable
{
    public readonly string DataDir = Path.Combine(Path.GetTempPath(), "synevan-test-" + Guid.NewGuid().ToString("N"));
    public readonly AppHost Host;
    public string Screen { get; private set; }

    public Device(string? dataDir = null)
    {
        if (dataDir != null) DataDir = dataDir;
        Host = new AppHost(new HostOptions { DataDir = DataDir });
        Screen = Host.Start();
    }

    /// <summary>Types one command line and returns what the Host printed.</summary>
    public string Send(string line) => Screen = Host.Send(line);

    /// <summary>Waits until the printed page holds <paramref name="text"/> (the app's timers run meanwhile).</summary>
    public string WaitFor(string text, int seconds = 10)
    {
        for (var i = 0; i < seconds * 2 && !Screen.Contains(text); i++) Send("wait 0.5");
        return Screen;
    }

    public void Dispose() => Host.Dispose();
}
