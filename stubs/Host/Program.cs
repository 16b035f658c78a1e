// stubs/Host: stands in for the platform (device + screen) that runs SyneVan, here on plain
// net10.0 with no screen. Options: --data DIR (the device's storage), --services URL (stubs/Services),
// --platform winui|android. Then typed commands, one a line (`help` lists them).
using SyneVan.Host;

var options = new HostOptions { Echo = Console.Out, CrashOnUnhandled = true, EchoInput = Console.IsInputRedirected };
for (var i = 0; i + 1 < args.Length; i += 2)
    switch (args[i])
    {
        case "--data": options.DataDir = args[i + 1]; break;
        case "--services": options.ServicesUrl = args[i + 1]; break;
        case "--platform": options.Platform = args[i + 1]; break;
        default: Console.Error.WriteLine($"unknown option {args[i]}; options: --data DIR --services URL --platform winui|android"); return 2;
    }
using var host = new AppHost(options);
host.Start();
while (!host.Quit && Console.ReadLine() is { } line) host.Send(line);
return 0;
