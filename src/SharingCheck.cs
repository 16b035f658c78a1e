/*
 * Works out whether phones can reach the running dashboard server and builds a plain-text report
 * of problems and details. It probes each IPv4 address with a TCP connect, then a /ping request,
 * then the full page, and also reads the server's counters and Windows's network profiles,
 * firewall rules and security products. BuildAsync collects problem sentences and detail lines
 * separately, and Finish puts the problems first, the details next and fixed advice last. One
 * Facts object is passed through every step; it records what the Fix buttons need and whether the
 * one-time firewall help has already been used.
 */
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;

namespace SyneVan;

/// <summary>
/// Works out whether sharing this boat's dashboard with a phone will work, and writes a plain
/// report of what was found and what to do about it.
/// </summary>
internal static class SharingCheck
{
    /// <summary>
    /// What a Fix button in the report needs to know, kept apart from the words shown.
    /// </summary>
    internal sealed class Facts
    {
        /// <summary>
        /// Set true by any firewall finding that keeps phones out: no opening, an opening that is
        /// off or not set to allow, an opening for the wrong port, or a rule blocking the program
        /// itself.
        /// </summary>
        public bool FirewallOpeningMissing
        {
            get; set;
        }

        // The public network the QR code's address is on, and the interface Windows knows it by.
        public string PublicNetwork
        {
            get; set;
        }

        /// <summary>
        /// Stays 0 unless the QR interface's network is Public. The Public-network problem offers
        /// the Make Private button only when this is above 0.
        /// </summary>
        public int PublicNetworkInterfaceIndex
        {
            get; set;
        }

        /// <summary>
        /// Set only when the probe of the QR address timed out. It moves the security-product
        /// sentence into SwallowedCulprit and adds the combined problem at the top of the list.
        /// </summary>
        public bool ConnectionSwallowed
        {
            get; set;
        }

        // The firewall help text is given once per report, so the long message reads as one
        // explanation rather than the same one repeated.
        public bool FirewallHelpGiven
        {
            get; set;
        }

        /// <summary>
        /// Null unless a connection was swallowed and Windows reports security products. When set,
        /// it is appended to the combined swallowed problem.
        /// </summary>
        public string SwallowedCulprit
        {
            get; set;
        }
    }

    /// <summary>
    /// Pairs the finished report text with the facts gathered while building it, so the caller can
    /// choose Fix buttons without parsing the words.
    /// </summary>
    internal sealed record Result(string Text, Facts Facts);

    /// <summary>
    /// Limits each TCP connect attempt, and the number is repeated in the timeout summary.
    /// </summary>
    private const int ConnectSeconds = 8;

    /// <summary>
    /// Task.Run starts the probes and Windows queries on the thread pool instead of the caller's
    /// thread.
    /// </summary>
    internal static Task<Result> RunAsync() => Task.Run(BuildAsync);

    /// <summary>
    /// The name of the interface whose address is in the QR code. None when no address was chosen.
    /// </summary>
    internal static string QrInterfaceName()
    {
        // The interface is found by comparing addresses, not names. The first enumerated network
        // whose address equals Best wins.
        var best = LanAddress.Best();
        if (best is null)
        {
            return null;
        }

        // Returns null both when there is no best address and when no enumerated network carries
        // it.
        foreach (var network in LanAddress.EnumerateWithGateway())
        {
            var (name, address, _) = network;
            if (address.Equals(best))
            {
                return name;
            }
        }

        return null;
    }

