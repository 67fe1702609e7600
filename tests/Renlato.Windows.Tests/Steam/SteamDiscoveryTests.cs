using System.ComponentModel;
using Renlato.Windows.Steam;

namespace Renlato.Windows.Tests.Steam;

public sealed class SteamDiscoveryTests : IDisposable
{
    /// <summary>
    /// Space-separated key/value tokens for an installed manifest, with the app id matching _game.
    /// </summary>
    const string Installed = "appid 40800 StateFlags 4 installdir Game";
    /// <summary>
    /// Each test instance gets its own temp root, so layouts never leak between tests.
    /// </summary>
    readonly string _root = Directory.CreateTempSubdirectory("renlato-steam-").FullName;
    readonly SteamGame _game = new(new SteamAppId(40800), "Super Meat Boy", "Game.exe");
    /// <summary>
    /// Collects the URIs handed to the opener in place of starting Steam.
    /// </summary>
    readonly List<Uri> _opened = [];

    string Client => Path.Combine(_root, "Steam");
    string Library => Path.Combine(_root, "Library");

    public void Dispose() => Directory.Delete(_root, true);

    // A Steam client whose libraryfolders.vdf lists itself and a second library.
    void Layout(string? catalog = null)
    {
        Directory.CreateDirectory(Path.Combine(Client, "steamapps"));
        Directory.CreateDirectory(Path.Combine(Library, "steamapps"));
        // Library "0" is the client and lists app 40800. Library "1" lists no apps. Which library
        // really holds the game is decided by the manifests each test writes.
        catalog ??= $$"""
            "libraryfolders"
            {
                "0" { "path" "{{Escape(Client)}}" "apps" { "40800" "1" } }
                "1" { "path" "{{Escape(Library)}}" }
            }
            """;
        File.WriteAllText(Path.Combine(Client, "steamapps", "libraryfolders.vdf"), catalog);
    }

    /// <summary>
    /// Backslashes are doubled so Windows paths survive as VDF string escapes.
    /// </summary>
    static string Escape(string path) => path.Replace("\\", "\\\\");

    /// <summary>
    /// The file name always carries 40800, whatever appid the fields state, which lets the
    /// WrongAppId row disagree with it.
    /// </summary>
    void Manifest(string library, string fields) =>
        File.WriteAllText(Path.Combine(library, "steamapps", "appmanifest_40800.acf"), $"\"AppState\"\n{{\n{fields}\n}}\n");

    /// <summary>
    /// The game files go only into the second library, under common/Game, matching installdir Game.
    /// </summary>
    void GameFiles(bool folder, bool executable)
    {
        string home = Path.Combine(Library, "steamapps", "common", "Game");
        if (folder) Directory.CreateDirectory(home);
        if (executable) File.WriteAllText(Path.Combine(home, "Game.exe"), "");
    }

    SteamDiscoveryResult Find(SteamGame? game = null, CancellationToken ct = default) =>
        new SteamDiscovery(new SteamFiles()).Find(game ?? _game, SteamLocation.UserSelected(Client), ct);

    [Fact]
    public void InstalledGameInSecondLibraryIsRunThroughSteam()
    {
        // The catalog lists the app under the client library, but the manifest sits in the second
        // library, and discovery still finds it there.
        Layout();
        Manifest(Library, Installed);
        GameFiles(folder: true, executable: true);

        SteamDiscoveryResult result = Find();
        SteamHandoff.Send(_game, result, SteamAction.Run, _opened.Add);

        Assert.Equal((SteamInstallState.Installed, SteamIssue.None), (result.State, result.Issue));
        // Configuration pairs the install folder with the executable.
        Assert.Equal(("Game", "Game.exe"), result.Configuration);
        Assert.Equal([new Uri("steam://run/40800")], _opened);
    }

    [Fact]
    public void MissingGameIsInstalledThroughSteamAndNeverRun()
    {
        // Without any manifest the game is Missing.
        Layout();

        SteamDiscoveryResult result = Find();
        SteamHandoff.Send(_game, result, SteamAction.Install, _opened.Add);

        Assert.Equal((SteamInstallState.Missing, SteamIssue.None), (result.State, result.Issue));
        Assert.Equal([new Uri("steam://install/40800")], _opened);
        // Run is refused for a missing game and records no URI, so _opened keeps only the install
        // link.
        Assert.Throws<InvalidOperationException>(() => SteamHandoff.Send(_game, result, SteamAction.Run, _opened.Add));
        Assert.Single(_opened);
    }

