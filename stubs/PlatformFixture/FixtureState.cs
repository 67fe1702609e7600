// Part of the Renlato platform stand-in (see Program.cs): the real platform can't be had here.
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace PlatformFixture;

public sealed record SeedDocument(string Kind, string Version, string Title, string Body)
{
    public string BodyHash => Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(Body)));
}

public sealed record SeedCheckbox(string Id, string Text);

public sealed record SeedPlaytest(string Code, string CodeName, string Game, string Platform = "windows", string Kind = "playtest",
    string RecordedBy = "app", int DurationMinutes = 30, int MinimumActiveSeconds = 60, bool Withdrawn = false,
    JsonObject? Install = null, Dictionary<string, string>? Files = null);

public sealed record Seed(List<SeedDocument> Documents, List<SeedCheckbox> Checkboxes, List<SeedPlaytest> Playtests);

/// <summary>A platform error answer: HTTP status, error code, optional details and Retry-After.</summary>
public sealed class FixtureError(int status, string code, JsonObject? details = null, int? retryAfter = null) : Exception(code)
{
    public int Status { get; } = status;
    public string Code { get; } = code;
    public JsonObject? Details { get; } = details;
    public int? RetryAfter { get; } = retryAfter;
}

public sealed class Upload(string clientSessionId, long size, JsonObject metadata)
{
    public string Id { get; } = "u_" + Guid.NewGuid().ToString("N");
    public string ClientSessionId { get; } = clientSessionId;
    public long Size { get; } = size;
    public int PartCount { get; } = (int)((size - 1) / FixtureState.PartSize + 1);
    public JsonObject Metadata { get; } = metadata;
    public Dictionary<int, string> Granted { get; } = [];
    public Dictionary<int, byte[]> Parts { get; } = [];
    public string? Checksum { get; set; }
    public long AcceptedActiveMs { get; set; }
    public long PartLength(int number) => number < PartCount ? FixtureState.PartSize : Size - (PartCount - 1L) * FixtureState.PartSize;
}

public sealed class Participation(SeedPlaytest playtest)
{
    public SeedPlaytest Playtest { get; } = playtest;
    public string Id { get; } = "p_" + Guid.NewGuid().ToString("N")[..16];
    public string State { get; set; } = playtest.Withdrawn ? "withdrawn" : "enrolled";
    public string? InstallId { get; set; }
    public bool Consented { get; set; }
    public string? RecordingContextId { get; set; }
    public List<Upload> Uploads { get; } = [];
    public JsonObject? Receipt { get; set; }
    public JsonObject? Notes { get; set; }
    public long AcceptedActiveMs => Uploads.Where(u => u.Checksum is not null).Sum(u => u.AcceptedActiveMs);
    /// <summary>The session length plus the app's 5-minute bonus.</summary>
    public long MaxRecordingMs => (Playtest.DurationMinutes + 5) * 60_000L;
}

/// <summary>The stand-in platform's whole state, in memory: participations by access code, sessions, uploads, game zips and diagnostics.
/// The host calls every member under <c>lock (state)</c>.</summary>
public sealed class FixtureState
{
    public const int PartSize = 8 * 1024 * 1024;
    public const int MaxCodeFailures = 5;
    public const int RetryAfterSeconds = 600;
    public static readonly TimeSpan SessionLifetime = TimeSpan.FromHours(12);
    private static readonly string[] Questions = ["game_score", "recommend", "fun", "understand", "visual", "pace", "keep_playing"];
    private static readonly string[] EventKinds = ["recording_started", "recording_stopped", "onboarding_started", "onboarding_recorded"];

    private readonly Dictionary<string, (Participation Participation, DateTimeOffset ExpiresAt)> _sessions = [];
    private readonly Dictionary<string, int> _codeFailures = [];
    private readonly Dictionary<string, (Participation Participation, string ClientSessionId, int Bytes, string Checksum)> _diagnosticsGrants = [];