    private static async Task<Result> BuildAsync()
    {
        var facts = new Facts();
        var problems = new List<string>();
        var detail = new StringBuilder();

        // With the server off, the report holds only this problem and the closing advice. Detail
        // is still empty, so Finish leaves that section out and no probes run.
        if (!BoatServer.IsRunning)
        {
            problems.Add("Sharing isn't on. Press Start sharing, then check again.");

            return Finish(problems, detail, facts);
        }

        var port = BoatServer.Port;
        // Only IPv4 addresses that are not loopback are listed and probed. Item2 is the address.
        var networks = LanAddress.EnumerateWithGateway()
            .Where(a => a.Item2.AddressFamily == AddressFamily.InterNetwork && !IPAddress.IsLoopback(a.Item2))
            .ToList();
        var best = LanAddress.Best();
        var qrName = QrInterfaceName();

        detail.AppendLine("SHARING");
        detail.AppendLine($"  On, using port {port}, through {BoatServer.ListenerKind}.");
        // The link line needs both a chosen address and a URL. When no address was chosen, the
        // no-address problem is added even if a URL exists.
        if (best is not null && BoatServer.Url is { } link)
        {
            detail.AppendLine("  Link and QR code: " + link + (!string.IsNullOrEmpty(qrName) ? " (the \"" + qrName + "\" connection)." : "."));
        }
        else
        {
            problems.Add("This device has no network address to share on, so the link can only work on this device itself. Connect it to the WiFi, then stop and start sharing again.");
        }

        detail.AppendLine();
        detail.AppendLine("NETWORK ADDRESSES (every one this device has)");
        if (networks.Count == 0)
        {
            detail.AppendLine("  (none)");
        }

        foreach (var (name, address, _) in networks)
        {
            detail.AppendLine($"  {name}: {address}" + (best is not null && address.Equals(best) ? "   <- in the QR code" : ""));
        }

        detail.AppendLine();
        detail.AppendLine("DOES SYNEVAN ANSWER? (asked from this device itself)");

        // The loopback probe starts before the others are awaited, so all probes run at once. The
        // wait is then about the slowest probe rather than the sum. Only the first 8 addresses are
        // probed; any beyond that appear in the address list but get no answer line.
        var loopbackProbe = ProbeAddressAsync(IPAddress.Loopback, port);
        var answers = await Task.WhenAll(networks.Take(8).Select(a => ProbeAddressAsync(a.Item2, port)));
        var viaLoopback = await loopbackProbe;
        foreach (var result in answers)
        {
            detail.AppendLine($"  {result.Address}: {result.Summary}");

            // Only the QR address's failure becomes a problem; failures on other addresses appear
            // only in the detail.
            if (best is not null && result.Address.Equals(best) && result.Problem is not null)
            {
                if (result.Swallowed)
                {
                    facts.ConnectionSwallowed = true;
                }

                // A swallowed connection while the internal address answers gets its own,
                // fuller problem below instead.
                if (!result.Swallowed || viaLoopback.Problem is not null)
                {
                    problems.Add(result.Problem);
                }
            }
        }

        // The loopback answer is printed after the network addresses, whatever order the probes
        // finished in.
        detail.AppendLine($"  {viaLoopback.Address} (this device only, never leaves it): {viaLoopback.Summary}");
        // A loopback failure becomes a problem on its own only when there is no QR address.
        // Otherwise it appears only here and decides how a swallowed QR connection is reported.
        if (best is null && viaLoopback.Problem is not null)
        {
            problems.Add(viaLoopback.Problem);
        }

        detail.AppendLine();

        // What SyneVan itself logs about the sharing address, i.e., from the server side, so a
        // report distinguishes "the phone's attempt never reached SyneVan" (the count did not
        // move) from "SyneVan received it and failed" (it did).
        detail.AppendLine("ACTIVITY SINCE SHARING STARTED");
        // The counters are read at report time and include the connections this check's own probes
        // just made.
        detail.AppendLine($"  {BoatServer.ConnectionsReceived} connections have reached SyneVan (this check's own included): {BoatServer.RequestsAnswered} requests answered, {BoatServer.RequestsFailed} failed"
            + (BoatServer.LastRequestAt is { } last ? $" (the last at {last:HH:mm:ss}).": "."));

        detail.AppendLine("  To test a phone: open the link on it, then press Check sharing again. The number of connections should have gone up. If it hasn't, the phone's attempt never reached SyneVan.");

        if (BoatServer.LastRequestProblem is { } failure)
        {
            detail.AppendLine($"  Last page that failed: {failure}");
        }

        if (BoatServer.AcceptProblems > 0)
        {
            detail.AppendLine($"  The listener met {BoatServer.AcceptProblems} connection error(s) and carried on." + (BoatServer.LastAcceptProblem is { } accepted ? " Last: " + accepted : ""));
        }

        // Only a run of 50 or more accept failures in a row counts as a problem. Fewer appear only
        // as the error count in the detail.
        if (BoatServer.AcceptFailingRun >= 50)
        {
            problems.Add("Sharing is failing to take new connections right now (" + BoatServer.AcceptFailingRun + " tries in a row). It keeps trying and will work again by itself once whatever is wrong passes (a WiFi that dropped, a VPN or security program). If it doesn't, press Stop sharing, then Start sharing.");
        }

        if (BoatServer.LastRequestProblem is not null)
        {
            problems.Add("A page failed to build (details above, and under Last error on this page). Please paste the report back so the cause can be fixed.");
        }

        // This must run before the swallowed message is built, because it fills SwallowedCulprit.
        // While a connection is swallowed it does not call FirewallHelp, so the help text lands in
        // the swallowed message. The closing advice in Finish then gets an empty string and skips
        // its firewall bullet.
        PlatformChecks(detail, problems, facts, qrName);

        // The most useful single statement when a phone times out: SyneVan answers on its
        // internal address, and the answer simply never comes back on the WiFi address.
        if (facts.ConnectionSwallowed && viaLoopback.Problem is null)
        {
            var swallowed = $"Phones can't get in. SyneVan itself is working: it answers on this device's own internal address " +
                $"(127.0.0.1), but nothing comes back on the WiFi address {best} on port {port}, not even a refusal, " +
                "even when asked from this device. Something on this device is stopping those connections: security software or a VPN." +
                (facts.SwallowedCulprit is not null ? " " + facts.SwallowedCulprit : "") + "\nWhat to do:" +
                FirewallHelp(facts) + " On your own PC, switching it off for a minute is a quick test. Then press " +
                $"Stop sharing, Start sharing and Check sharing.";

            // Inserting at index 0 makes this the first problem listed under RESULT.
            problems.Insert(0, swallowed);
        }

        return Finish(problems, detail, facts);
    }

