/*
 * Drives the launcher window. It loads launcher and client graphics settings, polls server status
 * every six seconds, and runs the verify, repair and play flows that download or patch the client
 * before starting it. The constructor reads command-line flags, loads configuration and builds the
 * commands. It then starts a background task that refreshes status and either plays at once,
 * verifies files when configured to, or reports that no client was found. Repair and UpdateAsync
 * share _patchCts, IsPatching and CanPlay, and each cancels the previous token source before
 * starting. Progress reaches the bound properties through CreateProgress, and change notifications
 * are marshalled to the UI thread by OnPropertyChanged.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using PriviDor.Models;
using PriviDor.Services;

namespace PriviDor.ViewModels;

public class MainViewModel : System.ComponentModel.INotifyPropertyChanged
{
    private readonly ClientConfigService _configService;
    private readonly ServerStatusService _statusService;
    private readonly PatchService _patchService;
    private readonly GameLauncherService _launcherService;
    private readonly System.Windows.Threading.DispatcherTimer _statusTimer;
    /// <summary>
    /// True when the launcher was started with the updated argument. UpdateAsync then skips the
    /// self-update check, so a launcher that has just replaced itself does not look for an update
    /// again and restart again.
    /// </summary>
    private readonly bool _skipSelfUpdate;
    /// <summary>
    /// When set, the startup task calls PlayAsync right after the first status refresh, instead of
    /// only checking files.
    /// </summary>
    private readonly bool _autoPlay;
    /// <summary>
    /// Set only while LoadCurrentSettings copies stored values in, so AutoSaveSettings returns
    /// without writing.
    /// </summary>
    private bool _isLoadingSettings;

    private LauncherConfig _config = new();
    private ClientGraphicsSettings _graphics = new();
    private ServerStatusInfo _serverStatus = new();

    /// <summary>
    /// Defaults that hold only until LoadCurrentSettings overwrites them in the constructor.
    /// </summary>
    private int _selectedResolutionId = ClientConfigService.DefaultResolutionId;
    private bool _windowMode = true;
    private bool _vSync = true;
    private bool _grass = true;
    private bool _showItemName = true;
    private bool _soundEnabled = true;
    private bool _musicEnabled = true;
    private int _maxScale = 150;

    /// <summary>
    /// Replaced in the constructor when the launcher was started after a self-update.
    /// </summary>
    private string _statusMessage = "Listo para entrar al servidor";
    private double _patchProgress;
    private double _downloadProgress;
    private double _matchProgress;
    private bool _isPatching;
    private bool _canPlay = true;
    private int _activeTab;
    private bool _isSettingsOpen;
    /// <summary>
    /// Token source of the running patch or repair. It is replaced at the start of every run and
    /// cancelled by ExecuteCancelPatch.
    /// </summary>
    private CancellationTokenSource? _patchCts;

    public event PropertyChangedEventHandler? PropertyChanged;

    public ServerStatusInfo ServerStatus { get => _serverStatus; set => SetField(ref _serverStatus, value); }

    /// <summary>
    /// These setters save only when SetField reports a real change, so assigning an equal value
    /// writes nothing to disk.
    /// </summary>
    public int SelectedResolutionId { get => _selectedResolutionId; set { if (SetField(ref _selectedResolutionId, value)) AutoSaveSettings(); } }
    public bool WindowMode { get => _windowMode; set { if (SetField(ref _windowMode, value)) AutoSaveSettings(); } }
    public bool VSync { get => _vSync; set { if (SetField(ref _vSync, value)) AutoSaveSettings(); } }
    public bool Grass { get => _grass; set { if (SetField(ref _grass, value)) AutoSaveSettings(); } }
    public bool ShowItemName { get => _showItemName; set { if (SetField(ref _showItemName, value)) AutoSaveSettings(); } }
    public bool SoundEnabled { get => _soundEnabled; set { if (SetField(ref _soundEnabled, value)) AutoSaveSettings(); } }
    public bool MusicEnabled { get => _musicEnabled; set { if (SetField(ref _musicEnabled, value)) AutoSaveSettings(); } }
    public int MaxScale { get => _maxScale; set { if (SetField(ref _maxScale, value)) AutoSaveSettings(); } }

    public string StatusMessage { get => _statusMessage; set => SetField(ref _statusMessage, value); }
    public double PatchProgress { get => _patchProgress; set => SetField(ref _patchProgress, value); }
    public double DownloadProgress { get => _downloadProgress; set => SetField(ref _downloadProgress, value); }
    public double MatchProgress { get => _matchProgress; set => SetField(ref _matchProgress, value); }
    /// <summary>
    /// IsPatching and CanPlay feed the canExecute predicates of the play, verify and repair
    /// commands, which WPF re-queries through CommandManager.
    /// </summary>
    public bool IsPatching { get => _isPatching; set => SetField(ref _isPatching, value); }
    public bool CanPlay { get => _canPlay; set => SetField(ref _canPlay, value); }
    public int ActiveTab { get => _activeTab; set => SetField(ref _activeTab, value); }
    public bool IsSettingsOpen { get => _isSettingsOpen; set => SetField(ref _isSettingsOpen, value); }

    public string ServerHost => _config.ServerHost;
    public string WebApiUrl => _config.WebApiUrl;
    /// <summary>
    /// The link properties fall back to fixed addresses when the configured value is null, empty or
    /// whitespace.
    /// </summary>
    public string WebsiteUrl => !string.IsNullOrWhiteSpace(_config.WebsiteUrl) ? _config.WebsiteUrl : "https://game-portal.example";
    public string RegisterUrl => !string.IsNullOrWhiteSpace(_config.RegisterUrl) ? _config.RegisterUrl : "https://game-portal.example/registro";
    public string DiscordUrl => !string.IsNullOrWhiteSpace(_config.DiscordUrl) ? _config.DiscordUrl : "https://discord.gg/invite-code";

    /// <summary>
    /// Filled once in the constructor from ClientConfigService.Resolutions.
    /// </summary>
    public ObservableCollection<ResolutionOption> AvailableResolutions { get; } = new();

    public ICommand PlayCommand { get; }
    public ICommand SaveSettingsCommand { get; }
    public ICommand ToggleSettingsCommand { get; }
    public ICommand CloseSettingsCommand { get; }
    public ICommand RefreshStatusCommand { get; }
    public ICommand CancelPatchCommand { get; }
    public ICommand VerifyFilesCommand { get; }
    public ICommand RepairCommand { get; }
    public ICommand OpenWebsiteCommand { get; }
    public ICommand OpenRegisterCommand { get; }
    public ICommand OpenDiscordCommand { get; }

    public MainViewModel()
    {
        _configService = new ClientConfigService();
        _statusService = new ServerStatusService();
        _patchService = new PatchService();
        _launcherService = new GameLauncherService(_configService);
        var launcherArgs = Environment.GetCommandLineArgs();
        // Both launch flags are matched ignoring case.
        _skipSelfUpdate = launcherArgs.Contains(SelfUpdateService.UpdatedArgument, StringComparer.OrdinalIgnoreCase);
        _autoPlay = launcherArgs.Contains(SelfUpdateService.PlayArgument, StringComparer.OrdinalIgnoreCase);
        SelfUpdateService.CleanupLeftovers();

        // Backing fields are written directly because nothing is bound to the view model during
        // construction. Both bars show full so the first screen reports the completed self-update.
        if (_skipSelfUpdate)
        {
            _statusMessage = "¡Launcher actualizado a la última versión!";
            _downloadProgress = 100;
            _matchProgress = 100;
        }

        // Must come before the commands and the startup task, since status refresh, patching and
        // launching all read _config.
        LoadLauncherConfig();

        foreach (var res in ClientConfigService.Resolutions)
        {
            AvailableResolutions.Add(res);
        }

        LoadCurrentSettings();

        // Play is enabled only when CanPlay is true and no patch is running. AsyncRelayCommand
        // also disables it while its own run is in progress.
        PlayCommand = new AsyncRelayCommand(PlayAsync, () => CanPlay && !IsPatching);
        SaveSettingsCommand = new RelayCommand(o => ExecuteSaveSettings());
        ToggleSettingsCommand = new RelayCommand(o => IsSettingsOpen = !IsSettingsOpen);
        CloseSettingsCommand = new RelayCommand(o => IsSettingsOpen = false);
        RefreshStatusCommand = new AsyncRelayCommand(RefreshStatusAsync);
        CancelPatchCommand = new RelayCommand(o => ExecuteCancelPatch());
        VerifyFilesCommand = new AsyncRelayCommand(VerifyFilesAsync, () => !IsPatching);
        RepairCommand = new AsyncRelayCommand(RepairAsync, () => !IsPatching);
        OpenWebsiteCommand = new RelayCommand(o => OpenUrl(WebsiteUrl));
        OpenRegisterCommand = new RelayCommand(o => OpenUrl(RegisterUrl));
        OpenDiscordCommand = new RelayCommand(o => OpenUrl(DiscordUrl));

        // Inicializar timer para actualizar estado del servidor en pantalla principal
        _statusTimer = new System.Windows.Threading.DispatcherTimer();
        _statusTimer.Interval = TimeSpan.FromSeconds(6);
        // Each tick runs on the UI thread and awaits a full status check. A slow check can
        // therefore overlap with the next tick.
        _statusTimer.Tick += async (_, _) => await RefreshStatusAsync();
        _statusTimer.Start();

        // Startup work runs on a thread-pool thread so the window can appear first. Properties set
        // here reach the UI through the dispatcher hop in OnPropertyChanged.
        _ = Task.Run(async () =>
        {
            await RefreshStatusAsync();
            if (_autoPlay)
            {
                await PlayAsync();
            }
            else if (_launcherService.CheckClientFiles(out var missingPath))
            {
                // When the client is complete, a verify pass runs only if CheckUpdatesOnStart is
                // set. Otherwise the launcher stays idle.
                if (_config.CheckUpdatesOnStart)
                {
                    await VerifyFilesAsync();
                }
            }
            else
            {
                // CanPlay stays true so that pressing play reaches UpdateAsync, which downloads
                // the missing client.
                StatusMessage = $"Cliente no detectado ({missingPath}). Pulsa 'JUGAR AHORA' o 'Verificar Archivos' para instalarlo.";
                CanPlay = true;
            }
        });
    }

    /// <summary>
    /// Cancels only while a patch is running and not already cancelled. The running flow catches
    /// the cancellation and resets the bars itself.
    /// </summary>
    public void ExecuteCancelPatch()
    {
        if (IsPatching && _patchCts != null && !_patchCts.IsCancellationRequested)
        {
            _patchCts.Cancel();
            StatusMessage = "Deteniendo descarga...";
        }
    }

    /// <summary>
    /// Reads launcher_config.json from BaseDirectory. When the file is missing, fails to parse or
    /// deserializes to null, the default LauncherConfig is kept.
    /// </summary>
    private void LoadLauncherConfig()
    {
        var configPath = Path.Combine(_configService.BaseDirectory, "launcher_config.json");
        if (File.Exists(configPath))
        {
            try
            {
                var json = File.ReadAllText(configPath);
                var parsed = System.Text.Json.JsonSerializer.Deserialize<LauncherConfig>(json);
                if (parsed != null) _config = parsed;
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[MainViewModel] Error leyendo launcher_config.json: {ex.Message}");
            }
        }

        // Auto-correction: si apunta a loopback y no está en modo local, forzar servidor real
        var launcherArgs = Environment.GetCommandLineArgs();
        // With --local or --dev on the command line, loopback hosts are left untouched.
        bool isLocalDev = launcherArgs.Contains("--local", StringComparer.OrdinalIgnoreCase) ||
                          launcherArgs.Contains("--dev", StringComparer.OrdinalIgnoreCase);
        if (!isLocalDev)
        {
            // An empty host or one of the three loopback values is replaced by the fixed
            // production host and written back to the file. A failed write is ignored, so the new
            // host still applies for this session.
            if (string.IsNullOrWhiteSpace(_config.ServerHost) ||
                _config.ServerHost == "127.0.0.1" || _config.ServerHost == "localhost" ||
                _config.ServerHost == "127.127.127.127")
            {
                _config.ServerHost = "203.0.113.10"; // Servidor real de producción
                try
                {
                    var options = new JsonSerializerOptions { WriteIndented = true };
                    File.WriteAllText(configPath, JsonSerializer.Serialize(_config, options));
                }
                catch { }
            }
        }
    }

    /// <summary>
    /// Copies stored values into the backing fields and raises each notification by hand instead of
    /// going through the setters. _isLoadingSettings stays true throughout, so AutoSaveSettings, if
    /// it is reached, returns without writing; the finally block clears the flag even if loading
    /// throws.
    /// </summary>
    public void LoadCurrentSettings()
    {
        _isLoadingSettings = true;
        try
        {
            _graphics = _configService.LoadGraphicsSettings();
            _selectedResolutionId = _graphics.ResolutionId;
            _windowMode = _graphics.WindowMode;
            _vSync = _graphics.VSync;
            _grass = _graphics.Grass;
            _showItemName = _graphics.ShowItemName;
            _soundEnabled = _graphics.SoundEnabled;
            _musicEnabled = _graphics.MusicEnabled;
            _maxScale = _graphics.MaxScale;

            OnPropertyChanged(nameof(SelectedResolutionId));
            OnPropertyChanged(nameof(WindowMode));
            OnPropertyChanged(nameof(VSync));
            OnPropertyChanged(nameof(Grass));
            OnPropertyChanged(nameof(ShowItemName));
            OnPropertyChanged(nameof(SoundEnabled));
            OnPropertyChanged(nameof(MusicEnabled));
            OnPropertyChanged(nameof(MaxScale));
        }
        finally
        {
            _isLoadingSettings = false;
        }
    }

    /// <summary>
    /// Writes the current property values onto the same _graphics object that was loaded earlier,
    /// so any of its fields not set here keep their loaded values. Grass and ShowItemName are saved
    /// as true whatever the properties hold.
    /// </summary>
    private void AutoSaveSettings()
    {
        if (_isLoadingSettings) return;
        _graphics.ResolutionId = SelectedResolutionId;
        _graphics.WindowMode = WindowMode;
        _graphics.VSync = VSync;
        _graphics.Grass = true; // Always enabled
        _graphics.ShowItemName = true; // Always enabled
        _graphics.SoundEnabled = SoundEnabled;
        _graphics.MusicEnabled = MusicEnabled;
        _graphics.MaxScale = MaxScale;
        _configService.SaveGraphicsSettings(_graphics);
    }

    public void ExecuteSaveSettings()
    {
        AutoSaveSettings();
        // This message is overwritten right away when ExecutePlay calls this method.
        StatusMessage = "Configuraciones guardadas en config.ini con éxito.";
    }

    /// <summary>
    /// Called by the timer, the refresh command and the startup task. The awaited check may finish
    /// on any thread, so the result is assigned through Dispatcher.Invoke. When there is no current
    /// Application, the result is dropped.
    /// </summary>
    public async Task RefreshStatusAsync()
    {
        var info = await _statusService.CheckStatusAsync(
            _config.ServerHost,
            _config.ConnectServerPort,
            _config.GameServerPort,
            _config.WebApiUrl);

        // Actualizar estado en el hilo de UI
        System.Windows.Application.Current?.Dispatcher.Invoke(() =>
        {
            ServerStatus = info;
        });
    }

    /// <summary>
    /// A verify is an UpdateAsync run without forPlay, so the manifest fetch uses the service's
    /// default timeout and the outcome is discarded.
    /// </summary>
    public async Task VerifyFilesAsync()
    {
        await UpdateAsync();
    }

    public async Task RepairAsync()
    {
        // The confirmation runs on the UI thread through Dispatcher.Invoke, which returns whether
        // the user pressed Yes.
        var confirmed = System.Windows.Application.Current.Dispatcher.Invoke(() =>
            System.Windows.MessageBox.Show(
                "Se va a volver a descargar el cliente completo (varios cientos de MB) y se reemplazarán los archivos del juego.\n\n" +
                "Tu configuración (config.ini) se conserva.\n\n¿Querés continuar?",
                "Reparar instalación",
                System.Windows.MessageBoxButton.YesNo,
                System.Windows.MessageBoxImage.Question) == System.Windows.MessageBoxResult.Yes);
        if (!confirmed) return;
        // Checked before anything is cancelled or downloaded, so a refusal leaves a running patch
        // untouched.
        if (PatchService.IsGameRunning(_configService.ClientDirectory))
        {
            StatusMessage = "Cerrá el juego antes de reparar la instalación.";
            return;
        }

        // Cancels any earlier run before a new token is issued, so only one download owns the
        // progress bars at a time.
        _patchCts?.Cancel();
        _patchCts = new CancellationTokenSource();
        var ct = _patchCts.Token;

        IsPatching = true;
        CanPlay = false;
        DownloadProgress = 0;
        MatchProgress = 0;
        PatchProgress = 0;

        try
        {
            StatusMessage = "Descargando el cliente completo...";
            // The full client archive is extracted into BaseDirectory. Unlike in UpdateAsync, the
            // returned success flag is not checked here.
            await _patchService.DownloadAndExtractClientAsync(
                DownloadZipUrl,
                _configService.BaseDirectory,
                CreateProgress(),
                ct);
        }
        catch (OperationCanceledException)
        {
            StatusMessage = "Descarga detenida por el usuario.";
            DownloadProgress = 0;
            MatchProgress = 0;
            PatchProgress = 0;
            return;
        }
        catch (Exception ex)
        {
            StatusMessage = $"No se pudo reparar la instalación: {ex.Message}";
            return;
        }
        finally
        {
            // CanPlay reflects whether the client files exist after the download, whether it
            // succeeded, failed or was cancelled.
            IsPatching = false;
            CanPlay = _launcherService.CheckClientFiles(out _);
        }

        // Reached only after a download that did not throw. The normal manifest pass then patches
        // the fresh files and may also update the launcher itself.
        await UpdateAsync();
    }

    public async Task PlayAsync()
    {
        // Checked first so a running game gets a message box instead of a patch attempt.
        if (PatchService.IsGameRunning(_configService.ClientDirectory))
        {
            StatusMessage = "El juego ya se encuentra en ejecución.";
            System.Windows.MessageBox.Show(
                "El juego ya se encuentra abierto en segundo plano.",
                "Soldevia MU",
                System.Windows.MessageBoxButton.OK,
                System.Windows.MessageBoxImage.Information);
            return;
        }

        // forPlay limits the manifest fetch to three seconds and changes the message shown when
        // the game is running.
        var outcome = await UpdateAsync(forPlay: true);
        if (outcome == UpdateOutcome.Ready)
        {
            // Launching touches MainWindow and message boxes, so it is marshalled to the UI
            // thread; PlayAsync can run on a pool thread when started from the startup task.
            System.Windows.Application.Current.Dispatcher.Invoke(ExecutePlay);
        }
        // NotReady: la verificación/descarga no pudo completarse; no lanzar un
        // cliente incompleto. Restarting: el launcher se reinicia tras actualizarse.
    }

    /// <summary>Archivo .zip con el cliente completo (lo descarga el WebApi).</summary>
    private string DownloadZipUrl
    {
        get
        {
            // A configured download URL wins. Otherwise WebApiUrl is used with its trailing
            // slashes trimmed, so a base that ends in a slash does not produce a double slash
            // before the fixed path.
            if (!string.IsNullOrWhiteSpace(_config.ClientDownloadUrl))
            {
                return _config.ClientDownloadUrl;
            }
            return _config.WebApiUrl.TrimEnd('/') + "/api/descarga/zip";
        }
    }

    // -------------------------------------------------------------------
    // Barras de progreso
    //
    // PatchService reporta el progreso con Progress<T>; los valores se aplican
    // en el hilo de UI a través del Dispatcher. Se comparte para que
    // reparar/verificar/jugar usen el mismo mecanismo.
    // -------------------------------------------------------------------
    private Progress<PatchProgress> CreateProgress()
    {
        // Each report sets all four properties in one BeginInvoke on the UI thread. Without a
        // current Application they are set directly on the thread that delivers the report.
        return new Progress<PatchProgress>(p =>
        {
            if (System.Windows.Application.Current?.Dispatcher != null)
            {
                System.Windows.Application.Current.Dispatcher.BeginInvoke(new Action(() =>
                {
                    DownloadProgress = p.DownloadPercentage;
                    MatchProgress = p.MatchPercentage;
                    PatchProgress = p.Percentage;
                    StatusMessage = p.StatusText;
                }));
            }
            else
            {
                DownloadProgress = p.DownloadPercentage;
                MatchProgress = p.MatchPercentage;
                PatchProgress = p.Percentage;
                StatusMessage = p.StatusText;
            }
        });
    }

    /// <summary>Resultado de la verificación del cliente antes de entrar al juego.</summary>
    private enum UpdateOutcome
    {
        /// <summary>Cliente verificado/listo: se puede lanzar el juego.</summary>
        Ready,
        /// <summary>El juego no está listo y NO se debe entrar: no se completó la carpeta
        /// Data/ del cliente o quedó un archivo crítico faltante.</summary>
        NotReady,
        /// <summary>El launcher se está reiniciando para aplicar una actualización propia.</summary>
        Restarting,
    }

    /// <summary>
    /// Verifica y, si hace falta, actualiza el cliente. Puede retornar Restarting si
    /// el propio launcher se actualiza y se relanza.
    ///
    /// Si el servidor de actualizaciones no se alcanza pero los archivos del cliente
    /// están completos, se permite jugar igual con los archivos locales.
    /// </summary>
    private async Task<UpdateOutcome> UpdateAsync(bool forPlay = false)
    {
        // Repair and UpdateAsync share this token source. A new verify or play therefore cancels a
        // run still in progress, and that run returns NotReady.
        _patchCts?.Cancel();
        _patchCts = new CancellationTokenSource();
        var ct = _patchCts.Token;

        IsPatching = true;
        // Progress and buttons are reset before any network call. The finally block always
        // re-enables play, whatever the outcome.
        CanPlay = false;
        DownloadProgress = 0;
        MatchProgress = 0;
        PatchProgress = 0;
        StatusMessage = "Conectando al servidor oficial...";

        var progress = CreateProgress();

        try
        {
            // ----------------------------------------------------------------
            // Sin la carpeta Data/ el cliente no tiene assets que cargar: se
            // descarga el cliente completo y, si la carpeta sigue sin existir
            // tras eso, NO se reporta como listo.
            // ----------------------------------------------------------------
            if (!_launcherService.HasClientDataDirectory())
            {
                StatusMessage = "Descargando archivos base del cliente oficial...";
                // Without a Data directory the full archive is downloaded first. Success needs
                // both the returned flag and the directory to exist afterwards.
                var dataInstalled = await _patchService.DownloadAndExtractClientAsync(
                    DownloadZipUrl,
                    _configService.BaseDirectory,
                    progress,
                    ct);
                if (!dataInstalled || !_launcherService.HasClientDataDirectory())
                {
                    StatusMessage = "No se pudo completar la instalación de la carpeta Data/ del cliente.";
                    return UpdateOutcome.NotReady;
                }
            }

            // Al jugar se usa un timeout bajo (3s) para no enganchar el botón si el
            // HTTP se cuelga; el fallback offline de abajo decide el resultado.
            var manifest = await _patchService.FetchManifestAsync(
                _config.PatchManifestUrl,
                forPlay ? TimeSpan.FromSeconds(3) : null);

            // When no manifest is available, the local files decide the outcome. A complete client
            // is Ready with full bars; otherwise the result is NotReady and the message names the
            // first missing file reported.
            if (manifest == null)
            {
                if (_launcherService.CheckClientFiles(out var missingFile))
                {
                    // Los archivos del cliente están completos: dejar jugar sin actualización.
                    DownloadProgress = 100;
                    MatchProgress = 100;
                    PatchProgress = 100;
                    StatusMessage = "Sin conexión con el servidor de actualizaciones: se usan los archivos locales.";
                    return UpdateOutcome.Ready;
                }

                StatusMessage = $"Atención: falta el archivo {missingFile}";
                return UpdateOutcome.NotReady;
            }

            // Auto-actualización del launcher. Si hay una versión nueva del
            // launcher, lo baja, se reemplaza y se relanza -> fin.
            if (!_skipSelfUpdate && await TrySelfUpdateAsync(manifest, forPlay))
            {
                // True only after the launcher has started its replacement and requested shutdown,
                // so no client patching follows.
                return UpdateOutcome.Restarting;
            }

            // Verification runs through Task.Run with the same token, so cancellation can stop it
            // before it starts as well as during the patch.
            var result = await Task.Run(() => _patchService.VerifyAndPatchAsync(
                _configService.ClientDirectory, manifest, progress, ct), ct);

            switch (result.Status)
            {
                case PatchStatus.UpToDate:
                case PatchStatus.Updated:
                    // Even when patching reports success, the required client files are checked
                    // again before Ready is returned.
                    if (!_launcherService.CheckClientFiles(out var missing))
                    {
                        StatusMessage = $"Atención: falta el archivo {missing}";
                        return UpdateOutcome.NotReady;
                    }
                    return UpdateOutcome.Ready;
                case PatchStatus.GameRunning:
                    // During play the message tells the user to close the game. Otherwise the
                    // service's own error is preferred when it has one.
                    StatusMessage = forPlay
                        ? "El juego ya está abierto. Cerralo para actualizar y volvé a entrar."
                        : (result.Error ?? "Cerrá el juego para poder actualizar.");
                    return UpdateOutcome.NotReady;
                // Every other status ends as NotReady, with the service's error text in the
                // message.
                default:
                    StatusMessage = $"No se pudo actualizar el cliente: {result.Error}";
                    return UpdateOutcome.NotReady;
            }
        }
        catch (OperationCanceledException)
        {
            // Cancellation from ExecuteCancelPatch, or from a newer run, clears the bars so no
            // partial progress is shown.
            StatusMessage = "Descarga detenida por el usuario.";
            DownloadProgress = 0;
            MatchProgress = 0;
            PatchProgress = 0;
            return UpdateOutcome.NotReady;
        }
        catch (Exception ex)
        {
            StatusMessage = $"Aviso de verificación: {ex.Message}";
            return UpdateOutcome.NotReady;
        }
        finally
        {
            IsPatching = false;
            // CanPlay is set to true even after a failure, so the user can retry play, which runs
            // UpdateAsync again.
            CanPlay = true;
        }
    }

    /// <summary>
    /// Si hay una versión nueva del launcher: descarga, escribe el script de
    /// reemplazo y reinicia el launcher (con el flag --updated). Devuelve true
    /// cuando el launcher debe cerrarse para que se relance nuevo.
    /// </summary>
    private async Task<bool> TrySelfUpdateAsync(PatchManifest manifest, bool forPlay)
    {
        // Any exception counts as "no update": it is logged to the console and UpdateAsync goes on
        // with the client patch.
        try
        {
            if (!await SelfUpdateService.IsUpdateAvailableAsync(manifest))
            {
                return false;
            }

            StatusMessage = "Nueva versión del launcher detectada. Descargando...";
            DownloadProgress = 0;
            // Only a download bar applies here, so the match bar is shown as full.
            MatchProgress = 100;

            // This progress changes only the download bar and the message, leaving the patch bars
            // as they are.
            var progress = new Progress<PatchProgress>(p =>
            {
                if (System.Windows.Application.Current?.Dispatcher != null)
                {
                    System.Windows.Application.Current.Dispatcher.BeginInvoke(new Action(() =>
                    {
                        DownloadProgress = p.DownloadPercentage;
                        StatusMessage = p.StatusText;
                    }));
                }
                else
                {
                    DownloadProgress = p.DownloadPercentage;
                    StatusMessage = p.StatusText;
                }
            });

            var staged = await SelfUpdateService.DownloadAsync(manifest, progress);
            // exePath is filled as an out value from this call. Its bool result is not used.
            SelfUpdateService.CanSelfUpdate(out var exePath);

            StatusMessage = "Launcher actualizado. Reiniciando para aplicar cambios visuales...";
            DownloadProgress = 100;
            // Leaves the final message on screen for half a second before the replacement starts
            // and the application shuts down.
            await Task.Delay(500);

            // El relanzado lleva --updated para no volver a autoactualizarse.
            // Hands off to the replacement step before shutting down; returning true tells
            // UpdateAsync to stop.
            SelfUpdateService.ApplyAndRestart(staged, exePath, SelfUpdateService.UpdatedArgument);
            // Shutdown runs through the dispatcher because this method may continue on a non-UI
            // thread after its awaits.
            System.Windows.Application.Current?.Dispatcher.Invoke(() =>
            {
                System.Windows.Application.Current.Shutdown();
            });
            return true;
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[MainViewModel] Autoactualización del launcher fallida: {ex.Message}");
            return false;
        }
    }

    public void ExecutePlay()
    {
        // Checked again here because ExecutePlay is public and can be called without going through
        // PlayAsync.
        if (PatchService.IsGameRunning(_configService.ClientDirectory))
        {
            StatusMessage = "El juego ya se encuentra en ejecución.";
            System.Windows.MessageBox.Show(
                "El juego ya se encuentra abierto en segundo plano.",
                "Soldevia MU",
                System.Windows.MessageBoxButton.OK,
                System.Windows.MessageBoxImage.Information);
            return;
        }

        // Settings are written to disk before launch, so the client starts with the current
        // graphics options.
        ExecuteSaveSettings();
        StatusMessage = "Iniciando cliente de Soldevia MU...";

        // A null process means the launch failed. failReason then carries the text shown, and a
        // generic message is used when it is null.
        var process = _launcherService.LaunchGame(_config.ServerHost, _config.ConnectServerPort, out var failReason);
        if (process != null)
        {
            StatusMessage = "¡Juego iniciado! Buen viaje por el continente de MU.";

            // Minimizes only when MinimizeOnLaunch is set and a main window exists.
            if (_config.MinimizeOnLaunch && System.Windows.Application.Current?.MainWindow != null)
            {
                System.Windows.Application.Current.MainWindow.WindowState = WindowState.Minimized;
            }
        }
        else
        {
            StatusMessage = failReason ?? "No se pudo iniciar el cliente.";
            System.Windows.MessageBox.Show(
                failReason ?? "Error al abrir el cliente",
                "Soldevia MU Launcher",
                System.Windows.MessageBoxButton.OK,
                System.Windows.MessageBoxImage.Warning);
        }
    }

    // Evita abrir la misma URL varias veces si se clickea rápido un botón.
    private static DateTime _lastUrlOpenTime = DateTime.MinValue;
    /// <summary>
    /// These fields are static, so the repeat-click guard is shared by every caller of OpenUrl.
    /// </summary>
    private static string _lastUrlOpened = string.Empty;

    /// <summary>
    /// Opens only absolute http or https URLs; anything else, or text that does not parse, is
    /// ignored without a message. The same AbsoluteUri, compared ignoring case, within 1200 ms of
    /// the last open is skipped. For example, a click at 0 ms opens, a second at 800 ms is dropped,
    /// and a third at 1500 ms opens again. Each click that gets through resets the timer.
    /// </summary>
    public static void OpenUrl(string url)
    {
        if (string.IsNullOrWhiteSpace(url)) return;
        Uri parsed;
        try { parsed = new Uri(url, UriKind.Absolute); } catch { return; }
        if (parsed.Scheme != Uri.UriSchemeHttp && parsed.Scheme != Uri.UriSchemeHttps) return;

        var now = DateTime.UtcNow;
        if (string.Equals(parsed.AbsoluteUri, _lastUrlOpened, StringComparison.OrdinalIgnoreCase)
            && (now - _lastUrlOpenTime).TotalMilliseconds < 1200)
        {
            return;
        }
        _lastUrlOpened = parsed.AbsoluteUri;
        _lastUrlOpenTime = now;

        try
        {
            // The shell opens the URL with the default handler. If that throws, rundll32 with
            // FileProtocolHandler is tried, and only when both fail is a warning box shown.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
            {
                FileName = parsed.AbsoluteUri,
                UseShellExecute = true,
            });
        }
        catch
        {
            try
            {
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
                {
                    FileName = "rundll32.exe",
                    Arguments = "url.dll,FileProtocolHandler \"" + parsed.AbsoluteUri + "\"",
                    UseShellExecute = false,
                });
            }
            catch (Exception ex)
            {
                System.Windows.MessageBox.Show(
                    "No se pudo abrir el enlace:\n" + parsed.AbsoluteUri + "\n\nError: " + ex.Message,
                    "Soldevia MU",
                    System.Windows.MessageBoxButton.OK,
                    System.Windows.MessageBoxImage.Warning);
            }
        }
    }

    /// <summary>
    /// Off the UI thread the event is posted with BeginInvoke. Handlers therefore run later and
    /// read whatever the field holds by then. On the UI thread, or with no Application, the event
    /// is raised at once.
    /// </summary>
    protected void OnPropertyChanged([CallerMemberName] string? propertyName = null)
    {
        if (System.Windows.Application.Current != null &&
            !System.Windows.Application.Current.Dispatcher.CheckAccess())
        {
            System.Windows.Application.Current.Dispatcher.BeginInvoke(() =>
            {
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
            });
        }
        else
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }

    /// <summary>
    /// Returns false and raises nothing when the values are equal by the default comparer. The
    /// setters rely on this to avoid needless saves.
    /// </summary>
    protected bool SetField<T>(ref T field, T value, [CallerMemberName] string? propertyName = null)
    {
        if (EqualityComparer<T>.Default.Equals(field, value)) return false;
        field = value;
        OnPropertyChanged(propertyName);
        return true;
    }
}
