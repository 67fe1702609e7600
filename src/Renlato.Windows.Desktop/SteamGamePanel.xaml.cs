/*
 * A WPF user control that lets the user pick one of two fixed titles, checks the local Steam
 * installation for it on a worker thread, shows the outcome, and can ask the Steam client to
 * install or run the title. Loading, selection changes, refresh, folder choice and the install and
 * run buttons all go through CheckAsync. CheckAsync numbers each request and replaces the shared
 * cancellation source, so only the newest check writes results and restores button states. The
 * host supplies CanHandoff to gate actions and may replace HandoffToClient. It hears back through
 * ClientHandoffCompleted and SelectedGameChanged, and calls UpdateCaptureAvailability to cancel
 * work and refresh the buttons when CanHandoff returns false.
 */
using System.Diagnostics;
using System.Text.Json;
using System.Windows;
using Renlato.Windows.Platform;
using Renlato.Windows.Steam;
using Microsoft.Win32;
using WindowsControls = System.Windows.Controls;

namespace Renlato.Windows.Desktop;

public partial class SteamGamePanel : WindowsControls.UserControl
{
    /// <summary>
    /// Each CheckAsync sets this, and only the newest request clears it in its finally block, so a
    /// non-null value means a check is running; UpdateCaptureAvailability relies on that.
    /// </summary>
    CancellationTokenSource? _refreshCancellation;
    /// <summary>
    /// Null until the user chooses a folder; after that it is passed to every later check, whatever
    /// game is selected.
    /// </summary>
    SteamLocation? _selectedLocation;
    /// <summary>
    /// SetBusy enables install and run only when this result's AppId matches the selected game, so
    /// a result left over from another selection cannot enable them.
    /// </summary>
    SteamDiscoveryResult? _result;
    /// <summary>
    /// A check captures this number and compares it after its await, so a check that was overtaken
    /// neither writes results nor resets the busy state.
    /// </summary>
    int _request;
    /// <summary>
    /// Setting SelectedIndex in the constructor raises SelectionChanged; this flag makes that first
    /// event return without starting a check.
    /// </summary>
    bool _initialized;
    readonly SteamDiscovery _discovery = new(new SteamFiles());
    static readonly SteamGame[] DevelopmentGames =
    [
        new(new SteamAppId(40800), "Super Meat Boy", "SuperMeatBoy.exe"),
        new(new SteamAppId(219150), "Hotline Miami", "HotlineMiami.exe")
    ];

    internal event Action? ClientHandoffCompleted;
    internal event Action? SelectedGameChanged;
    /// <summary>
    /// Returning false blocks game selection, folder choice and client handoff, and SetBusy
    /// disables those controls.
    /// </summary>
    internal Func<bool> CanHandoff { get; set; } = static () => true;
    internal Action<Uri> HandoffToClient { get; set; } = SteamHandoff.OpenClient;

    public SteamGamePanel()
    {
        InitializeComponent();
        GamePicker.ItemsSource = DevelopmentGames;
        GamePicker.SelectedIndex = 0;
        _initialized = true;
        // Runs the first check. Selection changes before load are ignored by the IsLoaded test in
        // GamePicker_SelectionChanged.
        Loaded += async (_, _) => await CheckAsync();
        Unloaded += (_, _) => _refreshCancellation?.Cancel();
    }

    async void GamePicker_SelectionChanged(object sender, WindowsControls.SelectionChangedEventArgs e)
    {
        // A blocked change still changes the picker selection, and no check is run for it.
        if (!_initialized || !IsLoaded || !CanHandoff())
            return;

        SelectedGameChanged?.Invoke();
        await CheckAsync();
    }

    async void Refresh_Click(object sender, RoutedEventArgs e) => await CheckAsync();
    async void Install_Click(object sender, RoutedEventArgs e) => await CheckAsync(SteamAction.Install);
    async void Run_Click(object sender, RoutedEventArgs e) => await CheckAsync(SteamAction.Run);

    /// <summary>
    /// Cancelling sends the running check into CheckAsync's OperationCanceledException handler.
    /// </summary>
    void Cancel_Click(object sender, RoutedEventArgs e) => _refreshCancellation?.Cancel();