    /// <summary>
    /// The header uses local time. Each "\n" inside a problem is followed by four spaces, so the
    /// "What to do:" part of the swallowed message stays indented under its dash. Trailing
    /// whitespace is trimmed from the whole text.
    /// </summary>
    private static Result Finish(List<string> problems, StringBuilder detail, Facts facts)
    {
        var text = new StringBuilder();
        text.AppendLine($"SHARING CHECK, {DateTime.Now:d MMM yyyy, HH:mm}");
        text.AppendLine();

        text.AppendLine("RESULT");
        if (problems.Count == 0)
        {
            text.AppendLine("  Nothing is wrong on this device that the check can see.");
            text.AppendLine("  If a phone still can't open the link, the cause is between the phone and this device (see the last section).");
        }
        else
        {
            // Chooses singular or plural wording, for example "Found 3 problems:" when three were
            // collected.
            text.AppendLine(problems.Count == 1 ? "  Found one problem:" : $"  Found {problems.Count} problems:");
            foreach (var problem in problems)
            {
                text.AppendLine($"  - {problem.Replace("\n", "\n    ")}");
            }
        }

        if (detail.Length > 0)
        {
            text.AppendLine();
            text.Append(detail);
        }

        text.AppendLine();
        text.AppendLine("IF A PHONE CAN'T OPEN IT");
        text.AppendLine("  - Try the link in the phone's web browser first (no app needed). If the page opens there, the WiFi part works.");
        text.AppendLine("  - The phone has to be on the same WiFi as this device, not on mobile data. A WiFi with no internet can make a phone use mobile data for everything, so switch mobile data off for the test.");
        text.AppendLine("  - Guest, hotel and marina WiFi often stops devices seeing each other. Try your own router or hotspot.");
        text.AppendLine("  - If this device is on two networks, try the other addresses in the list above on the phone.");

        // This is empty when the help was already given earlier in this report, in the swallowed
        // problem or the security section. In that case the firewall bullet is left out so the
        // help is not repeated.
        var help = FirewallHelp(facts);
        if (help.Length > 0)
        {
            text.AppendLine("  - A firewall, antivirus or VPN on this device can block phones even when this check passes." + help);
        }

        return new Result(text.ToString().TrimEnd(), facts);
    }