    public FixtureState(Seed seed)
    {
        Seed = seed;
        foreach (var playtest in seed.Playtests)
        {
            Participations[playtest.Code] = new Participation(playtest);
            if (playtest.Files is { } files) Games[playtest.Code] = Zip(files);
        }
    }

    public static FixtureState Load(string seedPath) =>
        new(JsonSerializer.Deserialize<Seed>(File.ReadAllText(seedPath), JsonSerializerOptions.Web) ?? throw new InvalidDataException(seedPath));

    public Seed Seed { get; }
    public Dictionary<string, Participation> Participations { get; } = new(StringComparer.OrdinalIgnoreCase);
    public Dictionary<string, byte[]> Games { get; } = [];
    /// <summary>Received diagnostics packages by client session id.</summary>
    public Dictionary<string, byte[]> Diagnostics { get; } = [];

    /// <summary>Ends every session now: the next call answers 401 session_expired.</summary>
    public void ExpireSessions()
    {
        lock (this)
            foreach (var token in _sessions.Keys.ToList()) _sessions[token] = (_sessions[token].Participation, DateTimeOffset.MinValue);
    }

    /// <summary>The participant withdrew on the platform: every later change answers participation_closed.</summary>
    public void Withdraw(string accessCode)
    {
        lock (this) Participations[accessCode].State = "withdrawn";
    }

    public JsonObject Enroll(JsonObject body, string origin)
    {
        var installId = Text(body["installId"]);
        if (installId.Length == 0 || Text(body["platform"]) != "windows") throw new FixtureError(400, "invalid_request");
        if (_codeFailures.GetValueOrDefault(installId) >= MaxCodeFailures) throw new FixtureError(429, "rate_limit", retryAfter: RetryAfterSeconds);
        if (!Participations.TryGetValue(Text(body["accessCode"]), out var participation))
        {
            _codeFailures[installId] = _codeFailures.GetValueOrDefault(installId) + 1;
            throw new FixtureError(404, "code_invalid", Reason("This code is not valid or has expired."));
        }
        if (participation.InstallId is { } owner && owner != installId)
            throw new FixtureError(409, "code_in_use", Reason("This code is already in use on another device."));
        if (participation.Playtest.Kind == "onboarding" && participation.State == "submitted")
            throw new FixtureError(409, "onboarding_done", Reason("You have already completed the onboarding recording."));
        participation.InstallId = installId;
        var token = Convert.ToBase64String(RandomNumberGenerator.GetBytes(24)).Replace('+', '-').Replace('/', '_');
        var expiresAt = DateTimeOffset.UtcNow + SessionLifetime;
        _sessions[token] = (participation, expiresAt);
        var view = View(participation, origin);
        view["session"]!["token"] = token;
        return view;
    }

    public Participation Session(string? authorization)
    {
        if (authorization is not { } header || !header.StartsWith("Bearer ", StringComparison.Ordinal)
            || !_sessions.TryGetValue(header[7..], out var session) || session.ExpiresAt <= DateTimeOffset.UtcNow)
            throw new FixtureError(401, "session_expired");
        return session.Participation;
    }

    public JsonObject Consent(Participation participation, JsonObject body, string origin)
    {
        Open(participation);
        var given = (body["documents"] as JsonArray ?? []).OfType<JsonObject>().ToList();
        if (Seed.Documents.Any(d => !given.Any(g => Text(g["kind"]) == d.Kind && Text(g["version"]) == d.Version && Text(g["bodyHash"]) == d.BodyHash)))
            throw new FixtureError(409, "consent_outdated");
        var ticked = (body["checkboxes"] as JsonArray ?? []).Select(Text).ToHashSet();
        if (Seed.Checkboxes.Any(c => !ticked.Contains(c.Id))) throw new FixtureError(400, "consent_incomplete");
        if (!participation.Consented)
        {
            participation.Consented = true;
            participation.State = "consented";
            participation.RecordingContextId = NewContext();
        }
        return View(participation, origin);
    }

    public JsonObject Installed(Participation participation, string origin)
    {
        Open(participation);
        if (!participation.Consented) throw new FixtureError(409, "consent_required");
        if (participation.State != "installed")
        {
            participation.State = "installed";
            participation.RecordingContextId = NewContext();
        }
        return View(participation, origin);
    }