    async void ChooseFolder_Click(object sender, RoutedEventArgs e)
    {
        if (!CanHandoff())
            return;

        OpenFolderDialog dialog = new()
        {
            Title = "Selecione a pasta Steam que deseja verificar",
            Multiselect = false
        };
        if (dialog.ShowDialog(Window.GetWindow(this)) != true)
            return;

        _selectedLocation = SteamLocation.UserSelected(dialog.FolderName);
        await CheckAsync();
    }

    async Task CheckAsync(SteamAction? requestedAction = null)
    {
        // The number is increased before anything else, so a check started earlier fails the
        // request test after its await.
        _request++;
        int request = _request;
        // The previous check is cancelled before its source is disposed. The new source cancels
        // itself after 15 seconds, so a timeout takes the same path as a user cancel.
        _refreshCancellation?.Cancel();
        _refreshCancellation?.Dispose();
        _refreshCancellation = new CancellationTokenSource(TimeSpan.FromSeconds(15));
        // A local reference keeps this check on its own token after a newer request replaces the
        // field.
        CancellationTokenSource cancellation = _refreshCancellation;
        SteamGame? game = GamePicker.SelectedItem as SteamGame;
        SetBusy(true);
        OperationStatus.Text = requestedAction is null
            ? "Procurando os arquivos do jogo no registro local do Steam…"
            : "Preparando a solicitação para o cliente Steam abrir…";

        try
        {
            Stopwatch timer = Stopwatch.StartNew();
            SteamLocation? location = _selectedLocation;
            // The discovery work runs on the thread pool. With no game selected it is skipped and
            // _result becomes null.
            _result = game is null ? null : await Task.Run(() => _discovery.Find(game, location, cancellation.Token), cancellation.Token);
            timer.Stop();
            // Results of overtaken or cancelled checks are dropped here without any status text.
            if (request != _request || cancellation.IsCancellationRequested)
                return;

            if (_result is null)
            {
                CatalogNote.Text = "Selecione um título compatível antes de verificar o Steam.";
                // A synthetic Missing/NoCatalog result still refreshes the status texts when no
                // game is selected.
                ShowResult(new SteamDiscoveryResult(null, SteamInstallState.Missing, SteamIssue.NoCatalog, [], [],
                    SteamFreeze.None.State, Steam64.None, null, null));
                return;
            }

            CatalogNote.Text = $"Esperado: {_result.Configuration.FolderName}\\{_result.Configuration.ExecutableRelativePath}";
            ShowResult(_result);

            bool clientStarted = false;
            // The client is contacted only when an action was requested, the result allows
            // actions, the host allows handoff, and the matching capability (CanInstall or
            // CanLaunch) is true. A false capability skips TryStartStore entirely.
            if (requestedAction is not null && _result.CanRequestAction && CanHandoff())
                clientStarted = (requestedAction == SteamAction.Install ? _result.CanInstall : _result.CanLaunch)
                    && SteamHandoff.TryStartStore(_result.AppId, requestedAction.Value, HandoffToClient);

            // The clientStarted arms come before the SteamAction.Install arm, so the "not
            // available" text appears only when an install was requested and not started.
            OperationStatus.Text = requestedAction switch
            {
                null => $"Verificado localmente em {timer.ElapsedMilliseconds} ms. A confirmação final continua sendo do cliente Steam.",
                _ when clientStarted && requestedAction == SteamAction.Install => "O cliente Steam foi chamado. Ele vai pedir a confirmação da instalação; este aplicativo não controla licença nem download.",
                _ when clientStarted => "O cliente Steam foi chamado. Ele vai confirmar acesso e dados de execução do jogo.",
                SteamAction.Install => "Este título não está disponível para ser instalado pela sua conta. Nada foi iniciado.",
                _ => "O cliente Steam não foi chamado. Revise o resultado antes de tentar novamente."
            };
            // The event is raised only after the final status text has been set.
            if (clientStarted)
                ClientHandoffCompleted?.Invoke();
        }
        catch (OperationCanceledException) when (cancellation.IsCancellationRequested && request == _request)
        {
            // Reached only when this request's own source was cancelled (by the user, on unload,
            // by the host or by the 15-second timeout) and it is still the newest request.
            OperationStatus.Text = "Verificação cancelada. Nenhum arquivo foi alterado.";
        }
        catch (TimeoutException)
        {
            // This handler does not check the request number, so an overtaken check can also write
            // this text.
            OperationStatus.Text = "O cliente Steam não respondeu nos próprios canais. Continue usando o Steam normalmente ou tente novamente quando ele estiver aberto.";
        }
        finally
        {
            // Only the newest request clears the source and ends the busy state, which keeps a
            // newer check's buttons disabled.
            if (request == _request)
            {
                _refreshCancellation?.Dispose();
                _refreshCancellation = null;
                SetBusy(false);
            }
        }
    }

