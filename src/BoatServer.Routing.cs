using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;

namespace SyneVan;

public static partial class BoatServer
{
    /// <summary>
    /// Raised when a crew phone's claim ties its crew record to a different person.
    /// </summary>
    public static event Action? CrewClaimApplied;

    /// <summary>
    /// One request. Plain routes are answered here; crew routes go through the
    /// LanSeal layer, which works out the crew member the caller belongs to and
    /// hands the unlocked body to the route's handler.
    /// </summary>
    private static async Task RouteAsync(HttpExchange ctx)
    {
        var path = ctx.Request.Url?.AbsolutePath ?? "/";

        // This is an exact match, so "/pings" is not caught here. It falls through to the page
        // builder.
        if (path.Equals("/ping", StringComparison.OrdinalIgnoreCase))
        {
            var pingBody = Encoding.UTF8.GetBytes("SyneVan sharing is up");
            ctx.Response.ContentType = "text/plain; charset=utf-8";
            ctx.Response.ContentLength64 = pingBody.Length;
            await ctx.Response.OutputStream.WriteAsync(pingBody);
            ctx.Response.OutputStream.Close();
            return;
        }

        // A crew phone syncing with this boat.
        if (path.StartsWith("/api/state", StringComparison.OrdinalIgnoreCase))
        {
            // A non-POST to /api/state gets 426 so older plain clients see why. The other sealed
            // routes answer non-POST with 405.
            if (!IsPost(ctx))
            {
                // Plain traffic from an older version: say in plain words what went wrong.
                await LanSealServer.RefuseAsync(ctx, 426, PlainRouteRefusal);
                return;
            }

            await HandleSealedAsync(ctx, "state", ApplyStateAsync);
            return;
        }

        // A crew phone saying whose it is.
        if (path.StartsWith("/api/claim", StringComparison.OrdinalIgnoreCase))
        {
            if (!IsPost(ctx))
            {
                await LanSealServer.RefuseAsync(ctx, 405, PlainRouteRefusal);
                return;
            }

            // Claim, profile, suggest, timing and checklist writes run whole inside WriteGate.
            // Merge and CVs take what they need themselves.
            await HandleSealedAsync(ctx, "claim",
                (crewId, request) => Task.FromResult(Locked(() => ApplyClaim(crewId, request))));
            return;
        }

        // A crew phone handing over its owner's details.
        if (path.StartsWith("/api/profile", StringComparison.OrdinalIgnoreCase))
        {
            if (!IsPost(ctx))
            {
                await LanSealServer.RefuseAsync(ctx, 405, PlainRouteRefusal);
                return;
            }

            await HandleSealedAsync(ctx, "profile",
                (crewId, request) => Task.FromResult(Locked(() => ApplyProfile(crewId, request))));
            return;
        }

        if (path.StartsWith("/api/suggest-contact", StringComparison.OrdinalIgnoreCase))
        {
            if (!IsPost(ctx))
            {
                await LanSealServer.RefuseAsync(ctx, 405, PlainRouteRefusal);
                return;
            }

            await HandleSealedAsync(ctx, "suggest",
                (crewId, request) => Task.FromResult(Locked(() => ApplySuggestContact(crewId, request))));
            return;
        }

        if (path.StartsWith("/api/systems", StringComparison.OrdinalIgnoreCase))
        {
            if (!IsPost(ctx))
            {
                await LanSealServer.RefuseAsync(ctx, 405, PlainRouteRefusal);
                return;
            }

            await HandleSealedAsync(ctx, "systems", ApplySharedSystemsAsync);
            return;
        }

        // An owner's or admin's edits to the boat, merged into this phone's copy.
        if (path.StartsWith("/api/merge", StringComparison.OrdinalIgnoreCase))
        {
            if (!IsPost(ctx))
            {
                await LanSealServer.RefuseAsync(ctx, 405, PlainRouteRefusal);
                return;
            }

            await HandleSealedAsync(ctx, "merge",
                (crewId, request) => Task.FromResult(ApplyMerge(crewId, request)));
            return;
        }

        // A crew member's CV, and everyone else's as far as this boat knows them.
        if (path.StartsWith("/api/cvs", StringComparison.OrdinalIgnoreCase))
        {
            if (!IsPost(ctx))
            {
                await LanSealServer.RefuseAsync(ctx, 405, PlainRouteRefusal);
                return;
            }

            await HandleSealedAsync(ctx, "cvs",
                (crewId, request) => Task.FromResult(ApplyCvs(crewId, request)));
            return;
        }

        if (path.StartsWith("/api/timing", StringComparison.OrdinalIgnoreCase))
        {
            if (!IsPost(ctx))
            {
                await LanSealServer.RefuseAsync(ctx, 405, PlainRouteRefusal);
                return;
            }

            await HandleSealedAsync(ctx, "timing",
                (crewId, request) => Task.FromResult(Locked(() => ApplyTiming(crewId, request))));
            return;
        }

        // Checklist state from a crew phone, merged through this boat's
        // one-writer-at-a-time gate like the routes above.
        if (path.StartsWith("/api/checklists", StringComparison.OrdinalIgnoreCase))
        {
            if (!IsPost(ctx))
            {
                await LanSealServer.RefuseAsync(ctx, 405, PlainRouteRefusal);
                return;
            }

            await HandleSealedAsync(ctx, "checklists",
                (crewId, request) => Task.FromResult(Locked(() => ChecklistSync.ApplyFromCrew(crewId, request))));
            return;
        }

        if (path.StartsWith("/download/state", StringComparison.OrdinalIgnoreCase))
        {
            // An old link goes to the sync page rather than a download.
            ctx.Response.StatusCode = 302;
            // A 302 sends old download links to the sync page. No state is sent unsealed.
            ctx.Response.RedirectLocation = "/sync";
            ctx.Response.Close();
            return;
        }

        if (path.StartsWith("/photo", StringComparison.OrdinalIgnoreCase))
        {
            var photoPath = AppSettings.BoatPhotoPath;
            // A missing or unset photo gives a 404 with an empty body. The file is served as JPEG
            // whatever its real format.
            if (string.IsNullOrWhiteSpace(photoPath) || !File.Exists(photoPath))
            {
                ctx.Response.StatusCode = 404;
                ctx.Response.OutputStream.Close();
                return;
            }

            var photo = await File.ReadAllBytesAsync(photoPath);
            ctx.Response.ContentType = "image/jpeg";
            ctx.Response.ContentLength64 = photo.Length;
            await ctx.Response.OutputStream.WriteAsync(photo);
            ctx.Response.OutputStream.Close();
            return;
        }

        // This has to come before the page builder, where the "/share" prefix would otherwise
        // catch it and return the share page instead of the image.
        if (path.StartsWith("/share/qr.png", StringComparison.OrdinalIgnoreCase))
        {
            await WriteShareQrAsync(ctx);
            return;
        }

        // The HTML build is the expensive part of a read. Doing it on the worker
        // pool frees the listener loop to accept the next connection while this
        // one is still building.
        var html = await BuildPageAsync(() =>
        {
            // Matching is by prefix and the first match wins. A new route that is a prefix of an
            // existing one must go after it. Any unknown path gets the main page.
            if (path.StartsWith("/chart", StringComparison.OrdinalIgnoreCase))
                return BuildChartHtml();
            if (path.StartsWith("/handicap", StringComparison.OrdinalIgnoreCase))
                return BuildHandicapHtml();
            if (path.StartsWith("/horizon", StringComparison.OrdinalIgnoreCase))
                return BuildHorizonHtml(ctx.Request.QueryString["b"], ctx.Request.QueryString["heel"],
                    ctx.Request.QueryString["spd"], ctx.Request.QueryString["off"]);
            if (path.StartsWith("/pings", StringComparison.OrdinalIgnoreCase))
                return BuildPingsHtml();
            if (path.StartsWith("/join", StringComparison.OrdinalIgnoreCase))
                return BuildJoinHtml(ctx.Request.QueryString["i"]);
            if (path.StartsWith("/jobs", StringComparison.OrdinalIgnoreCase))
                return BuildJobsHtml();
            if (path.StartsWith("/snags", StringComparison.OrdinalIgnoreCase))
                return BuildSnagsHtml();
            if (path.StartsWith("/helm", StringComparison.OrdinalIgnoreCase))
                return BuildHelmHtml();
            if (path.StartsWith("/sync", StringComparison.OrdinalIgnoreCase))
                return BuildSyncHtml();
            if (path.StartsWith("/share", StringComparison.OrdinalIgnoreCase))
                return BuildShareHtml();
            return BuildHtml();
        });

        var payload = Encoding.UTF8.GetBytes(html);
        ctx.Response.ContentType = "text/html; charset=utf-8";
        ctx.Response.ContentLength64 = payload.Length;
        await ctx.Response.OutputStream.WriteAsync(payload);
        ctx.Response.OutputStream.Close();
    }

