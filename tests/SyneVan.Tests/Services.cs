using System.Diagnostics;
using System.Net;
using System.Net.Sockets;

namespace SyneVan.Tests;

/// <summary>stubs/Services started on a free loopback port, for tests whose job calls a web service:
/// <c>new Device(services: server.Url)</c>. With <c>ownClubs</c> it serves a copy of its clubs.json
/// (<see cref="ClubsFile"/>), which a test may change as a club would change its entry list.</summary>
public sealed class Services : IDisposable
{
    public readonly string Url;
    public readonly string? ClubsFile;
    readonly Process process;

    public Services(bool ownClubs = false)
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        Url = $"http://127.0.0.1:{port}";
        // Beside the tests' own build: bin/Services/<config>/ under an artifacts folder, else stubs/Services/bin/<Config>/net10.0/.
        var here = new DirectoryInfo(AppContext.BaseDirectory);
        var dll = new[]
        {
            Path.Combine(here.Parent!.Parent!.FullName, "Services", here.Name, "SyneVan.Services.dll"),
            Path.Combine(here.FullName, "../../../../../stubs/Services/bin", here.Parent!.Name, "net10.0", "SyneVan.Services.dll"),
        }.Select(Path.GetFullPath).First(File.Exists);
        if (ownClubs)
        {
            ClubsFile = Path.Combine(Path.GetTempPath(), "synevan-clubs-" + Guid.NewGuid().ToString("N") + ".json");
            File.Copy(Path.Combine(Path.GetDirectoryName(dll)!, "clubs.json"), ClubsFile);
        }
        process = Process.Start(new ProcessStartInfo("dotnet", $"\"{dll}\" --port {port}" + (ClubsFile is null ? "" : $" --clubs \"{ClubsFile}\"")) { RedirectStandardOutput = true, RedirectStandardError = true })!;
        process.OutputDataReceived += (_, _) => { };
        process.ErrorDataReceived += (_, _) => { };
        process.BeginOutputReadLine();
        process.BeginErrorReadLine();
        using var http = new HttpClient();
        for (var i = 0; i < 100; i++)
        {
            try { http.GetAsync(Url + "/v1/clubs?search=zz").Wait(); return; }
            catch { Thread.Sleep(100); }
        }
        throw new InvalidOperationException("stubs/Services did not start");
    }

    public void Dispose()
    {
        try { process.Kill(true); } catch { }
        process.Dispose();
        if (ClubsFile != null) File.Delete(ClubsFile);
    }
}
