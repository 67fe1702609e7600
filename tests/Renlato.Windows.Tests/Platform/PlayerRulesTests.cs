/*
 * Unit tests for the pure rules behind the player flow: whether an enrollment can run on this PC,
 * step numbering, remaining active time, access-code cleanup, protocol links, bold consent markup,
 * audio notices, game-window matching and direct capture. Each theory builds small in-memory
 * inputs and checks one static policy method against a table of rows. No test shares state with
 * another. Enrollment cases go through the View helper, which changes one JSON field at a time
 * from a runnable default.
 */
using System.Text.Json.Nodes;
using Renlato.Windows.Core;
using Renlato.Windows.Platform;

namespace Renlato.Windows.Tests.Platform;

/// <summary>The rules the player flow rests on.</summary>
public sealed class PlayerRulesTests
{
    /// <summary>
    /// Defaults describe an enrollment that can run: a Windows playtest recorded by the app, 30
    /// minutes long, capped at 1800 seconds, with a Steam install. Each parameter overrides one
    /// field, and game=false writes a null install. minimumActiveSeconds is fixed at 60, so the
    /// MissingActiveMs rows measure against 60,000 ms.
    /// </summary>
    private static EnrollmentView View(string platform = "windows", string recordedBy = "app", string kind = "playtest", int duration = 30,
        long maxSeconds = 1800, bool game = true, long accepted = 0) =>
        EnrollmentView.Parse(JsonNode.Parse($$"""
            {"participationId":"p1","state":"installed","kind":"{{kind}}","recordedBy":"{{recordedBy}}",
             "playtest":{"platform":"{{platform}}","durationMinutes":{{duration}}},"maxRecordingSeconds":{{maxSeconds}},
             "minimumActiveSeconds":60,"acceptedActiveMs":{{accepted}},
             "install":{{(game ? """{"kind":"steam","steamAppId":480}""" : "null")}}}
            """)!.AsObject(), PlatformEndpoint.Dev(8090));

    /// <summary>
    /// Each row changes one field from the defaults. A cap of 0 still gives None. A cap of 600
    /// seconds falls short of the 1800 seconds in 30 minutes, so that row gives TimeCapped.
    /// </summary>
    [Theory]
    [InlineData("windows", "app", "playtest", 30, 1800, true, UnavailableReason.None)]
    [InlineData("windows", "app", "playtest", 30, 0, true, UnavailableReason.None)]
    [InlineData("mac", "app", "playtest", 30, 1800, true, UnavailableReason.NotForPc)]
    [InlineData("windows", "qa", "playtest", 30, 1800, true, UnavailableReason.GuidedByQa)]
    [InlineData("windows", "app", "onboarding", 30, 1800, true, UnavailableReason.Onboarding)]
    [InlineData("windows", "app", "playtest", 0, 1800, true, UnavailableReason.MissingDuration)]
    [InlineData("windows", "app", "playtest", 30, 600, true, UnavailableReason.TimeCapped)]
    [InlineData("windows", "app", "playtest", 30, 1800, false, UnavailableReason.NoGameConfig)]
    public void Support_says_why_a_session_cannot_run_here(string platform, string recordedBy, string kind, int duration, long maxSeconds, bool game, UnavailableReason expected) =>
        Assert.Equal(expected, PlayerFlowPolicy.Support(View(platform, recordedBy, kind, duration, maxSeconds, game)));

    /// <summary>
    /// Only the steps from Code (1) to Send (5) are numbered. Notes and Unavailable give null, so
    /// they sit outside the count.
    /// </summary>
    [Theory]
    [InlineData(PlayerStep.Code, 1)]
    [InlineData(PlayerStep.Send, 5)]
    [InlineData(PlayerStep.Notes, null)]
    [InlineData(PlayerStep.Unavailable, null)]
    public void Position_numbers_the_five_steps_up_to_the_send(PlayerStep step, int? expected) =>
        Assert.Equal(expected, PlayerFlowPolicy.Position(step));