    /// <summary>
    /// Runs one page's build off the listener loop and stops waiting for it after
    /// 25 seconds. The continuation observes a faulted build's exception, so a
    /// build given up on doesn't surface later as an unobserved task exception.
    /// </summary>
    private static async Task<string> BuildPageAsync(Func<string> build)
    {
        var building = Task.Run(build);
        // The continuation reads t.Exception only to mark a faulted build as observed. It runs
        // only on fault, and nothing awaits it.
        _ = building.ContinueWith(t => t.Exception,
            TaskContinuationOptions.OnlyOnFaulted);

        try
        {
            // WaitAsync stops the wait, not the build. After 25 seconds the caller moves on, but
            // the build task keeps running on the pool until it finishes by itself.
            return await building.WaitAsync(TimeSpan.FromSeconds(PageBuildSeconds));
        }
        catch (TimeoutException)
        {
            // A timeout is rethrown unchanged so callers can tell a slow build from a failed one.
            // Every other failure is wrapped in PageBuildException.
            throw;
        }
        catch (Exception ex)
        {
            throw new PageBuildException(ex);
        }
    }

    private static async Task WriteShareQrAsync(HttpExchange ctx)
    {
        var url = Url;
        if (string.IsNullOrWhiteSpace(url))
        {
            ctx.Response.StatusCode = 404;
            ctx.Response.OutputStream.Close();
            return;
        }

        byte[] png;
        try
        {
            var text = url.TrimEnd('/') + "/";
            using var qrGen = new QRCoder.QRCodeGenerator();
            // QR generation failures of any kind become a bare 500 with no body.
            var data = qrGen.CreateQrCode(text, QRCoder.QRCodeGenerator.ECCLevel.M);
            png = new QRCoder.PngByteQRCode(data).GetGraphic(pixelsPerModule: 10, drawQuietZones: true);
        }
        catch
        {
            ctx.Response.StatusCode = 500;
            ctx.Response.OutputStream.Close();
            return;
        }

        ctx.Response.ContentType = "image/png";
        ctx.Response.ContentLength64 = png.Length;
        await ctx.Response.OutputStream.WriteAsync(png);
        ctx.Response.OutputStream.Close();
    }

