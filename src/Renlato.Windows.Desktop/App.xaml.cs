using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Windows;
using Renlato.Windows.Platform;

namespace Renlato.Windows.Desktop;

/// <summary>Entry point: one instance per user session, the update check, then the player window.</summary>
public partial class App : Application
{
    static readonly string InstanceName = "Renlato.Playtest." + Process.GetCurrentProcess().SessionId;
    Mutex? _instance;
    PlayerWindow? _player;

    [STAThread]
    public static void Main()
    {
        var app = new App();
        app.InitializeComponent();
        app.Run();
    }

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        var options = PlayerOptions.Parse(e.Args);
        if (!FirstInstance(e.Args.Contains(AdministratorRetry.RestartedArgument)))
        {
            // A second start hands its link to the running window.
            if (options.LinkCode is not { } code || !Forward(code))
                MessageBox.Show(Strings.Get("app_running", options.Language), Strings.Get("app_title", options.Language));
            Shutdown();
            return;
        }
        if (e.Args.Contains("--main-window")) { Open(new MainWindow()); return; }
        var language = options.LanguageOverride ? options.Language : LanguageChoice.Read(Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Renlato", "Playtest", "language-choice")) ?? options.Language;
        if (!options.Endpoint.IsFixture && !options.Endpoint.IsDev && !UpdateWindow.Run(null, language, false)) { Shutdown(); return; }
        _player = new PlayerWindow(options);
        Open(_player);
        _ = ListenAsync();
    }

    void Open(Window window)
    {
        MainWindow = window;
        ShutdownMode = ShutdownMode.OnMainWindowClose;
        window.Show();
    }

    /// <summary>Takes the instance lock; an elevated restart waits for the instance that started it to exit.</summary>
    bool FirstInstance(bool restarted)
    {
        try
        {
            _instance = new Mutex(true, @"Local\" + InstanceName, out var created);
            if (created) return true;
            try { return restarted && _instance.WaitOne(TimeSpan.FromSeconds(60)); }
            catch (AbandonedMutexException) { return true; }
        }
        catch (UnauthorizedAccessException) { return false; }
    }

    static bool Forward(string code)
    {
        try
        {
            using var pipe = new NamedPipeClientStream(".", InstanceName, PipeDirection.InOut, PipeOptions.CurrentUserOnly);
            pipe.Connect(3000);
            using var writer = new StreamWriter(pipe, leaveOpen: true) { AutoFlush = true };
            writer.WriteLine(code);
            using var reader = new StreamReader(pipe, leaveOpen: true);
            return reader.ReadLine() == "1";
        }
        catch (Exception e) when (e is IOException or TimeoutException or UnauthorizedAccessException) { return false; }
    }

    /// <summary>Answers later starts: each sends a link code, and gets "1" when the window took it.</summary>
    async Task ListenAsync()
    {
        while (true)
        {
            try
            {
                await using var pipe = new NamedPipeServerStream(InstanceName, PipeDirection.InOut, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous | PipeOptions.CurrentUserOnly);
                await pipe.WaitForConnectionAsync();
                using var reader = new StreamReader(pipe, leaveOpen: true);
                await using var writer = new StreamWriter(pipe, leaveOpen: true) { AutoFlush = true };
                var code = await reader.ReadLineAsync();
                await writer.WriteLineAsync(code is not null && _player!.OpenAccessCode(code) ? "1" : "0");
            }
            catch (IOException) { }
        }
    }
}
