/*
 * View model for a game launcher's main window. The constructor shows cached servers and the saved
 * language at once, then starts InitializeServersAsync to refresh the server list from the
 * network, apply a launcher self-update if needed, and run a critical-file check. IsBusy and
 * CurrentState are shared by every operation: they gate the Play and Full Check commands and
 * CanPlay. The critical-file checks started by startup, server changes and cancellation wait for
 * IsBusy to clear before running. Play starts the server's executable only when the state is
 * Ready.
 */
using System;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using VelnoVel.Launcher.Models;
using VelnoVel.Launcher.Services;
using VelnoVel.Launcher.Views;

namespace VelnoVel.Launcher.ViewModels
{
    public partial class MainViewModel : ObservableObject
    {
        private readonly SettingsService _settingsService;
        private readonly UpdateService _updateService;
        private readonly LocalizationService _localizationService;
        /// <summary>
        /// Exists only while PerformFullCheckAsync runs and is null otherwise, so CancelFullCheck
        /// has something to cancel only during a full check.
        /// </summary>
        private CancellationTokenSource? _cancellationTokenSource;

        [ObservableProperty]
        private ObservableCollection<ServerInfo> _servers;

        /// <summary>
        /// Setting this through the property also runs OnSelectedServerChanged, which saves the
        /// choice and schedules a critical-file check.
        /// </summary>
        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(WebViewUrl))]
        private ServerInfo? _selectedServer;

        [ObservableProperty]
        private ObservableCollection<LanguageItem> _availableLanguages;

        [ObservableProperty]
        private LanguageItem _selectedLanguage;

        [ObservableProperty]
        private string _statusMessage = "Ready";

        [ObservableProperty]
        private int _overallProgress;

        [ObservableProperty]
        private int _fileProgress;

        /// <summary>
        /// Set to true by both check methods for their whole run; changes re-query CanExecute on
        /// both commands and refresh CanPlay.
        /// </summary>
        [ObservableProperty]
        [NotifyCanExecuteChangedFor(nameof(PlayCommand))]
        [NotifyCanExecuteChangedFor(nameof(FullCheckCommand))]
        [NotifyPropertyChangedFor(nameof(CanPlay))]
        private bool _isBusy;

        /// <summary>
        /// Only AutoCheckCriticalFilesAsync and PerformFullCheckAsync set Ready, so Play stays
        /// disabled until a check passes.
        /// </summary>
        [ObservableProperty]
        [NotifyCanExecuteChangedFor(nameof(PlayCommand))]
        [NotifyCanExecuteChangedFor(nameof(FullCheckCommand))]
        [NotifyPropertyChangedFor(nameof(CanPlay))]
        private LauncherState _currentState;

        // Web content URL of the selected server, with the current language appended
        public string WebViewUrl
        {
            get
            {
                if (SelectedServer?.WebUrl == null)
                    return "about:blank";

                var baseUrl = SelectedServer.WebUrl;
                // Appends the language as an extra query parameter when one exists, for example
                // "/news?id=3" with code "de" gives "/news?id=3&lang=de", while "/news" gives
                // "/news?lang=de".
                var separator = baseUrl.Contains("?") ? "&" : "?";
                return $"{baseUrl}{separator}lang={SelectedLanguage?.Code ?? "en"}";
            }
        }

        /// <summary>
        /// Same test as CanExecutePlay; it is refreshed by the NotifyPropertyChangedFor attributes
        /// on IsBusy and CurrentState.
        /// </summary>
        public bool CanPlay => CurrentState == LauncherState.Ready && !IsBusy;

        /// <summary>
        /// These labels are read from the service on each access and raise no change events of
        /// their own, so RefreshLocalizedTexts must announce them after a language load.
        /// </summary>
        public string SettingsText => _localizationService["settings"];
        public string PlayText => _localizationService["play"];
        public string FullCheckText => _localizationService["check"];
        public string DownloadRepairText => _localizationService["downloadRepair"];
        public string OverallText => _localizationService["overall"];
        public string FileText => _localizationService["file"];
        public string SelectServerText => _localizationService["selectServer"];

        public MainViewModel()
        {
            _settingsService = new SettingsService();
            _updateService = new UpdateService();
            _localizationService = new LocalizationService();

            // The update service reports status and progress through these events, and the
            // handlers copy the values into bound properties.
            _updateService.StatusChanged += (_, status) => StatusMessage = status;
            _updateService.ProgressChanged += (_, progress) =>
            {
                OverallProgress = progress.Overall;
                FileProgress = progress.File;
            };

            Servers = new ObservableCollection<ServerInfo>();
            AvailableLanguages = new ObservableCollection<LanguageItem>(
                LocalizationService.SupportedLanguages.Select(l => new LanguageItem { Code = l.Code, DisplayCode = l.DisplayCode, Name = l.Name })
            );

            // A missing saved language falls back to "en". If the saved code is not in the list,
            // the first language is selected instead. Setting SelectedLanguage runs
            // OnSelectedLanguageChanged, which loads that language again and saves it.
            // AvailableLanguages[0] throws if no languages are supported.
            var savedLang = _settingsService.Preferences.Language ?? "en";
            _localizationService.LoadLanguage(savedLang);
            SelectedLanguage = AvailableLanguages.FirstOrDefault(l => l.Code == savedLang) ?? AvailableLanguages[0];

            // Load cached servers first for instant display
            if (_settingsService.LoadServersFromCacheSync() && _settingsService.Servers.Count > 0)
            {
                Servers = new ObservableCollection<ServerInfo>(_settingsService.Servers);
                var serverToSelect = _settingsService.GetLastOrFirstServer();
                if (serverToSelect != null)
                {
                    // Writes the backing field rather than the property so OnSelectedServerChanged
                    // does not run here. This means no preference save and no extra check; the
                    // change notifications are raised by hand instead.
                    _selectedServer = serverToSelect;
                    OnPropertyChanged(nameof(SelectedServer));
                    OnPropertyChanged(nameof(WebViewUrl));
                }
                // Reached only when a non-empty cache loaded, so with no cache the status stays
                // "Ready" until the network result arrives.
                StatusMessage = _localizationService["ready"];
            }

            // Then load from network in background
            _ = InitializeServersAsync();
        }

        /// <summary>
        /// Runs on the caller's context, so each await resumes where the constructor started it.
        /// Its task is discarded, so the constructor never waits for it.
        /// </summary>
        private async Task InitializeServersAsync()
        {
            // Small delay to let UI render first
            await Task.Delay(100);

            var loadResult = await _settingsService.LoadServersAsync();

            // On success the list is replaced, but a selection whose Id still exists is kept, even
            // though it may be the object from the cached list.
            if (loadResult == SettingsService.LoadServersResult.Success && _settingsService.Servers.Count > 0)
            {
                // Update with fresh data from server
                Servers = new ObservableCollection<ServerInfo>(_settingsService.Servers);

                // Select server only if not already selected or newly loaded
                if (SelectedServer == null || !Servers.Any(s => s.Id == SelectedServer.Id))
                {
                    var serverToSelect = _settingsService.GetLastOrFirstServer();
                    if (serverToSelect != null)
                    {
                        // Going through the property schedules a second critical-file check in
                        // addition to the one at the end of this method. Both wait for IsBusy, so
                        // they run one after the other.
                        SelectedServer = serverToSelect;
                    }
                }

                // Check for launcher self-update
                var selfUpdateInfo = _settingsService.LauncherUpdate;
                // A self-update is considered only when the manifest supplies a non-empty hash.
                if (selfUpdateInfo != null && !string.IsNullOrEmpty(selfUpdateInfo.Hash))
                {
                    StatusMessage = _localizationService["selfUpdateChecking"];
                    var needsRestart = await _updateService.CheckSelfUpdateAsync(selfUpdateInfo);
                    if (needsRestart)
                    {
                        // Show message and restart
                        StatusMessage = _localizationService["selfUpdateRestarting"];
                        OverallProgress = 100;
                        // Holds the restart message on screen with progress at 100 before the
                        // application exits.
                        await Task.Delay(2000); // Give user time to see message

                        // Apply update and restart
                        UpdateService.ApplySelfUpdate();
                        // Shutdown goes through the dispatcher, and the return skips the
                        // critical-file check below.
                        System.Windows.Application.Current.Dispatcher.Invoke(() =>
                        {
                            System.Windows.Application.Current.Shutdown();
                        });
                        return; // Don't continue if restarting
                    }
                }

                StatusMessage = _localizationService["ready"];
            }
            else if (loadResult == SettingsService.LoadServersResult.FromCache)
            {
                // Offline mode - use cached data
                if (Servers.Count == 0)
                {
                    // A cache already shown by the constructor is left as is; the list is filled
                    // here only when the constructor found nothing.
                    Servers = new ObservableCollection<ServerInfo>(_settingsService.Servers);
                    var cachedServer = _settingsService.GetLastOrFirstServer();
                    if (cachedServer != null)
                    {
                        SelectedServer = cachedServer;
                    }
                }
                StatusMessage = _localizationService["offlineMode"];
            }
            else if (Servers.Count == 0)
            {
                // This message appears only when loading failed and no cached list is on screen,
                // so a visible cache keeps its earlier status.
                StatusMessage = _localizationService["errorLoadingServers"];
            }

            // Auto-verify critical files after servers are loaded, once no other check or
            // download is running
            if (SelectedServer != null)
            {
                while (IsBusy) await Task.Delay(500);
                // Polls every 500 ms until no check or full update is running.
                await AutoCheckCriticalFilesAsync();
            }
        }

        [RelayCommand]
        private void SelectServer(ServerInfo server)
        {
            SelectedServer = server;
        }

        /// <summary>
        /// CanExecutePlay is re-queried through the NotifyCanExecuteChangedFor attributes on IsBusy
        /// and CurrentState.
        /// </summary>
        [RelayCommand(CanExecute = nameof(CanExecutePlay))]
        private void Play()
        {
            LaunchGame();
        }

        private bool CanExecutePlay() => CurrentState == LauncherState.Ready && !IsBusy;

        /// <summary>
        /// AllowConcurrentExecutions keeps the command enabled while its own task runs. A second
        /// press then reaches the Updating branch below and cancels instead of being blocked.
        /// </summary>
        [RelayCommand(CanExecute = nameof(CanExecuteFullCheck), AllowConcurrentExecutions = true)]
        private async Task FullCheckAsync()
        {
            // Toggle: if currently updating, cancel the operation
            if (CurrentState == LauncherState.Updating)
            {
                CancelFullCheck();
                return;
            }

            // Show reliability warning before starting full check
            var result = System.Windows.MessageBox.Show(
                _localizationService["fullCheckWarningMessage"],
                _localizationService["fullCheckWarningTitle"],
                MessageBoxButton.YesNo,
                MessageBoxImage.Warning);

            if (result != MessageBoxResult.Yes)
                return;

            await PerformFullCheckAsync();
        }

        /// <summary>
        /// While busy, the command is enabled only in the Updating state, where it acts as a cancel
        /// button. It stays disabled during a critical-file check.
        /// </summary>
        private bool CanExecuteFullCheck() => SelectedServer != null && (!IsBusy || CurrentState == LauncherState.Updating);

        [RelayCommand]
        private void OpenSettings()
        {
            // The dialog receives the current install path, and the path is stored only when the
            // dialog returns true and reports it was saved.
            var settingsWindow = new SettingsWindow(_settingsService.Preferences.InstallPath, _localizationService)
            {
                Owner = System.Windows.Application.Current.MainWindow
            };

            if (settingsWindow.ShowDialog() == true && settingsWindow.WasSaved)
            {
                _settingsService.Preferences.InstallPath = settingsWindow.InstallPath;
                // The save is not awaited, so a failure there does not reach this method.
                _ = _settingsService.SavePreferencesAsync();
                StatusMessage = _localizationService["ready"];
            }
        }

        /// <summary>
        /// Runs after SelectedServer changes through its property; a null selection is ignored.
        /// </summary>
        partial void OnSelectedServerChanged(ServerInfo? value)
        {
            if (value != null)
            {
                _settingsService.Preferences.LastServerId = value.Id;
                _ = _settingsService.SavePreferencesAsync();
                OnPropertyChanged(nameof(WebViewUrl));

                // Auto-check critical files when server changes
                _ = Task.Run(async () =>
                {
                    // The delay and the dispatcher hop move the check back onto the UI thread,
                    // where the IsBusy wait and the property updates happen.
                    await Task.Delay(500); // Small delay to let UI update
                    // The check runs on the UI thread because it sets bound properties. Awaiting
                    // InvokeAsync with an async lambda only waits until the lambda reaches its
                    // first await, not until the whole check finishes. It waits for a running
                    // check or download to end, so the two never overlap.
                    await System.Windows.Application.Current.Dispatcher.InvokeAsync(async () =>
                    {
                        while (IsBusy) await Task.Delay(500);
                        await AutoCheckCriticalFilesAsync();
                    });
                });
            }
        }

        /// <summary>
        /// Switches the service's strings first and then refreshes every label, the saved
        /// preference and the web URL, which embeds the code.
        /// </summary>
        partial void OnSelectedLanguageChanged(LanguageItem value)
        {
            if (value == null) return;

            _localizationService.LoadLanguage(value.Code);
            _settingsService.Preferences.Language = value.Code;
            _ = _settingsService.SavePreferencesAsync();
            RefreshLocalizedTexts();
            OnPropertyChanged(nameof(WebViewUrl));
        }

        private void RefreshLocalizedTexts()
        {
            OnPropertyChanged(nameof(SettingsText));
            OnPropertyChanged(nameof(PlayText));
            OnPropertyChanged(nameof(FullCheckText));
            OnPropertyChanged(nameof(DownloadRepairText));
            OnPropertyChanged(nameof(OverallText));
            OnPropertyChanged(nameof(FileText));
            OnPropertyChanged(nameof(SelectServerText));
        }

        /// <summary>
        /// Only checks critical files on startup/server change.
        /// For full folder verification, user must click "Download / Repair" button.
        /// </summary>
        private async Task AutoCheckCriticalFilesAsync()
        {
            // Results map to states as follows: no manifest gives CriticalFailed, a missing
            // install folder gives NotInstalled, any critical file to update gives CriticalFailed,
            // and otherwise the state is Ready. Any exception also gives CriticalFailed.
            if (SelectedServer == null) return;

            // IsBusy is set before the first await, so on the UI thread a waiting caller cannot
            // start a second check in between.
            IsBusy = true;
            CurrentState = LauncherState.Checking;
            StatusMessage = _localizationService.GetString("checkingCriticalFiles", SelectedServer.Name);
            OverallProgress = 0;
            FileProgress = 0;

            try
            {
                // Get files manifest to find critical files
                StatusMessage = _localizationService["downloadingFilesXml"];
                var filesData = await _updateService.GetFilesDataAsync(SelectedServer.FilesXmlUrl);

                if (filesData == null)
                {
                    StatusMessage = _localizationService.GetString("cannotConnectServer", SelectedServer.Name);
                    CurrentState = LauncherState.CriticalFailed;
                    return;
                }

                // Check install path and critical files
                var installPath = _settingsService.GetServerInstallPath(SelectedServer);
                StatusMessage = _localizationService.GetString("checkingInstallFolder", installPath);

                if (!Directory.Exists(installPath))
                {
                    StatusMessage = _localizationService.GetString("gameNotInstalledAt", installPath);
                    CurrentState = LauncherState.NotInstalled;
                    return;
                }

                // Verify only critical files
                var criticalFilesCount = filesData.Files.Count(f => f.Critical);
                StatusMessage = _localizationService.GetString("verifyingCriticalFiles", criticalFilesCount);
                var filesToUpdate = await _updateService.GetCriticalFilesToUpdateAsync(filesData, installPath);

                if (filesToUpdate.Count > 0)
                {
                    // Critical files missing or outdated - user needs to repair
                    StatusMessage = _localizationService.GetString("criticalFilesNeedRepair", filesToUpdate.Count);
                    CurrentState = LauncherState.CriticalFailed;
                }
                else
                {
                    StatusMessage = _localizationService["allCriticalFilesOk"];
                    CurrentState = LauncherState.Ready;
                }
            }
            catch (Exception ex)
            {
                StatusMessage = _localizationService.GetString("checkFailed", ex.Message);
                CurrentState = LauncherState.CriticalFailed;
            }
            finally
            {
                // Runs on the early returns too, so IsBusy is cleared and progress shows 100
                // whether the check passed or failed.
                IsBusy = false;
                OverallProgress = 100;
            }
        }

        /// <summary>
        /// Full check of ALL files. Only called when user clicks "Download / Repair".
        /// </summary>
        private async Task PerformFullCheckAsync()
        {
            if (SelectedServer == null) return;
            // The run keeps the server it started with, even if another is selected meanwhile.
            var server = SelectedServer;

            IsBusy = true;
            CurrentState = LauncherState.Updating;
            // A fresh source is created for each run; the finally block disposes it and clears the
            // field.
            _cancellationTokenSource = new CancellationTokenSource();

            try
            {
                StatusMessage = _localizationService["downloadingManifest"];
                var filesData = await _updateService.GetFilesDataAsync(server.FilesXmlUrl);

                if (filesData == null)
                {
                    StatusMessage = _localizationService["connectionFailed"];
                    CurrentState = LauncherState.CriticalFailed;
                    return;
                }

                var installPath = _settingsService.GetServerInstallPath(server);
                // Creates the folder if it is missing, so unlike the critical check a full check
                // can install into an empty location.
                Directory.CreateDirectory(installPath);

                var success = await _updateService.FullCheckAndUpdateAsync(
                    filesData,
                    installPath,
                    _cancellationTokenSource.Token
                );

                if (success)
                {
                    StatusMessage = _localizationService["allFilesVerified"];
                    CurrentState = LauncherState.Ready;
                }
                else
                {
                    StatusMessage = _localizationService["fullCheckFailed"];
                    CurrentState = LauncherState.CriticalFailed;
                }
            }
            catch (OperationCanceledException)
            {
                // The critical-file check runs while IsBusy is still true from this method. It
                // overwrites this message and sets CurrentState from its own result. It uses the
                // current SelectedServer, not the captured one.
                StatusMessage = _localizationService["operationCancelled"];
                // Re-check critical files state after cancellation
                await AutoCheckCriticalFilesAsync();
            }
            catch (Exception ex)
            {
                StatusMessage = _localizationService.GetString("errorOccurred", ex.Message);
                CurrentState = LauncherState.CriticalFailed;
            }
            finally
            {
                // Cleared again after a cancellation, because the nested check already reset it in
                // its own finally.
                IsBusy = false;
                _cancellationTokenSource?.Dispose();
                _cancellationTokenSource = null;
            }
        }

        private void CancelFullCheck()
        {
            // With no full check running the source is null, and only the status text changes.
            _cancellationTokenSource?.Cancel();
            StatusMessage = _localizationService["cancelling"];
        }

        private void LaunchGame()
        {
            if (SelectedServer == null) return;

            var installPath = _settingsService.GetServerInstallPath(SelectedServer);
            // Forward slashes are converted, so an Executable of "bin/game.exe" becomes
            // "bin\game.exe" under the install path.
            var exePath = Path.Combine(installPath, SelectedServer.Executable.Replace("/", "\\"));

            if (File.Exists(exePath))
            {
                // The working directory is the executable's own folder, so paths relative to the
                // game resolve there.
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
                {
                    FileName = exePath,
                    WorkingDirectory = Path.GetDirectoryName(exePath),
                    UseShellExecute = true
                });
                StatusMessage = _localizationService["gameLaunched"];
            }
            else
            {
                StatusMessage = _localizationService["executableNotFound"];
                // Moving to CriticalFailed disables Play until a later check sets Ready again.
                CurrentState = LauncherState.CriticalFailed;
            }
        }

    }
}