    /// <summary>
    /// The minimum is 60 s, or 60,000 ms. With 45,000 accepted, 15,000 is missing. With 90,000
    /// accepted the result is clamped to 0 rather than -30,000.
    /// </summary>
    [Theory]
    [InlineData(0, 60_000)]
    [InlineData(45_000, 15_000)]
    [InlineData(90_000, 0)]
    public void Missing_active_time_is_the_rest_of_the_minimum(long accepted, long expected) =>
        Assert.Equal(expected, PlayerFlowPolicy.MissingActiveMs(View(accepted: accepted)));

    /// <summary>
    /// Clean keeps at most six uppercased ASCII letters and digits for the entry cells. So " ab-c
    /// 12 3x9" loses its space, hyphen and trailing "X9", and "ÄBC1234" loses the Ä. Normalize
    /// gives a code only when the whole text is exactly such a code: five characters, extra
    /// characters or non-ASCII all give null.
    /// </summary>
    [Theory]
    [InlineData("abc123", "ABC123", "ABC123")]
    [InlineData(" ab-c 12 3x9", "ABC123", null)]
    [InlineData("ABC12", "ABC12", null)]
    [InlineData("ÄBC1234", "BC1234", null)]
    public void Codes_are_cleaned_for_the_cells_and_normalized_to_six_letters_and_numbers(string text, string clean, string? normalized)
    {
        Assert.Equal(clean, AccessCode.Clean(text));
        Assert.Equal(normalized, AccessCode.Normalize(text));
    }

    /// <summary>
    /// The scheme matches in any case. The code may follow the colon directly, be the path segment
    /// after join (a trailing slash is allowed) or come in a code query parameter. It comes back
    /// uppercased. A seven-character code and any other scheme both give null.
    /// </summary>
    [Theory]
    [InlineData("renlato-playtest:abc123", "ABC123")]
    [InlineData("renlato-playtest://join/STEAM1/", "STEAM1")]
    [InlineData("RENLATO-PLAYTEST://open?lang=pt&code=steam1", "STEAM1")]
    [InlineData("renlato-playtest://join/TOOLONG1", null)]
    [InlineData("https://example.com/STEAM1", null)]
    public void A_protocol_link_carries_the_code(string link, string? code) => Assert.Equal(code, AccessLink.CodeFromLink(link));

    /// <summary>
    /// Runs are joined with "|", and bold runs are wrapped in single asterisks so one string can be
    /// compared. A "**" with no partner stays as literal plain text.
    /// </summary>
    [Theory]
    [InlineData("I agree that **the game** is recorded.", "I agree that |*the game*| is recorded.")]
    [InlineData("**All** of it", "*All*| of it")]
    [InlineData("an **unpaired marker", "an **unpaired marker")]
    public void Consent_text_is_split_into_bold_and_plain_runs(string text, string runs)
    {
        Assert.Equal(runs, string.Join("|", BoldMarkup.Parse(text).Select(p => p.Bold ? $"*{p.Text}*" : p.Text)));
        // Plain drops paired markers but leaves text with an unpaired marker unchanged.
        Assert.Equal(text.Contains("unpaired") ? text : text.Replace("**", ""), BoldMarkup.Plain(text));
    }

    /// <summary>
    /// With both tracks encoded there are no keys. The notice appears once game sound is silent or
    /// absent, and then it also names the microphone state: encoded becomes mic_heard, no_samples
    /// becomes mic_silent, and no microphone track becomes mic_off.
    /// </summary>
    [Theory]
    [InlineData("encoded", "encoded", "")]
    [InlineData("silent", "encoded", "send_audio_game send_audio_mic_heard")]
    [InlineData(null, "no_samples", "send_audio_game send_audio_mic_silent")]
    [InlineData(null, null, "send_audio_game send_audio_mic_off")]
    public void The_audio_notice_names_missing_game_sound_and_the_microphone(string? game, string? microphone, string keys)
    {
        // A null status in the row means that track is left out of the recording entirely.
        List<AudioTrackDocument> tracks = [];
        if (game is not null) tracks.Add(new("selected_process_tree", "recording.game.m4a", game, 0, 1));
        if (microphone is not null) tracks.Add(new("microphone", "recording.mic.m4a", microphone, 0, 1));
        var recording = new LocalRecording("session", new SessionDocument { AudioTracks = tracks }, new DeliveryRecord());
        Assert.Equal(keys, string.Join(" ", AudioNotice.From([recording]).Keys));
    }