    void SetBusy(bool busy)
    {
        bool desktopReady = CanHandoff();
        // True only when the stored result belongs to the title that is currently selected.
        bool visibleResult = GamePicker.SelectedItem is SteamGame game && _result?.AppId == game.AppId;
        GamePicker.IsEnabled = !busy && desktopReady;
        RefreshSteamButton.IsEnabled = !busy && desktopReady;
        ChooseSteamFolderButton.IsEnabled = !busy && desktopReady;
        // Cancel stays enabled while busy even when the host blocks handoff.
        CancelSteamButton.IsEnabled = busy;
        InstallSteamGameButton.IsEnabled = !busy && desktopReady && visibleResult && _result?.CanInstall == true;
        RunSteamGameButton.IsEnabled = !busy && desktopReady && visibleResult && _result?.CanLaunch == true;
    }

    internal void UpdateCaptureAvailability()
    {
        // Cancels when the host blocks handoff; the buttons then reflect whether a source is still
        // set.
        if (!CanHandoff())
            _refreshCancellation?.Cancel();
        SetBusy(_refreshCancellation is not null);
    }

    void ShowResult(SteamDiscoveryResult result)
    {
        SteamStatus.Text = result.State switch
        {
            SteamInstallState.SteamMissing => "Steam não detectado neste local",
            SteamInstallState.Missing => "Arquivos deste título não detectados",
            SteamInstallState.Installed => "Arquivos instalados detectados",
            SteamInstallState.Incomplete => "Instalação incompleta",
            SteamInstallState.Ambiguous => "Mais de uma instalação encontrada",
            _ => "Verificação precisa de atenção"
        };
        // The None issue is split by State: an installed title gets the confirmation text, and any
        // other state gets the install suggestion. Unlisted issues fall to the final catch-all
        // text.
        SteamDetail.Text = result.Issue switch
        {
            SteamIssue.None when result.State == SteamInstallState.Installed => "Pasta e executável esperado conferem com o registro local. O cliente Steam confirma acesso e licença ao abrir.",
            SteamIssue.None => "Você pode pedir a instalação pelo cliente Steam; ele tratará a licença e o download.",
            SteamIssue.ClientNotFound => "Selecione a pasta Steam ou instale o cliente pelo site oficial.",
            SteamIssue.ClientIncomplete => "A pasta selecionada não contém um cliente Steam completo.",
            SteamIssue.PendingTransfer => "Os contadores locais ainda indicam arquivos pendentes. Confira a instalação no Steam.",
            SteamIssue.ExecutableUnverified => "O executável esperado ainda precisa ser confirmado pela configuração do teste. Nenhum arquivo foi adivinhado.",
            SteamIssue.ExecutableMissing or SteamIssue.InstallFolderMissing => "O registro existe, mas faltam os arquivos esperados. Confira ou repare a instalação no Steam.",
            SteamIssue.ReadFailed or SteamIssue.AccessDenied => "Não foi possível ler os metadados com as permissões atuais. Isso não significa que o jogo esteja ausente.",
            SteamIssue.UnsafePath => "O local não pôde ser confirmado com segurança. Use uma pasta local sem redirecionamentos.",
            SteamIssue.DuplicateManifests => "Há registros deste título em mais de uma biblioteca. Confira os locais no Steam antes de continuar.",
            _ => "Os metadados estão ausentes, inconsistentes ou não reconhecidos. Confira o Steam; nenhuma instalação será presumida."
        };
    }
}