    private static string BuildStateJson() => BoatStateExport.BuildJson(stripPersonal: true);

    private static bool IsPost(HttpExchange ctx) =>
        ctx.Request.HttpMethod.Equals("POST", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// One crew request under LanSeal. The handler returns its reply itself, and
    /// it goes back under the same session the request arrived under.
    /// </summary>
    private static async Task HandleSealedAsync(
        HttpExchange ctx,
        string purpose,
        Func<Guid, byte[], Task<LanSealServer.Reply>> apply)
    {
        await LanSealServer.HandleAsync(
            ctx,
            purpose,
            () => AppSettings.BoatId,
            () =>
            {
                // Null means no refusal. The sealed exchange goes ahead only when this phone holds
                // the boat's secret.
                if (AppSettings.BoatId is { } id && BoatInvite.HoldsSecret(id))
                    return null;

                // A phone mirroring another device's boat is refused unless it syncs as admin. The
                // admin case falls to the key message below.
                if (Capabilities.MirrorsAnotherDevicesBoat && !Capabilities.SyncsAsAdmin)
                    return "This phone is only showing a copy of the boat, so it can't sync other phones. Sync with the owner's phone instead.";

                return "This phone hasn't got the boat's key yet, so other phones can't sync with it. "
                     + "If it's an admin's phone, sync it once with the owner's phone to pick the key up.";
            },
            BoatInvite.HeldMemberKeyFor,
            apply,
            (route, ex) => CrashLog.Record(route, ex));
    }

    // ── Crew arriving ────────────────────────────────────────────────────────
    //
    // Routes that change the host's state take WriteGate for the whole
    // read-change-write, so two phones landing the same second can't leave one
    // record overwritten by the other's stale copy.

    /// <summary>One whole request while the gate is held: load, change, save.</summary>
    private static LanSealServer.Reply Locked(Func<LanSealServer.Reply> write)
    {
        // The gate covers load, change and save together. Taking it only around the save would let
        // two requests both load the same old list.
        lock (WriteGate)
            return write();
    }

    /// <summary>
    /// One crew member's sync arriving under LanSeal. A phone asking to merge gets
    /// the merge reply; any other phone gets its crew copy of the boat.
    /// </summary>
    private static Task<LanSealServer.Reply> ApplyStateAsync(Guid crewId, byte[] request)
    {
        var crew = FileManager.LoadAllKnownCrew();
        var member = crew.FirstOrDefault(c => c.Id == crewId);
        if (member == null)
            return Task.FromResult(LanSealServer.Reply.Refused(404, "That crew member isn't on this boat any more."));

        var ask = ReadMergeRequest(request);
        if (ask != null)
        {
            byte[] merged;
            // Only the reply build runs under the gate. The crew list and the merge ask are read
            // before it, so a crew member removed in between still gets a reply from this read.
            lock (WriteGate)
                merged = BuildMergeReply(crew, member, ask);

            return Task.FromResult(LanSealServer.Reply.Ok(merged, 4096));
        }

        var json = BoatStateExport.BuildCrewCopyJson(CrewDetailsRequest.ForMember(member));
        AppSettings.LastCrewSync = member.DisplayName + " synced (arrived scrambled)";
        AppSettings.LastCrewSyncAt = DateTime.Now;
        try
        {
            // Subscriber failures are swallowed so a broken listener can't turn a finished sync
            // into an error reply.
            CrewProfileApplied?.Invoke();
        }
        catch
        {
        }
        return Task.FromResult(LanSealServer.Reply.Ok(Encoding.UTF8.GetBytes(json), 4096));
    }

    /// <summary>
    /// A merge ask is a body with "merge": true, and optionally the "known" hosts
    /// the caller has already merged with. Anything else is not one.
    /// </summary>
    private static MergeAsk? ReadMergeRequest(byte[] request)
    {
        try
        {
            // Anything that isn't a JSON object, including unparseable bytes, counts as "not a
            // merge ask". The caller then gets the plain crew copy instead of an error.
            if (JsonNode.Parse(request) is not JsonObject root)
                return null;

            // Only the literal JSON true counts. "merge": "true", 1 or a missing key all fall
            // through to the plain crew copy.
            if (root["merge"] is not JsonValue flag || flag.GetValueKind() != JsonValueKind.True)
                return null;

            var ask = new MergeAsk();
            if (root["known"] is JsonArray known)
            {
                foreach (var node in known)
                {
                    // Non-string entries in "known" are skipped quietly rather than failing the
                    // whole ask.
                    if (node is JsonValue value && value.GetValueKind() == JsonValueKind.String)
                        ask.Known.Add(value.GetValue<string>());
                }
            }
            return ask;
        }
        catch
        {
            return null;
        }
    }

    private static string ThisPhoneAsHost() =>
        (AppSettings.MyCrewId ?? AppSettings.PersonId).ToString();

    /// <summary>
    /// The reply to a merge ask. An owner or admin gets the merge document, the
    /// boat's secret and, if it hasn't merged with this host before, what has been
    /// deleted here; anyone else gets the boat's state.
    /// </summary>
    private static byte[] BuildMergeReply(List<CrewMember> crew, CrewMember member, MergeAsk ask)
    {
        var myCrewId = AppSettings.MyCrewId;
        var ownerCrewId = AppSettings.BoatOwnerCrewId;
        // The owner counts as an admin here even if IsBoatAdmin is not set on their record.
        var isAdmin = ownerCrewId == member.Id || member.IsBoatAdmin;
        var hostName = myCrewId is { } me
            ? crew.FirstOrDefault(c => c.Id == me)?.DisplayName ?? ""
            : "";

        var reply = new JsonObject
        {
            ["merge"] = 1,
            ["admin"] = isAdmin,
            ["hostIsOwner"] = myCrewId.HasValue && myCrewId == ownerCrewId,
            ["hostName"] = hostName,
        };

        if (isAdmin)
        {
            var host = ThisPhoneAsHost();
            reply["host"] = host;
            // With no boat id, the caller gets an empty secret rather than a missing key.
            reply["secret"] = AppSettings.BoatId is { } boatId ? BoatInvite.HeldSecretFor(boatId) : "";
            reply["doc"] = BoatStateExport.BuildMergeDocument();
            reply["askDetails"] = CrewDetailsRequest.ForMember(member) ?? "";

            // Deletions go out only the first time a caller merges with this host. A caller that
            // already lists this host's key gets no "tomb", and it relies on what it already
            // applied.
            if (!ask.Known.Contains(BoatMergeService.HostKey(host)))
            {
                var tomb = new JsonObject();
                foreach (var (kind, ids) in BoatStateExport.DeletedIdsForMerge())
                    tomb[kind] = new JsonArray(ids.Select(id => (JsonNode?)JsonValue.Create(id)).ToArray());
                reply["tomb"] = tomb;
            }

            AppSettings.LastCrewSync = member.DisplayName + " merged with this phone (arrived scrambled)";
        }
        else
        {
            // A non-admin gets the state document with personal fields stripped, the one BuildStateJson gives
            // elsewhere. It gets no secret, no tombstones and no merge document.
            reply["doc"] = JsonNode.Parse(BuildStateJson());
            AppSettings.LastCrewSync = member.DisplayName + " synced (arrived scrambled)";
        }

        AppSettings.LastCrewSyncAt = DateTime.Now;
        try
        {
            CrewProfileApplied?.Invoke();
        }
        catch
        {
        }
        return Encoding.UTF8.GetBytes(reply.ToJsonString());
    }

    /// <summary>
    /// An owner's or admin's edits to the boat, laid over this phone's own merge
    /// document and saved if the result still reads as a boat. The reply counts
    /// the edits applied and skipped.
    /// </summary>
    internal static LanSealServer.Reply ApplyMerge(Guid crewId, byte[] request)
    {
        JsonObject? patch;
        // The edits must sit under a "patch" key as a JSON object. A bare object, an array or
        // unreadable bytes are all refused with 400.
        try { patch = JsonNode.Parse(request)?["patch"] as JsonObject; }
        catch { patch = null; }
        if (patch == null)
            return LanSealServer.Reply.Refused(400, "Those changes weren't readable.");

        int applied;
        int skipped;
        lock (WriteGate)
        {
            // The crew list and the owner check are read inside the gate, so a role change saved
            // by another request can't slip between the check and the write.
            var member = FileManager.LoadAllKnownCrew().FirstOrDefault(c => c.Id == crewId);
            if (member == null)
                return LanSealServer.Reply.Refused(404, "That crew member isn't on this boat any more.");

            // Only the owner or a boat admin may send changes here.
            var isOwner = AppSettings.BoatOwnerCrewId == crewId;
            if (!isOwner && !member.IsBoatAdmin)
                return LanSealServer.Reply.Refused(403,
                    "This phone doesn't have you down as the owner or an admin of this boat, so it can't take your changes. Sync with the owner's phone.");

            var merged = BoatStateExport.BuildMergeDocument();
            // A null hostId means this phone has no crew id of its own, or the caller's id is this
            // phone's own. Either way, no host id is passed into the patch.
            var hostId = AppSettings.MyCrewId is { } mine && mine != crewId ? mine.ToString() : null;

            // Only the owner may hand the boat to someone else, unless it has no owner yet.
            var mayChangeOwner = isOwner || AppSettings.BoatOwnerCrewId == null;
            // The filter turns down only BoatProfile.OwnerCrewId, and only for a sender who isn't
            // the owner while an owner is set. Every other field goes through, and turned-down
            // fields land in the skipped count.
            var (n, s) = BoatMerge.ApplyPatch(merged, patch,
                (part, field) => mayChangeOwner || !(part == "BoatProfile" && field == "OwnerCrewId"),
                hostId);
            applied = n;
            skipped = s;

            BoatStateDto? document;
            // The patched document must still deserialize as a BoatStateDto before anything is
            // saved. A patch that breaks the shape leaves this phone's data untouched.
            try { document = JsonSerializer.Deserialize<BoatStateDto>(merged); }
            catch (JsonException) { document = null; }
            if (document == null)
                return LanSealServer.Reply.Refused(400, "Those changes didn't make a boat this phone could read.");

            // A non-null string from ApplyMerged is a refusal message. It goes back to the sender
            // as 409, and the sync note is left unchanged.
            var refusal = BoatStateExport.ApplyMerged(document);
            if (refusal != null)
                return LanSealServer.Reply.Refused(409, refusal);

            AppSettings.LastCrewSync = member.DisplayName + " merged their changes into this phone (arrived scrambled)";
            AppSettings.LastCrewSyncAt = DateTime.Now;
        }

        // The event fires after the gate is released, so a subscriber that takes long or re-enters
        // the server doesn't hold up other writers.
        try
        {
            CrewProfileApplied?.Invoke();
        }
        catch
        {
        }
        return LanSealServer.Reply.Ok(
            Encoding.UTF8.GetBytes("{\"ok\":true,\"applied\":" + applied + ",\"skipped\":" + skipped + "}"),
            1024);
    }

    /// <summary>
    /// A crew phone saying which person it belongs to. A repeat for the same
    /// person is just an OK; a new one is stamped and saved.
    /// </summary>
    internal static LanSealServer.Reply ApplyClaim(Guid crewId, byte[] request)
    {
        ClaimDto? claim;
        try { claim = JsonSerializer.Deserialize<ClaimDto>(request); }
        catch { return LanSealServer.Reply.Refused(400, "That claim wasn't readable."); }

        // An empty Guid is refused along with an unparseable one, so a crew record is never tied
        // to Guid.Empty.
        if (claim == null || !Guid.TryParse(claim.Person, out var personId) || personId == Guid.Empty)
            return LanSealServer.Reply.Refused(400, "That claim was missing something.");

        var crew = FileManager.LoadAllKnownCrew();
        var member = crew.FirstOrDefault(c => c.Id == crewId);
        if (member == null)
            return LanSealServer.Reply.Refused(404, "That crew member isn't on this boat any more.");

        // A repeat claim saves nothing and keeps the first PersonClaimedAt. Only a change of
        // person restamps it and raises CrewClaimApplied.
        if (member.PersonId == personId)
            return LanSealServer.Reply.Ok(OkBody, 1024);

        member.PersonId = personId;
        member.PersonClaimedAt = DateTime.Now;
        FileManager.SaveAllKnownCrew(crew);

        try
        {
            CrewClaimApplied?.Invoke();
        }
        catch
        {
        }
        return LanSealServer.Reply.Ok(OkBody, 1024);
    }

    /// <summary>
    /// One crew member's own details arriving: applied to their record, and saved
    /// only if something changed.
    /// </summary>
    internal static LanSealServer.Reply ApplyProfile(Guid crewId, byte[] plaintext)
    {
        ProfileDetails? body;
        try { body = JsonSerializer.Deserialize<ProfileDetails>(plaintext); }
        catch { body = null; }
        if (body == null)
            return LanSealServer.Reply.Refused(400, "Those details weren't readable.");

        var crew = FileManager.LoadAllKnownCrew();
        var member = crew.FirstOrDefault(c => c.Id == crewId);
        if (member == null)
            return LanSealServer.Reply.Refused(404, "That crew member isn't on this boat any more.");

        bool passportChanged = body.ApplyTo(member);
        bool arrived = PassportDetails.MarkArrived(member, body, DateTime.Now);
        // When neither the details nor the arrival mark changed, nothing is saved and no "sent
        // their details" note is written, but the phone still gets OK.
        if (!passportChanged && !arrived)
            return LanSealServer.Reply.Ok(OkBody, 1024);

        FileManager.SaveAllKnownCrew(crew);
        AppSettings.LastCrewProfileUpdate = member.DisplayName + " sent their details (arrived scrambled)";
        AppSettings.LastCrewProfileUpdateAt = DateTime.Now;
        try
        {
            CrewProfileApplied?.Invoke();
        }
        catch
        {
        }
        return LanSealServer.Reply.Ok(OkBody, 1024);
    }

    /// <summary>
    /// CVs over the boat's wifi. The sender's own CV is taken into its slot;
    /// everyone else's it carries are merged in only when the owner or an admin
    /// sends them. The reply carries every CV this boat holds for publishing.
    /// </summary>
    internal static LanSealServer.Reply ApplyCvs(Guid crewId, byte[] request)
    {
        if (!CrewCvRules.TryReadWifiRequest(request, out var mine, out var theirs))
            return LanSealServer.Reply.Refused(400, "Those CVs weren't readable.");

        var crew = FileManager.LoadAllKnownCrew();
        var member = crew.FirstOrDefault(c => c.Id == crewId);
        if (member == null)
            return LanSealServer.Reply.Refused(404, "That crew member isn't on this boat any more.");

        var now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        if (mine != null)
            CrewCvs.TakeFromOwner(crewId, mine, now);

        if ((AppSettings.BoatOwnerCrewId == member.Id || member.IsBoatAdmin) && theirs.Count > 0)
            CrewCvs.MergeIn(theirs.Where(c => c.Id != crewId));

        // Guid.Empty stands for "no boat id yet". The cloud history is then neither read nor
        // written.
        var boatId = AppSettings.BoatId ?? Guid.Empty;
        var answer = CrewCvs.ForPublishing(now, boatId != Guid.Empty && CloudCvs.EverSent(boatId));

        // The cloud note is made only when the reply carries a non-blank CV for this phone's own
        // crew id.
        if (boatId != Guid.Empty && answer.Any(c => c.Id == AppSettings.MyCrewId && !CrewCvRules.IsBlank(c.Json)))
            CloudCvs.NoteSent(boatId);

        return LanSealServer.Reply.Ok(Encoding.UTF8.GetBytes(CrewCvRules.WifiReply(answer)), 4096);
    }
}
