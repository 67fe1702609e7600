/*
 * Turns one participation JSON object from the server into an immutable view record, validating
 * identifiers, links and install details as it reads. Parse reads every field through the ViewJson
 * helpers and clamps or defaults a few of them. Links pass the endpoint's page or game checks and
 * are dropped when they fail. Install data becomes a Steam record, a Windows download record or a
 * package, each only when its own checks pass. Derived properties such as GameExecutables,
 * IsSubmitted and NeedsNotes read from the parsed fields.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;

namespace Renlato.Windows.Platform;

public sealed record EnrollmentView(
    string ParticipationId,
    string State,
    string Kind,
    string RecordedBy,
    string CodeName,
    string GameName,
    string PlaytestPlatform,
    int DurationMinutes,
    long MaxRecordingSeconds,
    long MinimumActiveSeconds,
    bool ConsentConfirmed,
    string? RecordingContextId,
    bool AttemptRestarted,
    IReadOnlyList<ConsentDocument> Documents,
    IReadOnlyList<ConsentCheckbox> Checkboxes,
    string? InstallKind,
    SteamInstall? Steam,
    IReadOnlyList<RemoteUpload> Uploads,
    long AcceptedActiveMs,
    string? ContactUrl,
    ReceiptInfo? Receipt)
{
    public static EnrollmentView Parse(JsonObject json, PlatformEndpoint endpoint)
    {
        // Returns the text only when it is non-empty and the endpoint allows it as a page link, so
        // a rejected document or contact URL becomes null instead of failing the parse.
        string? Page(JsonNode? node)
        {
            var text = Text(node);
            return text is { Length: > 0 } && endpoint.AllowsPageLink(text) ? text : null;
        }

        var participationId = Text(json["participationId"]);
        // The id must be 1 to 128 characters with no slash, so "a/b" or an empty id throws a
        // FormatException that names the field.
        if (participationId.Length > 128 || participationId.Length == 0 || participationId.Contains('/'))
        {
            throw new FormatException("participationId");
        }
        var playtest = json["playtest"] as JsonObject;
        var game = json["game"] as JsonObject;
        var install = json["install"] as JsonObject;
        var installKind = Text(install?["kind"]);
        SteamInstall? steam = null;
        // A bad app id or executable leaves Steam null without any error, while InstallKind still
        // reads "steam".
        if (installKind == "steam" && install != null)
        {
            // appId は uint32 に収まる 10 桁以内の整数だけを受け付ける。
            var appId = install["steamAppId"] is JsonValue appIdValue && appIdValue.TryGetValue<long>(out var numericAppId)
                ? numericAppId.ToString() : Text(install["steamAppId"]);
            var expectedExecutable = install["expectedExecutable"] == null ? null : Text(install["expectedExecutable"]);
            // The pattern alone accepts ten digits that overflow uint, so uint.TryParse also runs:
            // "4294967295" passes and "4294967296" fails. A numeric value goes through long first,
            // so 480 and "480" both yield "480".
            if (System.Text.RegularExpressions.Regex.IsMatch(appId, @"^[1-9][0-9]{0,9}$")
                && uint.TryParse(appId, out _) && (expectedExecutable == null || Executable.IsMatch(expectedExecutable)))
            {
                // Empty steps are dropped and only the first 8 remaining steps are kept.
                var steps = install["steps"] is JsonArray sa ? sa.Select(Text)
                    .Where(s => s.Length > 0).Take(8).ToList() : [];
                steam = new SteamInstall(appId, expectedExecutable, steps);
            }
        }
        var contextToken = json["recordingContextId"] as JsonValue;
        // Only a non-empty string value counts, so a number or an empty string here yields null.
        var recordingContextId = contextToken != null && contextToken.TryGetValue<string>(out var contextIdText) && contextIdText.Length > 0
            ? contextIdText : null;
        var kind = Text(json["kind"]);
        var recordedBy = Text(json["recordedBy"]);

        // An empty kind becomes "playtest" and an empty recordedBy becomes "app". The duration is
        // clamped to 0..1440 minutes, so 2000 becomes 1440. AttemptRestarted is true whenever the
        // start timestamp is present and not null.
        return new EnrollmentView(
            participationId,
            Text(json["state"]),
            kind is { Length: > 0 } ? kind : "playtest",
            recordedBy is { Length: > 0 } ? recordedBy : "app",
            Text(json["codeName"]),
            Text(game?["name"]),
            Text(playtest?["platform"]),
            (int)Math.Clamp(Time(playtest?["durationMinutes"]), 0L, 1440L),
            Time(json["maxRecordingSeconds"]),
            Time(json["minimumActiveSeconds"]),
            ViewJson.Flag(json["consentConfirmed"], false),
            recordingContextId,
            AttemptRestarted: json["recordingAttemptStartedAtUnixMs"] != null,
            Documents: Objects(json["documents"]).Select(d => new ConsentDocument(
                Text(d["kind"]), Text(d["version"]), Text(d["bodyHash"]), Text(d["title"]),
                Page(d["url"]), ViewJson.Flag(d["accepted"], false))).ToList(),
            Checkboxes: Objects(json["checkboxes"]).Where(b => Text(b["id"]).Length > 0)
                .Select(b => new ConsentCheckbox(Text(b["id"]), Text(b["text"]))).ToList(),
            InstallKind: installKind,
            Steam: steam,
            Uploads: Objects(json["uploads"]).Select(u => new RemoteUpload(
                Text(u["uploadId"]), Text(u["clientSessionId"]), Text(u["state"]),
                Time(u["activeDurationMs"]), Time(u["acceptedActiveMs"]))).ToList(),
            AcceptedActiveMs: Time(json["acceptedActiveMs"]),
            ContactUrl: Page(json["contactUrl"]),
            Receipt: json["receipt"] is JsonObject receipt ? ReceiptInfo.Parse(receipt) : null)
        {
            // The download URL is kept only if the endpoint allows it as a game link. Unlike Steam
            // steps, steps outside 1 to 2000 characters are dropped before the first 8 are taken.
            Windows = installKind == "windows_external" && install != null
                ? new WindowsInstall(
                    endpoint.AllowsGameLink(Text(install["downloadUrl"])) ? Text(install["downloadUrl"]) : null,
                    install["steps"] is JsonArray wa ? wa.Select(Text).Where(t => t.Length is > 0 and <= 2000).Take(8).ToList() : [])
                : null,
            Package = GamePackage.Parse(install, endpoint),
            UnsentMediaDeleteAtUnixMs = ViewJson.Time(json["unsentMediaDeleteAtUnixMs"]),
            ServerTimeUnixMs = ViewJson.Time(json["session"]?["serverTimeUnixMs"]),
            NotesAnswered = ViewJson.Flag(json["notes"]?["answered"], false),
        };
    }

    /// <summary>
    /// The name starts with a letter, digit or underscore, then has up to 78 letters, digits,
    /// underscores, dots, spaces or hyphens, and ends in .exe in any case. "Game Client.EXE"
    /// matches, but "../x.exe" does not.
    /// </summary>
    private static readonly System.Text.RegularExpressions.Regex Executable = new(
        @"^[A-Za-z0-9_][A-Za-z0-9_. -]{0,78}\.exe$",
        System.Text.RegularExpressions.RegexOptions.IgnoreCase | System.Text.RegularExpressions.RegexOptions.Compiled);

    internal static string Text(JsonNode? node) => ViewJson.Text(node);

    internal static long Time(JsonNode? node) => ViewJson.Time(node);

    /// <summary>
    /// Non-object entries are skipped and a non-array counts as empty, so a malformed list shrinks
    /// instead of throwing.
    /// </summary>
    internal static IEnumerable<JsonObject> Objects(JsonNode? node) =>
        node is JsonArray array ? array.OfType<JsonObject>() : Array.Empty<JsonObject>();

    /// <summary>
    /// 300 seconds gives 300000 ms.
    /// </summary>
    public long MinimumActiveMs => MinimumActiveSeconds * 1000L;

    public bool IsWithdrawn => State == "withdrawn";

    /// <summary>
    /// A receipt alone marks the view submitted, whatever State says.
    /// </summary>
    public bool IsSubmitted => Receipt != null || State == "submitted";

    public long UnsentMediaDeleteAtUnixMs { get; init; }

    public long ServerTimeUnixMs { get; init; }

    public WindowsInstall? Windows { get; init; }

    public GamePackage? Package { get; init; }

    /// <summary>
    /// A package executable takes precedence over the Steam expected executable, so the result
    /// holds at most one name.
    /// </summary>
    public IReadOnlyCollection<string> GameExecutables =>
        Package is { } p ? [p.Executable] : Steam?.ExpectedExecutable is { } e ? [e] : [];

    public bool NotesAnswered { get; init; }

    /// <summary>
    /// Only the "playtest" kind asks for notes, so any other kind never does.
    /// </summary>
    public bool NeedsNotes => Kind == "playtest" && NotesAnswered == false;
}