    /// <summary>
    /// A null Problem means the probe passed every step. Swallowed is set only when the connect
    /// timed out.
    /// </summary>
    private sealed class AddressResult
    {
        public AddressResult(IPAddress address) => Address = address;

        public IPAddress Address { get; }

        public string Summary { get; set; } = "";

        public string Problem { get; set; }

        public bool Swallowed { get; set; }
    }

    /// <summary>
    /// Three separate questions: can this device even connect to the address, does SyneVan answer
    /// there, and does its own page come back quickly. Each has a different cause and a different
    /// fix, so each gets its own answer.
    /// </summary>
    private static async Task<AddressResult> ProbeAddressAsync(IPAddress address, int port)
    {
        // Each step returns early on failure with both a summary for the detail and a problem
        // sentence, so only a fully passed probe reaches the last summary. The TCP client and the
        // timeout source are disposed when the try block ends, before any HTTP request is made.
        var result = new AddressResult(address);

        try
        {
            using var tcp = new TcpClient(address.AddressFamily);
            using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(ConnectSeconds));
            await tcp.ConnectAsync(address, port, timeout.Token);
        }
        catch (OperationCanceledException)
        {
            // Cancellation means the connect neither succeeded nor was refused within
            // ConnectSeconds, which is what marks the connection as swallowed.
            result.Summary = $"no answer: nothing came back in {ConnectSeconds} seconds, not even a refusal";
            result.Swallowed = true;
            result.Problem = $"A connection to {address} on port {port} is swallowed even when it is made from this device: nothing " +
                "comes back, not even a refusal. Security software or a VPN is the usual cause (any named below). Allow " +
                "SyneVan in its settings (on your own PC you can also switch it off for a minute to test), then press " +
                "Stop sharing, Start sharing and Check sharing.";
            return result;
        }
        catch (SocketException ex)
        {
            // A refused connection gets its own wording; any other socket error shows the
            // exception's message.
            result.Summary = "no (" + (ex.SocketErrorCode == SocketError.ConnectionRefused ? "refused: nothing is listening" : ex.Message) + ")";
            result.Problem = ex.SocketErrorCode == SocketError.ConnectionRefused
                ? $"Nothing is listening on port {port} at {address}, although sharing says it is on. Press Stop sharing, then Start sharing."
                : $"This device could not even connect to {address} on port {port} ({ex.Message}).";
            return result;
        }
        catch (Exception ex)
        {
            result.Summary = "no (" + Short(ex) + ")";
            result.Problem = $"This device could not connect to {address} on port {port} ({Short(ex)}).";
            return result;
        }

        // The ping gets 3 seconds and must return exactly 200. Any other status, or no response at
        // all, fails this step.
        var liveness = await GetAsync($"http://{address}:{port}/ping", seconds: 3);
        if (liveness.Problem is not null || liveness.Status != 200)
        {
            // With no response, GetAsync returns status 0 and a problem text, so the problem text
            // is shown; otherwise the status code is.
            result.Summary = liveness.Problem is not null ? "the door opens, but SyneVan gives no answer (" + liveness.Problem + ")" : $"the door opens, but SyneVan answered /ping with error {liveness.Status}";
            result.Problem = $"The sharing door on {address} opens, but SyneVan behind it does not answer. " +
                "The part of SyneVan that listens has stopped working, although sharing still looks on. " +
                "Press Stop sharing, then Start sharing, and run Check sharing again.";
            return result;
        }

        // The full page is allowed 15 seconds, which the problem sentence below also states.
        var page = await GetAsync($"http://{address}:{port}/", seconds: 15);
        if (page.Problem is not null)
        {
            result.Summary = "answers at once, but the dashboard page didn't arrive (" + page.Problem + ")";
            result.Problem = $"SyneVan answers on {address}, but the dashboard page itself didn't arrive in {15} seconds. " +
                "The page is being built too slowly or not at all. Please paste this report back.";
            return result;
        }