    public JsonObject Event(Participation participation, JsonObject body)
    {
        Open(participation);
        var kind = Text(body["kind"]);
        if (!EventKinds.Contains(kind)) throw new FixtureError(400, "invalid_request");
        return [];
    }

    public JsonObject CreateUpload(Participation participation, JsonObject body)
    {
        Open(participation);
        if (!participation.Consented) throw new FixtureError(409, "consent_required");
        if (Text(body["recordingContextId"]) != participation.RecordingContextId) throw new FixtureError(409, "recording_context_changed");
        var clientSessionId = Text(body["clientSessionId"]);
        var size = body["size"]?.GetValue<long>() ?? 0;
        if (!Guid.TryParseExact(clientSessionId, "D", out _) || body["metadata"] is not JsonObject metadata) throw new FixtureError(400, "invalid_request");
        if (size <= 0 || size > 10_000L * PartSize) throw new FixtureError(413, "video_size");
        var upload = participation.Uploads.FirstOrDefault(u => u.ClientSessionId == clientSessionId);
        if (upload is null) participation.Uploads.Add(upload = new Upload(clientSessionId, size, (JsonObject)metadata.DeepClone()));
        return UploadJson(upload);
    }

    public JsonObject UploadStatus(Participation participation, string uploadId) => UploadJson(Find(participation, uploadId));

    public JsonObject GrantPart(Participation participation, string uploadId, JsonObject body, string origin)
    {
        Open(participation);
        var upload = Find(participation, uploadId);
        var number = body["partNumber"]?.GetValue<int>() ?? 0;
        var checksum = Text(body["checksumSha256"]);
        if (number < 1 || number > upload.PartCount || checksum.Length != 44 || upload.Checksum is not null) throw new FixtureError(400, "invalid_request");
        upload.Granted[number] = checksum;
        return new JsonObject
        {
            ["url"] = $"{origin}/storage/uploads/{upload.Id}/{number}",
            ["headers"] = new JsonObject { ["x-amz-checksum-sha256"] = checksum, ["Content-Type"] = "application/octet-stream" },
        };
    }

    /// <summary>Storage: keeps one part when its bytes match the granted checksum and its size.</summary>
    public int PutPart(string uploadId, int number, string? checksum, byte[] bytes)
    {
        var upload = Participations.Values.SelectMany(p => p.Uploads).FirstOrDefault(u => u.Id == uploadId);
        if (upload is null || !upload.Granted.TryGetValue(number, out var granted)) return 403;
        if (checksum != granted || Convert.ToBase64String(SHA256.HashData(bytes)) != granted || bytes.Length != upload.PartLength(number)) return 400;
        upload.Parts[number] = bytes;
        return 200;
    }

    /// <summary>Joins the parts, answers the composite checksum and accepts the active time the upload's metadata reports, up to the playtest's length.</summary>
    public JsonObject CompleteUpload(Participation participation, string uploadId)
    {
        Open(participation);
        var upload = Find(participation, uploadId);
        if (upload.Checksum is null)
        {
            if (Enumerable.Range(1, upload.PartCount).Any(n => !upload.Parts.ContainsKey(n))) throw new FixtureError(409, "upload_incomplete");
            using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
            foreach (var number in Enumerable.Range(1, upload.PartCount)) hash.AppendData(SHA256.HashData(upload.Parts[number]));
            upload.Checksum = $"{Convert.ToBase64String(hash.GetHashAndReset())}-{upload.PartCount}";
            var completed = Text(upload.Metadata["state"]) == "completed" && upload.Metadata["recorderFinalized"]?.GetValue<bool>() == true;
            upload.AcceptedActiveMs = completed ? Math.Clamp(upload.Metadata["activeDurationMs"]?.GetValue<long>() ?? 0, 0, participation.MaxRecordingMs) : 0;
        }
        var json = UploadJson(upload);
        json["verified"] = true;
        json["videoBytes"] = upload.Size;
        json["checksumSha256"] = upload.Checksum;
        return json;
    }