    /// <summary>
    /// StateFlags 4 and 6 count as installed. 1026 or leftover bytes to download mean a pending
    /// transfer. 1 with no folder means missing, and 0 is unknown. A null expected executable still
    /// installs but stays unverified. ".." in either path is unsafe, and a mismatched appid is
    /// wrong. A non-numeric flag or missing installdir is malformed. Manifests in two libraries are
    /// ambiguous.
    /// </summary>
    [Theory]
    [InlineData("Library", "appid 40800 StateFlags 1026 installdir Game", true, false, "Game.exe", SteamInstallState.Incomplete, SteamIssue.PendingTransfer)]
    [InlineData("Library", Installed + " BytesToDownload 100 BytesDownloaded 40", true, true, "Game.exe", SteamInstallState.Incomplete, SteamIssue.PendingTransfer)]
    [InlineData("Library", "appid 40800 StateFlags 1 installdir Game", false, false, "Game.exe", SteamInstallState.Missing, SteamIssue.None)]
    [InlineData("Library", "appid 40800 StateFlags 6 installdir Game", true, true, "Game.exe", SteamInstallState.Installed, SteamIssue.None)]
    [InlineData("Library", "appid 40800 StateFlags 0 installdir Game", true, true, "Game.exe", SteamInstallState.NeedsAttention, SteamIssue.UnknownState)]
    [InlineData("Library", Installed, true, false, "Game.exe", SteamInstallState.NeedsAttention, SteamIssue.ExecutableMissing)]
    [InlineData("Library", Installed, false, false, "Game.exe", SteamInstallState.NeedsAttention, SteamIssue.InstallFolderMissing)]
    [InlineData("Library", Installed, true, true, null, SteamInstallState.Installed, SteamIssue.ExecutableUnverified)]
    [InlineData("Library", Installed, true, true, "../Game.exe", SteamInstallState.NeedsAttention, SteamIssue.UnsafePath)]
    [InlineData("Library", "appid 40800 StateFlags 4 installdir ..", true, true, "Game.exe", SteamInstallState.NeedsAttention, SteamIssue.UnsafePath)]
    [InlineData("Library", "appid 219150 StateFlags 4 installdir Game", true, true, "Game.exe", SteamInstallState.NeedsAttention, SteamIssue.WrongAppId)]
    [InlineData("Library", "appid 40800 StateFlags four installdir Game", true, true, "Game.exe", SteamInstallState.NeedsAttention, SteamIssue.MalformedMetadata)]
    [InlineData("Library", "appid 40800 StateFlags 4", true, true, "Game.exe", SteamInstallState.NeedsAttention, SteamIssue.MalformedMetadata)]
    [InlineData("Steam Library", Installed, true, true, "Game.exe", SteamInstallState.Ambiguous, SteamIssue.DuplicateManifests)]
    public void ManifestsFollowTheStateTable(string libraries, string fields, bool folder, bool executable, string? expected,
        SteamInstallState state, SteamIssue issue)
    {
        Layout();
        // "Steam Library" writes the same manifest into both the client and the second library.
        foreach (string library in libraries.Split(' '))
            Manifest(Path.Combine(_root, library), fields);
        GameFiles(folder, executable);

        SteamDiscoveryResult result = Find(_game with { ExpectedExecutable = expected });

        Assert.Equal((state, issue), (result.State, result.Issue));
        // Launch is allowed exactly when the state is Installed, install exactly when it is
        // Missing, and never both.
        Assert.False(result.CanInstall && result.CanLaunch);
        Assert.Equal(state == SteamInstallState.Installed, result.CanLaunch);
        Assert.Equal(state == SteamInstallState.Missing, result.CanInstall);
    }

    [Theory]
    [InlineData("no folder", SteamInstallState.SteamMissing, SteamIssue.ClientNotFound)]
    [InlineData("no catalog", SteamInstallState.SteamMissing, SteamIssue.ClientIncomplete)]
    [InlineData("\"libraryfolders\" {", SteamInstallState.NeedsAttention, SteamIssue.MalformedMetadata)]
    [InlineData("too large", SteamInstallState.NeedsAttention, SteamIssue.MetadataTooLarge)]
    [InlineData("\"libraryfolders\" { \"1\" { \"path\" \"relative\" } }", SteamInstallState.NeedsAttention, SteamIssue.UnsafePath)]
    public void ClientAndCatalogFailuresBecomeIssues(string catalog, SteamInstallState state, SteamIssue issue)
    {
        // "no catalog" creates the client folder without steamapps. "too large" pads the catalog
        // past SteamVdf.MaximumBytes. "no folder" creates nothing at all.
        if (catalog == "no catalog") Directory.CreateDirectory(Client);
        else if (catalog == "too large") Layout("\"libraryfolders\" {" + new string(' ', SteamVdf.MaximumBytes) + "}");
        else if (catalog != "no folder") Layout(catalog);

        SteamDiscoveryResult result = Find();

        Assert.Equal((state, issue), (result.State, result.Issue));
        // None of these failures leaves any Steam action available.
        Assert.False(result.CanRequestAction);
    }

    [Fact]
    public void CancellationPropagates()
    {
        Layout();
        // A token cancelled beforehand must stop discovery. ThrowsAny also accepts derived
        // cancellation exceptions.
        Assert.ThrowsAny<OperationCanceledException>(() => Find(ct: new CancellationToken(true)));
    }

    [Fact]
    public void StoreHandoffReportsAClientThatCannotBeOpened()
    {
        // The call returns true when the opener succeeds and false when the opener throws
        // Win32Exception. The failed call records nothing.
        Assert.True(SteamHandoff.TryStartStore(new SteamAppId(219150), SteamAction.Install, _opened.Add));
        Assert.False(SteamHandoff.TryStartStore(new SteamAppId(219150), SteamAction.Run, _ => throw new Win32Exception()));
        Assert.Equal([new Uri("steam://install/219150")], _opened);
    }

    /// <summary>
    /// Only plain decimal digits from 1 up to uint.MaxValue parse. Empty text, zero, leading zeros,
    /// signs, letters, whitespace and overflow each throw ArgumentException.
    /// </summary>
    [Theory]
    [InlineData("40800", 40800u)]
    [InlineData("4294967295", uint.MaxValue)]
    [InlineData("", null)]
    [InlineData("0", null)]
    [InlineData("0123", null)]
    [InlineData("-1", null)]
    [InlineData("12a", null)]
    [InlineData(" 12", null)]
    [InlineData("4294967296", null)]
    public void AppIdParsing(string text, uint? expected)
    {
        if (expected is { } value) Assert.Equal(new SteamAppId(value), SteamAppId.Parse(text));
        else Assert.Throws<ArgumentException>(() => SteamAppId.Parse(text));
    }
}