        if (page.Status != 200)
        {
            // Here the page did arrive, so its elapsed time is shown with one decimal, for example
            // "after 2.4 s".
            result.Summary = $"answers at once, but the dashboard page fails (error {page.Status}, after {page.Seconds:0.0} s)";
            result.Problem = $"SyneVan answers on {address}, but the dashboard page can't be put together (error {page.Status}). " +
                "The cause is written down above and under Last error on this page. Please paste this report back.";
            return result;
        }

        result.Summary = $"yes, the dashboard loaded in {page.Seconds:0.0} s";

        return result;
    }

    private sealed record GetResult(int Status, double Seconds, string Problem);

    /// <summary>
    /// A new handler and client are made for each call, with the caller's timeout. The whole body
    /// is read, so Seconds covers the full transfer. Status is 0 whenever no response was obtained.
    /// </summary>
    private static async Task<GetResult> GetAsync(string url, int seconds)
    {
        var started = DateTime.UtcNow;

        try
        {
            // The proxy is bypassed so that a system-wide proxy can't take a request meant for
            // this device's own address and answer it, or fail it, in SyneVan's place.
            using var handler = new HttpClientHandler { UseProxy = false };
            using var http = new HttpClient(handler) { Timeout = TimeSpan.FromSeconds(seconds) };
            using var response = await http.GetAsync(url);
            await response.Content.ReadAsByteArrayAsync();

            return new GetResult((int)response.StatusCode, (DateTime.UtcNow - started).TotalSeconds, null);
        }
        catch (TaskCanceledException)
        {
            // On timeout, the limit itself is reported as the elapsed time, for example 3 for a
            // ping.
            return new GetResult(0, seconds, $"no answer in {seconds} seconds");
        }
        catch (Exception ex)
        {
            return new GetResult(0, (DateTime.UtcNow - started).TotalSeconds, Short(ex));
        }
    }

    private static string Short(Exception ex)
    {
        // The inner exception's message is preferred when there is one. A message longer than 80
        // characters is cut to its first 80 followed by "...", so a 120-character message comes
        // out as 83 characters.
        var message = (ex.InnerException ?? ex).Message;

        return message.Length <= 80 ? message : message[..80] + "...";
    }

    /// <summary>
    /// Anything Windows can say about whether other devices are allowed to reach this device:
    /// the network profile and the firewall opening for sharing.
    /// </summary>
    private static void PlatformChecks(StringBuilder detail, List<string> problems, Facts facts, string qrInterface)
    {
        // Each Windows read can return null when Windows would not answer, or an empty list when
        // there is nothing. The two cases get different detail lines.
        detail.AppendLine();
        detail.AppendLine("WINDOWS");

        var profiles = WindowsNetworkProfile.ReadProfiles();
        if (profiles is null)
        {
            detail.AppendLine("  Windows would not say what kind of network this PC is on.");
        }
        else if (profiles.Count == 0)
        {
            detail.AppendLine("  Windows lists no network this PC is connected to.");
        }
        else
        {
            foreach (var profile in profiles)
            {
                detail.AppendLine($"  The network \"{profile.Name}\" ({profile.InterfaceAlias}) is {Describe(profile.Category)}.");
            }

            // The network the QR code's address is on.
            var qrProfile = qrInterface is null ? null : profiles.FirstOrDefault(p => string.Equals(p.InterfaceAlias, qrInterface, StringComparison.OrdinalIgnoreCase));

            // The alias match is case-insensitive. Public networks on other interfaces appear only
            // in the detail, since only the QR interface's network is treated as a problem.
            if (qrProfile is not null && qrProfile.IsPublic)
            {
                facts.PublicNetwork = qrProfile.Name;
                facts.PublicNetworkInterfaceIndex = qrProfile.InterfaceIndex;

                problems.Add($"Windows has \"{qrProfile.Name}\" down as a Public network, and it blocks other " +
                    $"devices from reaching this PC on one. " +
                    (qrProfile.InterfaceIndex > 0 ? $"Press \"Make {qrProfile.Name} Private\" below, or set it " +
                        $"yourself: " : $"Set it to Private: ") + $"Windows Settings > Network & internet > Wi-Fi > " +
                    $"{qrProfile.Name} > Private network.");
            }
        }

        // The cases are checked in turn: rules unreadable, no rule, no rule that is both enabled
        // and set to Allow, no enabled Allow rule for TCP that covers the port, and finally an
        // opening in place. Each missing-opening case sets FirewallOpeningMissing.
        var rules = WindowsNetworkProfile.ReadFirewallRules();
        if (rules is null)
        {
            detail.AppendLine("  Windows firewall: Windows would not say whether the opening for sharing is there.");
        }
        else if (rules.Count == 0)
        {
            detail.AppendLine("  Windows firewall: the opening for sharing isn't there.");
            facts.FirewallOpeningMissing = true;

            problems.Add("Windows's firewall opening for sharing isn't there, so it blocks other devices. " +
                "Press \"Allow sharing on this PC again\" below.");
        }
        else if (rules.FirstOrDefault(r => r.Enabled && string.Equals(r.Action, "Allow", StringComparison.OrdinalIgnoreCase)) is null)
        {
            detail.AppendLine("  Windows firewall: the opening for sharing is there, but switched off or not set to allow.");
            facts.FirewallOpeningMissing = true;

            problems.Add("Windows's firewall opening for sharing is there but switched off, so it blocks other devices. " +
                "Press \"Allow sharing on this PC again\" below.");
        }
        else
        {
            var port = BoatServer.Port;
            // A blank LocalPorts list, or a sharing port of 0 or below, is taken as covering the
            // port, so such an opening only has to be for TCP.
            var openings = rules.Where(r => r.Enabled && string.Equals(r.Action, "Allow", StringComparison.OrdinalIgnoreCase)).ToList();

            // An opening counts when it is for TCP and its port list covers sharing's port.
            var ours = openings.FirstOrDefault(r => FirewallPortList.IsTcp(r.Protocol) && (port <= 0 || string.IsNullOrWhiteSpace(r.LocalPorts) || FirewallPortList.Covers(r.LocalPorts, port)));
            if (ours is null)
            {
                // The distinct, non-blank port lists are joined, so rules for "80" and "443" give
                // "port 80 and 443". When every port list is blank, those openings must be for
                // something other than TCP, and the text says "other traffic".
                var heldPorts = string.Join(" and ", openings.Where(r => !string.IsNullOrWhiteSpace(r.LocalPorts)).Select(r => r.LocalPorts).Distinct());
                var heldFor = heldPorts.Length > 0 ? "port " + heldPorts : "other traffic";

                detail.AppendLine($"  Windows firewall: the opening for sharing is there and on, but for {heldFor}, and sharing is using port {port}.");
                facts.FirewallOpeningMissing = true;

                problems.Add($"Windows's firewall opening for sharing is for {heldFor}, not port {port}, the one " +
                    $"sharing is using, so it blocks other devices. Press \"Allow sharing on this PC again\" below.");
            }
            else
            {
                detail.AppendLine("  Windows firewall: the opening for sharing is in place" +
                    (port > 0 && !string.IsNullOrWhiteSpace(ours.LocalPorts) ? $" and covers port {port}" : "") + $" ({ours.Profiles} networks only).");
            }
        }

        PlatformChecksForProgram(detail, problems, facts);
    }

    /// <summary>
    /// The checks that speak of SyneVan itself: the firewall rules Windows holds that name the
    /// SyneVan program (a block rule beats every opening), and the security products installed.
    /// </summary>
    private static void PlatformChecksForProgram(StringBuilder detail, List<string> problems, Facts facts)
    {
        // A block rule is reported in preference to any allow rule, and it sets
        // FirewallOpeningMissing because it overrides the port opening. Allow rules are mentioned
        // only when nothing blocks.
        var rules = WindowsNetworkProfile.ReadRulesForThisProgram();
        if (rules is null)
        {
            detail.AppendLine("  Windows firewall: Windows would not say whether any rule names the SyneVan program itself.");
        }
        else
        {
            var blocking = rules.Where(r => r.Blocks).ToList();
            var allowing = rules.Where(r => r.Allows).ToList();

            if (blocking.Count > 0)
            {
                detail.AppendLine($"  Windows firewall: a rule BLOCKS the SyneVan program itself, on {string.Join(", ", blocking.Select(r => r.Profiles).Distinct())} networks.");

                facts.FirewallOpeningMissing = true;

                problems.Add("Windows's firewall has a rule blocking SyneVan itself (Windows makes one when its \"allow " +
                    "this app?\" box is closed with Cancel), and a block beats every opening. Press \"Allow sharing on this PC " +
                    "again\" below to take it away.");
            }
            else if (allowing.Count > 0)
            {
                detail.AppendLine($"  Windows firewall: a rule also lets the SyneVan program itself in, on {string.Join(", ", allowing.Select(r => r.Profiles).Distinct())} networks.");
            }
            else
            {
                detail.AppendLine("  Windows firewall: no rule names the SyneVan program itself. That is normal; the opening for the port is what lets phones in.");
            }
        }

        // When Windows will not list security products, the whole section is left out of the
        // report.
        var products = WindowsNetworkProfile.ReadSecurityProducts();
        if (products is null)
        {
            return;
        }

        detail.AppendLine();
        detail.AppendLine("SECURITY SOFTWARE ON THIS PC");
        if (products.Count == 0)
        {
            detail.AppendLine("  None that Windows knows of.");
            return;
        }

        foreach (var (area, name) in products)
        {
            detail.AppendLine($"  {name} ({area})");
        }

        // Only products whose area is exactly "firewall" are treated as the PC's firewall. When a
        // connection was swallowed, the sentence goes into SwallowedCulprit for the top problem
        // instead of the detail. Otherwise it goes into the detail along with FirewallHelp, which
        // uses up the one-time help.
        var firewalls = products.Where(p => p.Item1 == "firewall").Select(p => p.Item2).ToList();
        if (firewalls.Count > 0)
        {
            var said = string.Join(" and ", firewalls) + " is acting as this PC's firewall, so its own settings decide what " +
                "reaches SyneVan, whatever Windows's say " +
                "(Windows's own firewall page may say its settings are \"managed by\" it).";

            if (facts.ConnectionSwallowed)
            {
                facts.SwallowedCulprit = said + " That is the likely cause.";
            }
            else
            {
                detail.AppendLine($"  {said}");
                detail.AppendLine("  This check got through it. If a phone still can't connect, that is the first place to look." + FirewallHelp(facts));
            }

            return;
        }

        // No product is a firewall here, so every installed product is named as the possible
        // cause, for example "A and B is installed on this PC".
        if (facts.ConnectionSwallowed)
        {
            var names = string.Join(" and ", products.Select(p => p.Item2));
            facts.SwallowedCulprit = $"{names} is installed on this PC. Security software can stop connections even when " +
                "Windows allows them, so look in its settings for a firewall or network protection.";
        }
    }

    /// <summary>
    /// The category is matched in lower case, and any category not listed is shown exactly as
    /// Windows gave it.
    /// </summary>
    private static string Describe(string category) => category.ToLowerInvariant() switch
    {
        "public" => "Public (Windows blocks other devices from reaching this PC on it)",
        "private" => "Private (fine for sharing)",
        "domainauthenticated" => "a work network (fine for sharing)",
        _ => category,
    };

    /// <summary>
    /// Returns the help text only on the first call for a given Facts and then marks it as given.
    /// The text starts with a space so it can be appended straight after a sentence.
    /// </summary>
    internal static string FirewallHelp(Facts facts)
    {
        if (facts.FirewallHelpGiven)
        {
            return "";
        }

        facts.FirewallHelpGiven = true;

        return " To let phones in, add a rule to that software's firewall allowing INCOMING connections (TCP) on ports " +
            "8765 to 8769. " +
            "If you are not sure how, ask an AI assistant or search for " +
            "\"how to open a port in\" followed by the software's name; on a work PC, ask whoever looks after it, " +
            "as the rule may be theirs to add.";
    }
}