    public JsonObject Submit(Participation participation, string origin)
    {
        if (participation.Receipt is not null) return View(participation, origin);
        Open(participation);
        var minimumMs = participation.Playtest.MinimumActiveSeconds * 1000L;
        if (participation.AcceptedActiveMs < minimumMs)
            throw new FixtureError(409, "minimum_not_reached", new JsonObject { ["acceptedActiveMs"] = participation.AcceptedActiveMs, ["minimumActiveMs"] = minimumMs });
        participation.State = "submitted";
        participation.Receipt = new JsonObject
        {
            ["receiptId"] = "r_" + Guid.NewGuid().ToString("N")[..20],
            ["submittedAtUnixMs"] = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
            ["acceptedActiveMs"] = participation.AcceptedActiveMs,
            ["minimumActiveSeconds"] = participation.Playtest.MinimumActiveSeconds,
        };
        return View(participation, origin);
    }

    public JsonObject Notes(Participation participation, JsonObject body, string origin)
    {
        if (participation.State == "withdrawn") throw new FixtureError(409, "participation_closed");
        var answers = body["answers"] as JsonObject;
        var comment = body["comment"] is JsonValue value ? value.GetValue<string>() : null;
        if (answers is null || answers.Count != Questions.Length || Questions.Any(q => answers[q] is not JsonValue v || !v.TryGetValue<int>(out _)) || comment?.Length > 2000)
            throw new FixtureError(400, "invalid_request");
        participation.Notes = (JsonObject)body.DeepClone();
        return View(participation, origin);
    }

    public JsonObject GrantDiagnostics(Participation participation, JsonObject body, string origin)
    {
        var clientSessionId = Text(body["clientSessionId"]);
        var bytes = body["bytes"]?.GetValue<int>() ?? 0;
        var checksum = Text(body["checksumSha256"]);
        if (!Guid.TryParseExact(clientSessionId, "D", out _) || checksum.Length != 44) throw new FixtureError(400, "invalid_request");
        if (bytes is <= 0 or > 262144) throw new FixtureError(413, "diagnostics_too_large");
        if (Diagnostics.ContainsKey(clientSessionId)) throw new FixtureError(409, "diagnostics_already_received");
        var grant = Guid.NewGuid().ToString("N");
        _diagnosticsGrants[grant] = (participation, clientSessionId, bytes, checksum);
        return new JsonObject
        {
            ["url"] = $"{origin}/storage/diagnostics/{grant}",
            ["headers"] = new JsonObject { ["x-amz-checksum-sha256"] = checksum, ["Content-Type"] = "application/zip" },
        };
    }

    /// <summary>Storage: keeps a diagnostics package that matches its grant.</summary>
    public int PutDiagnostics(string grantId, string? checksum, byte[] bytes)
    {
        if (!_diagnosticsGrants.TryGetValue(grantId, out var grant)) return 403;
        if (checksum != grant.Checksum || bytes.Length != grant.Bytes || Convert.ToBase64String(SHA256.HashData(bytes)) != grant.Checksum) return 400;
        _diagnosticsGrants.Remove(grantId);
        Diagnostics[grant.ClientSessionId] = bytes;
        return 200;
    }

