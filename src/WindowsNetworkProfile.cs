using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;

namespace SyneVan;

/// <summary>
/// Reads what Windows says about reaching this program from the network:
/// - the network category Windows assigned to each connection;
/// - whether our firewall rule is in place;
/// - which firewall rules apply to this program;
/// - which other security products are registered.
/// It runs with the rights of whoever launched the program. Approval is requested
/// separately by <see cref="WindowsSharingPermission"/>.
///
/// Everything is read through a PowerShell process and is best-effort. Every method returns
/// null when it cannot tell, which is not the same answer as "wrong".
/// </summary>
internal static class WindowsNetworkProfile
{
    internal sealed record Profile(string InterfaceAlias, string Name, string Category, int InterfaceIndex = 0)
    {
        /// <summary>
        /// Any category other than "Public", in any case, counts as not public. That includes an
        /// empty category.
        /// </summary>
        internal bool IsPublic => string.Equals(Category, "Public", StringComparison.OrdinalIgnoreCase);
    }

    internal sealed record FirewallRule(bool Enabled, string Profiles, string Action,
                                        string Direction, string Protocol = "", string LocalPorts = "");

    // One connection per line, with tab-separated fields.
    internal static List<Profile>? ReadProfiles()
    {
        var lines = RunPowerShell(
            "Get-NetConnectionProfile | ForEach-Object { \"$($_.InterfaceAlias)`t$($_.Name)`t$($_.NetworkCategory)`t$($_.InterfaceIndex)\" }");
        if (lines is null) return null;
        var profiles = new List<Profile>();
        foreach (var line in lines)
        {
            // A line with fewer than 3 fields is skipped. A missing or unparsable index becomes 0,
            // which MakeNetworkPrivateAsync refuses.
            var parts = line.Split('\t');
            // InterfaceIndex is what Set-NetConnectionProfile addresses.
            if (parts.Length >= 3)
                profiles.Add(new Profile(parts[0].Trim(), parts[1].Trim(), parts[2].Trim(),
                    parts.Length >= 4 && int.TryParse(parts[3].Trim(), out var index) ? index : 0));
        }
        return profiles;
    }

    // One powershell run reads the rule and its port filter together. An empty list means the rule is absent.
    internal static List<FirewallRule>? ReadFirewallRules()
    {
        // @(...) turns a single match into an array. LocalPort is joined with commas, so
        // "8080,8081" stays inside one tab field.
        var lines = RunPowerShell(
            "$rules = @(Get-NetFirewallRule -DisplayName 'SyneVan-dashboard' -ErrorAction SilentlyContinue); " +
            "foreach ($r in $rules) { $p = $r | Get-NetFirewallPortFilter -ErrorAction SilentlyContinue; " +
            "\"$($r.Enabled)`t$($r.Profile)`t$($r.Action)`t$($r.Direction)`t$($p.Protocol)`t$(@($p.LocalPort) -join ',')\" }");
        if (lines is null) return null;
        var rules = new List<FirewallRule>();
        foreach (var line in lines)
        {
            var parts = line.Split('\t');
            // Protocol and port fields may be absent. They default to "" instead of dropping the
            // rule.
            if (parts.Length >= 4)
                rules.Add(new FirewallRule(
                    string.Equals(parts[0].Trim(), "True", StringComparison.OrdinalIgnoreCase),
                    parts[1].Trim(), parts[2].Trim(), parts[3].Trim(),
                    parts.Length >= 5 ? parts[4].Trim() : "", parts.Length >= 6 ? parts[5].Trim() : ""));
        }
        return rules;
    }

    /// <summary>
    /// One <see cref="ProgramRule"/> for each inbound rule that applies to this program, on any profile.
    /// The enabled flag is carried rather than filtered.
    /// Null means the firewall couldn't be asked, which is not the same answer as an empty list.
    /// </summary>
    internal static List<ProgramRule>? ReadRulesForThisProgram()
    {
        var program = WindowsSharingPermission.ProgramPath;
        // With no process path there is nothing to match rules against, so the answer is "cannot
        // tell" and not "no rules".
        if (string.IsNullOrEmpty(program)) return null;
        var lines = RunPowerShell(
            $"$f = {WindowsSharingPermission.ThisProgramsFilters(program)}; " +
            "foreach ($r in @($f | Get-NetFirewallRule -ErrorAction SilentlyContinue)) { " +
            "if ($r.Direction -eq 'Inbound') { " +
            "\"$($r.Enabled)`t$($r.Profile)`t$($r.Action)`t$($r.DisplayName)\" } }");
        if (lines is null) return null;
        var rules = new List<ProgramRule>();
        foreach (var line in lines)
        {
            var parts = line.Split('\t');
            // The name field is optional. A line with enabled, profile and action still yields a
            // rule with an empty Name.
            if (parts.Length >= 3)
                rules.Add(new ProgramRule(
                    string.Equals(parts[0].Trim(), "True", StringComparison.OrdinalIgnoreCase),
                    parts[1].Trim(), parts[2].Trim(),
                    parts.Length >= 4 ? parts[3].Trim() : ""));
        }
        return rules;
    }