    [Theory]
    [InlineData("Game/Game.exe", GameWindowMatch.One, 1L)]
    [InlineData("GAME.EXE", GameWindowMatch.One, 1L)]
    [InlineData("Recorder.exe", GameWindowMatch.None, null)]
    [InlineData("Twin.exe", GameWindowMatch.Several, null)]
    [InlineData("Missing.exe", GameWindowMatch.None, null)]
    public void The_game_window_is_found_by_executable_outside_this_process(string executable, GameWindowMatch match, long? handle)
    {
        // The second field is the owning process id. Process 99 is the one passed as this process
        // to Find below.
        GameWindow[] windows = [new(1, 10, "Game.exe", "Game"), new(2, 11, "Other.exe", "Other"), new(3, 99, "Recorder.exe", "Recorder"),
            new(4, 12, "Twin.exe", "Twin"), new(5, 13, "twin.exe", "Twin 2")];
        // Executables are compared by file name without the directory and ignoring case, so
        // "Game/Game.exe" and "GAME.EXE" both match handle 1. Recorder.exe belongs to process 99
        // and is excluded. Twin.exe and twin.exe count as two matches, so the result is Several
        // with no window.
        var found = GameWindowPolicy.Find([executable], windows, 99);
        Assert.Equal((match, handle), (found.Match, found.Window?.Handle));
    }

    /// <summary>
    /// Skipping needs the game installed and open and not installing. Dropping any one of the three
    /// keeps the game step.
    /// </summary>
    [Theory]
    [InlineData(true, true, false, true)]
    [InlineData(true, false, false, false)]
    [InlineData(false, true, false, false)]
    [InlineData(true, true, true, false)]
    public void The_game_step_is_skipped_only_for_an_installed_private_game_that_is_open(bool installed, bool open, bool installing, bool skip) =>
        Assert.Equal(skip, GameWindowPolicy.SkipGameStep(installed, open, installing));

    /// <summary>
    /// Only a single match that the current-window check accepts gets a size. A size probe that
    /// throws an exception the predicate calls recoverable (here UnauthorizedAccessException) falls
    /// back to the picker. Any other exception propagates to the caller.
    /// </summary>
    [Theory]
    [InlineData(GameWindowMatch.One, true, null, "640x480")]
    [InlineData(GameWindowMatch.One, false, null, "picker")]
    [InlineData(GameWindowMatch.Several, true, null, "picker")]
    [InlineData(GameWindowMatch.One, true, typeof(UnauthorizedAccessException), "picker")]
    [InlineData(GameWindowMatch.One, true, typeof(InvalidOperationException), "throws")]
    public void Direct_capture_binds_only_the_one_current_window(GameWindowMatch match, bool current, Type? failure, string outcome)
    {
        var window = new GameWindow(1, 10, "Game.exe", "Game");
        var found = new GameWindowResult(match, match == GameWindowMatch.One ? window : null);
        // A returned size becomes "WxH", null becomes "picker", and a propagated
        // InvalidOperationException becomes "throws".
        string Resolve()
        {
            try
            {
                // The size probe throws an instance of the row's exception type, created through
                // Activator.
                return DirectCapturePolicy.Resolve(found, _ => current, _ => failure is null ? (640, 480) : throw (Exception)Activator.CreateInstance(failure)!,
                    e => e is UnauthorizedAccessException) is (int width, int height) ? $"{width}x{height}" : "picker";
            }
            catch (InvalidOperationException) { return "throws"; }
        }
        Assert.Equal(outcome, Resolve());
    }
}