    /// <summary>The participation as the app reads it (EnrollmentView.Parse).</summary>
    public JsonObject View(Participation participation, string origin)
    {
        var playtest = participation.Playtest;
        var install = playtest.Install?.DeepClone() as JsonObject;
        if (install is not null && Games.TryGetValue(playtest.Code, out var zip))
        {
            var expiresAt = DateTimeOffset.UtcNow.AddHours(1).ToUnixTimeMilliseconds();
            install["downloadUrl"] = $"{origin}/storage/games/{playtest.Code}.zip?expires={expiresAt}";
            install["downloadExpiresAtUnixMs"] = expiresAt;
            install["sha256"] = Convert.ToHexStringLower(SHA256.HashData(zip));
            install["bytes"] = zip.Length;
            install["unpackedBytes"] = playtest.Files!.Values.Sum(text => (long)Encoding.UTF8.GetByteCount(text));
        }
        return new JsonObject
        {
            ["participationId"] = participation.Id,
            ["state"] = participation.State,
            ["kind"] = playtest.Kind,
            ["recordedBy"] = playtest.RecordedBy,
            ["codeName"] = playtest.CodeName,
            ["game"] = new JsonObject { ["name"] = playtest.Game },
            ["playtest"] = new JsonObject { ["platform"] = playtest.Platform, ["durationMinutes"] = playtest.DurationMinutes },
            ["maxRecordingSeconds"] = participation.MaxRecordingMs / 1000,
            ["minimumActiveSeconds"] = playtest.MinimumActiveSeconds,
            ["consentConfirmed"] = participation.Consented,
            ["recordingContextId"] = participation.RecordingContextId,
            ["documents"] = new JsonArray([.. Seed.Documents.Select(d => (JsonNode)new JsonObject
            {
                ["kind"] = d.Kind, ["version"] = d.Version, ["bodyHash"] = d.BodyHash, ["title"] = d.Title,
                ["url"] = $"{origin}/pages/{d.Kind}", ["accepted"] = participation.Consented,
            })]),
            ["checkboxes"] = new JsonArray([.. Seed.Checkboxes.Select(c => (JsonNode)new JsonObject { ["id"] = c.Id, ["text"] = c.Text })]),
            ["install"] = install,
            ["uploads"] = new JsonArray([.. participation.Uploads.Select(u => (JsonNode)new JsonObject
            {
                ["uploadId"] = u.Id, ["clientSessionId"] = u.ClientSessionId, ["state"] = u.Checksum is null ? "uploading" : "uploaded",
                ["activeDurationMs"] = u.Metadata["activeDurationMs"]?.DeepClone(), ["acceptedActiveMs"] = u.AcceptedActiveMs,
            })]),
            ["acceptedActiveMs"] = participation.AcceptedActiveMs,
            ["contactUrl"] = $"{origin}/pages/contact",
            ["receipt"] = participation.Receipt?.DeepClone(),
            ["notes"] = new JsonObject { ["answered"] = participation.Notes is not null },
            ["session"] = new JsonObject { ["serverTimeUnixMs"] = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() },
        };
    }

    private static JsonObject UploadJson(Upload upload) => new()
    {
        ["uploadId"] = upload.Id,
        ["state"] = upload.Checksum is null ? "uploading" : "uploaded",
        ["partSize"] = PartSize,
        ["partCount"] = upload.PartCount,
        ["parts"] = new JsonArray([.. upload.Parts.OrderBy(p => p.Key).Select(p => (JsonNode)new JsonObject
        {
            ["partNumber"] = p.Key, ["size"] = p.Value.Length, ["checksumSha256"] = Convert.ToBase64String(SHA256.HashData(p.Value)),
        })]),
        ["acceptedActiveMs"] = upload.AcceptedActiveMs,
    };

    private static Upload Find(Participation participation, string uploadId) =>
        participation.Uploads.FirstOrDefault(u => u.Id == uploadId) ?? throw new FixtureError(404, "upload_not_found");

    private static void Open(Participation participation)
    {
        if (participation.State is "withdrawn" or "submitted") throw new FixtureError(409, "participation_closed");
    }

    private static string NewContext() => "ctx_" + Guid.NewGuid().ToString("N");

    private static JsonObject Reason(string text) => new() { ["error"] = text };

    private static string Text(JsonNode? node) => node is JsonValue value && value.TryGetValue<string>(out var text) ? text : "";

    private static byte[] Zip(Dictionary<string, string> files)
    {
        using var stream = new MemoryStream();
        using (var archive = new ZipArchive(stream, ZipArchiveMode.Create, leaveOpen: true))
            foreach (var (name, text) in files)
            {
                using var entry = archive.CreateEntry(name).Open();
                entry.Write(Encoding.UTF8.GetBytes(text));
            }
        return stream.ToArray();
    }
}