    internal sealed record ProgramRule(bool Enabled, string Profiles, string Action, string Name)
    {
        /// <summary>
        /// A disabled rule neither blocks nor allows, whatever its Action says.
        /// </summary>
        internal bool Blocks => Enabled && string.Equals(Action, "Block", StringComparison.OrdinalIgnoreCase);
        internal bool Allows => Enabled && string.Equals(Action, "Allow", StringComparison.OrdinalIgnoreCase);
    }

    // Lists the other products on this machine that filter traffic. Null means the security center couldn't be asked.
    // An empty list means nothing was reported. It does not mean nothing is there.
    internal static List<(string Kind, string Name)>? ReadSecurityProducts()
    {
        var lines = RunPowerShell(
            "foreach ($c in 'FirewallProduct','AntiVirusProduct') { " +
            "foreach ($p in @(Get-CimInstance -Namespace root/SecurityCenter2 -ClassName $c -ErrorAction SilentlyContinue)) " +
            "{ \"$c`t$($p.displayName)\" } }");
        if (lines is null) return null;
        var products = new List<(string, string)>();
        foreach (var line in lines)
        {
            var parts = line.Split('\t');
            // A line without a display name is skipped rather than listed as an unnamed product.
            if (parts.Length < 2 || parts[1].Trim().Length == 0) continue;
            // Windows' own Defender is left out
            var name = parts[1].Trim();
            // To be dropped, a name must contain "Defender" together with "Windows" or
            // "Microsoft". "Defender" on its own is kept.
            if (name.Contains("Defender", StringComparison.OrdinalIgnoreCase)
                && (name.Contains("Windows", StringComparison.OrdinalIgnoreCase)
                    || name.Contains("Microsoft", StringComparison.OrdinalIgnoreCase)))
                continue;
            var kind = parts[0].Trim().StartsWith("Firewall", StringComparison.OrdinalIgnoreCase)
                ? "firewall" : "antivirus";
            // The same product can be reported more than once. The (kind, name) pair is kept only
            // the first time.
            if (!products.Contains((kind, name))) products.Add((kind, name));
        }
        return products;
    }

    // Starts one hidden powershell process without a profile. A 10s timeout, a non-zero exit code
    // or any failure to start it returns null.
    private static List<string>? RunPowerShell(string script)
    {
        try
        {
            using var process = Process.Start(new ProcessStartInfo(
                Path.Combine(Environment.SystemDirectory, "WindowsPowerShell", "v1.0", "powershell.exe"))
            {
                RedirectStandardOutput = true, RedirectStandardError = true,
                UseShellExecute = false, CreateNoWindow = true,
                StandardOutputEncoding = System.Text.Encoding.UTF8,
                ArgumentList = { "-NoProfile", "-NonInteractive", "-Command",
                    "[Console]::OutputEncoding = [System.Text.Encoding]::UTF8; " + script }
            });
            if (process is null) return null;
            var stdout = process.StandardOutput.ReadToEndAsync();
            var stderr = process.StandardError.ReadToEndAsync();
            // After 10000 ms the whole process tree is killed. If the kill itself fails, that is
            // ignored and the answer is still null.
            if (!process.WaitForExit(10000))
            {
                try { process.Kill(entireProcessTree: true); } catch { }
                return null;
            }
            // Both streams were already being drained before the wait, so a chatty script cannot
            // fill a pipe and stall. The 2s wait only lets the last bytes arrive. An unfinished
            // stdout still counts as no answer.
            Task.WaitAll(new[] { stdout, stderr }, 2000);
            if (process.ExitCode != 0 || !stdout.IsCompletedSuccessfully) return null;
            // Lines are split on '\n' only. TrimEntries removes the '\r' of CRLF output, and
            // RemoveEmptyEntries drops blank lines.
            return stdout.Result
                .Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                .ToList();
        }
        catch { return null; }
    }
}
