/*
 * Serializes the launcher's long-running operations and reports their progress to the UI through
 * events. Operations such as startup, manifest refresh, client verification, patch apply, full
 * package download, incremental update, launcher self-update, game start and moving the install
 * folder all pass through RunExclusiveAsync. That method holds a static one-slot semaphore plus a
 * cross-process lock named after the operation. Quick actions like switching servers or
 * downgrading use a non-blocking Wait(0) instead and refuse while any operation holds the gate.
 * Shared state lives in the static CoreGlobals and ServerRegistry, and the constructor installs
 * the settings object into CoreGlobals.Settings, which most members read back. Other components
 * call the internal Raise helpers to notify subscribers.
 */
using System;
using System.IO;
using System.Threading.Tasks;

namespace OmegaLauncher.Core
{
    /// <summary>
    /// In this file ReinstallClient and FullPackage are handled alike: the file check runs and the
    /// client is reported as not ready. Any other value lets verification or patching continue.
    /// </summary>
    public enum UpdateAction
    {
        Normal,
        Incremental,
        FullPackage,
        ReinstallClient,
        Blocked
    }

    public class LauncherCore
    {
        /// <summary>
        /// Being events, these can be raised only from inside this class, so other components go
        /// through the internal Raise helpers at the bottom. The helpers invoke subscribers on
        /// whatever thread calls them, which after the ConfigureAwait(false) awaits is often not
        /// the UI thread.
        /// </summary>
        public event EventHandler<StatusChangedEventArgs> StatusChanged;
        public event EventHandler<ProgressChangedEventArgs> CompleteProgressChanged;
        public event EventHandler<ProgressChangedEventArgs> CurrentProgressChanged;
        public event EventHandler<DownloadInfoChangedEventArgs> DownloadInfoChanged;
        public event EventHandler FilesReady;
        public event EventHandler UpdateBufferingRequired;
        public event EventHandler<CoreErrorEventArgs> ErrorOccurred;
        public event EventHandler<ClientVersionDetectedEventArgs> ClientVersionDetected;
        public event EventHandler<IncrementalUpdateProgressEventArgs> IncrementalUpdateProgress;
        public event EventHandler<string> IncrementalUpdateCompleted;
        public event EventHandler<string> IncrementalUpdateFailed;
        public event EventHandler<SaveUpdateVersionEventArgs> SaveUpdateVersionRequested;
        public event EventHandler<string> SaveClientVersionRequested;
        public event EventHandler<bool> ShowPlayRequested;
        public event EventHandler<bool> ShowUpdateRequested;
        public event EventHandler<bool> ShowStatusRequested;
        public event EventHandler<bool> ShowDownloadRequested;
        public event EventHandler<LauncherUpdateAvailableEventArgs> LauncherUpdateAvailable;
        public event EventHandler<ProgressChangedEventArgs> LauncherUpdateProgress;
        public event EventHandler<string> LauncherUpdateFailed;
        public event EventHandler<ServerChangedEventArgs> ServerChanged;
        public event EventHandler ServerListChanged;

        public int DetectedUpdateVersion { get; internal set; }
        /// <summary>
        /// Starts as "0" rather than null until something detected sets it through the internal
        /// setter.
        /// </summary>
        public string DetectedClientVersion { get; internal set; } = "0";
        /// <summary>
        /// Assigning this directly does not touch CoreGlobals.Settings; MarkClientVersionApplied
        /// and LoadPersistedClientVersion update both together.
        /// </summary>
        public string LocalClientVersion { get; set; }
        /// <summary>
        /// Set while a mandatory launcher release has been found and not yet cleared.
        /// StartGameAfterVerificationAsync checks it first and refuses to launch while it is true.
        /// </summary>
        public bool MandatoryLauncherUpdatePending { get; private set; }

        public LauncherSettings Settings => CoreGlobals.Settings;
        public ServerDefinition CurrentServer => ServerRegistry.Current;
        public System.Collections.ObjectModel.ReadOnlyCollection<ServerDefinition> AvailableServers => ServerRegistry.Available;
        public bool CanSwitchServer => ServerRegistry.CanSwitch;
        /// <summary>
        /// Static, so every LauncherCore instance shares one slot. SemaphoreSlim is not reentrant,
        /// so code already inside the gate must call the *InternalAsync methods rather than the
        /// public wrappers; a nested WaitAsync on the held slot would never complete.
        /// </summary>
        static readonly System.Threading.SemaphoreSlim UpdateGate = new System.Threading.SemaphoreSlim(1, 1);

        public LauncherCore(LauncherSettings settings)
        {
            if (settings == null)
                throw new ArgumentNullException("settings");

            CoreGlobals.ConfigurarHttps();
            CoreGlobals.MigrarPastaAntiga();
            CoreGlobals.Settings = settings;
            // A null stored version becomes an empty string, so later code never sees null here.
            LocalClientVersion = settings.LocalClientVersion ?? string.Empty;

            // A blank stored id skips selection and keeps whatever the registry already treats as
            // current.
            if (!string.IsNullOrWhiteSpace(settings.ServerId))
                ServerRegistry.Select(settings.ServerId);
            // Writes back the id the registry actually has current, or null when there is none, so
            // settings mirror the real selection.
            settings.ServerId = CurrentServer != null ? CurrentServer.Id : null;
            // Runs after selection so it reads the saved state from the chosen server's client
            // folder.
            LoadPersistedClientVersion();

            // Subscribed only after the initial Select, so a change raised during construction
            // never reaches OnRegistryCurrentChanged. That keeps its reset from wiping the
            // versions just loaded.
            ServerRegistry.CurrentChanged += OnRegistryCurrentChanged;
            ServerRegistry.ServersChanged += OnRegistryServersChanged;
        }

        /// <summary>
        /// Per-server saved state overrides the client version in settings. The update version only
        /// moves upward: with settings at 5, a saved 3 leaves 5 while a saved 7 gives 7. Returns
        /// without changes when there is no server, no saved state or a blank saved client version.
        /// </summary>
        private void LoadPersistedClientVersion()
        {
            if (CurrentServer == null)
                return;
            var state = UpdateState.Load(CurrentServer.ClientFolder);
            if (state == null || string.IsNullOrWhiteSpace(state.ClientVersion))
                return;

            LocalClientVersion = state.ClientVersion;
            CoreGlobals.Settings.LocalClientVersion = state.ClientVersion;
            if (state.UpdateVersion > CoreGlobals.Settings.LocalUpdateVersion)
                CoreGlobals.Settings.LocalUpdateVersion = state.UpdateVersion;
        }

        /// <summary>
        /// Unlike LoadPersistedClientVersion, this sets the update version unconditionally, so it
        /// can lower it. A null version is stored as an empty string.
        /// </summary>
        internal void MarkClientVersionApplied(string version, int updateVersion)
        {
            LocalClientVersion = version ?? string.Empty;
            CoreGlobals.Settings.LocalClientVersion = LocalClientVersion;
            CoreGlobals.Settings.LocalUpdateVersion = updateVersion;
        }

        /// <summary>
        /// The order matters. The reset clears the local versions to empty and 0, and only then is
        /// the new server's saved state loaded. Reversing the two calls would wipe the loaded
        /// versions. Subscribers to ServerChanged are told last, so they already see the cleared
        /// manifest and the new versions.
        /// </summary>
        private void OnRegistryCurrentChanged(object sender, ServerDefinition server)
        {
            CoreGlobals.Settings.ServerId = server != null ? server.Id : null;
            ResetManifestForServerChange();
            LoadPersistedClientVersion();
            var handler = ServerChanged;
            if (handler != null)
                handler(this, new ServerChangedEventArgs(server));
        }

        private void OnRegistryServersChanged(object sender, EventArgs e)
        {
            var handler = ServerListChanged;
            if (handler != null)
                handler(this, EventArgs.Empty);
        }

        /// <summary>
        /// Wait(0) returns at once instead of queuing. If any gated operation is running, the
        /// switch is refused with false rather than waiting for it to finish. The slot is released
        /// in finally even if Select throws.
        /// </summary>
        public bool SelectServer(string serverId)
        {
            if (!UpdateGate.Wait(0))
            {
                CoreDiagnostics.Log("Gate", "troca de servidor bloqueada durante update");
                return false;
            }
            try
            {
                return ServerRegistry.Select(serverId);
            }
            finally
            {
                UpdateGate.Release();
            }
        }

        /// <summary>
        /// Follows the same non-blocking rule as SelectServer. It returns null both when the gate
        /// is busy and when the registry itself returns null.
        /// </summary>
        public ServerDefinition SelectNextServer()
        {
            if (!UpdateGate.Wait(0))
            {
                CoreDiagnostics.Log("Gate", "rotacao de servidor bloqueada durante update");
                return null;
            }
            try
            {
                return ServerRegistry.SelectNext();
            }
            finally
            {
                UpdateGate.Release();
            }
        }

        /// <summary>
        /// Drops every trace of the previous server's manifest: validity and delta flags, file
        /// lists, pending summary, download URL, patch version and hash. It also clears the local
        /// client and update versions, so nothing planned for one server is applied to another.
        /// </summary>
        private void ResetManifestForServerChange()
        {
            CoreGlobals.ManifestValid = false;
            CoreGlobals.ManifestIsDelta = false;
            CoreGlobals.ManifestError = "servidor alterado; aguardando nova ListaPatch";
            CoreGlobals.Files.Clear();
            CoreGlobals.RemovedFiles.Clear();
            CoreGlobals.OldFiles.Clear();
            CoreGlobals.ClearPendingSummary();
            CoreGlobals.ClientDownloadUrl = string.Empty;
            CoreGlobals.PatchUpdateVersion = 0;
            CoreGlobals.PatchListHash = string.Empty;
            LocalClientVersion = string.Empty;
            CoreGlobals.Settings.LocalClientVersion = string.Empty;
            CoreGlobals.Settings.LocalUpdateVersion = 0;
        }

        public Task<bool> RefreshServersAsync()
        {
            return RunExclusiveAsync("refresh-servers", RefreshServersInternalAsync);
        }

        /// <summary>
        /// Returns false without a request when no list URL is configured. Any failure, such as a
        /// timeout after 15 seconds, an HTTP error or a throw from ApplyRemoteConfiguration, is
        /// written to the console and reported as false. Callers therefore cannot tell an unchanged
        /// list from an unreachable one.
        /// </summary>
        private async Task<bool> RefreshServersInternalAsync()
        {
            if (string.IsNullOrWhiteSpace(CoreGlobals.ServerListUrl))
                return false;
            try
            {
                using (var http = new System.Net.Http.HttpClient { Timeout = TimeSpan.FromSeconds(15) })
                {
                    http.DefaultRequestHeaders.TryAddWithoutValidation("User-Agent", "ZalveTecLauncher/2.0");
                    http.DefaultRequestHeaders.TryAddWithoutValidation("Accept", "application/json");
                    var json = await http.GetStringAsync(CoreGlobals.ServerListUrl).ConfigureAwait(false);
                    var changed = ServerRegistry.ApplyRemoteConfiguration(json);
                    // When the remote list changed the registry, the current id is saved again,
                    // since the applied configuration may have changed which server is current.
                    if (changed && CurrentServer != null)
                        CoreGlobals.Settings.ServerId = CurrentServer.Id;
                    return changed;
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("[LauncherCore] Lista remota de servidores indisponivel: " + ex.Message);
                return false;
            }
        }

        public Task StartAsync()
        {
            // Runs the network check under the "startup" operation name, so a second launcher
            // process holding that lock gets the "Launcher em uso" error.
            return RunExclusiveAsync("startup", () => Networking.CheckNetwork(this));
        }

        public async Task RefreshAsync()
        {
            await RunExclusiveAsync("refresh", RefreshInternalAsync).ConfigureAwait(false);
        }

        /// <summary>
        /// Empties the file lists and clears the delta flag before downloading, so the new list is
        /// built from empty collections. This method does not take the gate itself; it is reached
        /// through RefreshAsync or from code already inside the gate.
        /// </summary>
        private async Task RefreshInternalAsync()
        {
            CoreGlobals.Files.Clear();
            CoreGlobals.RemovedFiles.Clear();
            CoreGlobals.ManifestIsDelta = false;
            CoreGlobals.OldFiles.Clear();
            await ListDownloader.DownloadListAsync(this).ConfigureAwait(false);
        }

        public async Task<bool> EnsureClientReadyAsync()
        {
            return await RunExclusiveAsync("ensure-client", EnsureClientReadyInternalAsync).ConfigureAwait(false);
        }

        /// <summary>
        /// Internal and ungated so StartGameAfterVerificationAsync can call it while already
        /// holding the gate. It refreshes the manifest and plans an action. A reinstall or full
        /// package runs the file check and answers false. Otherwise the client counts as ready only
        /// if its executable exists and the strict file check passes. Any exception hides the play
        /// button, raises an error and returns false.
        /// </summary>
        internal async Task<bool> EnsureClientReadyInternalAsync()
        {
            try
            {
                await RefreshInternalAsync().ConfigureAwait(false);
                var action = FileChecker.Planejar(this);
                if (action == UpdateAction.ReinstallClient || action == UpdateAction.FullPackage)
                {
                    await FileChecker.CheckFiles(this).ConfigureAwait(false);
                    return false;
                }
                var ready = IsClientInstalled();
                if (ready)
                    ready = await FileChecker.EnsureFilesStrictAsync(this).ConfigureAwait(false);
                return ready;
            }
            catch (Exception ex)
            {
                RaiseShowPlay(false);
                RaiseErrorOccurred("Nao foi possivel verificar o cliente: " + ex.Message, "Erro");
                return false;
            }
        }

        public Task<bool> ApplyPendingUpdateAsync()
        {
            return RunExclusiveAsync("apply-update", ApplyPendingUpdateInternalAsync);
        }

        /// <summary>
        /// Follows the same plan step as EnsureClientReadyInternalAsync. A reinstall or full
        /// package result returns false after the file check, and every other result hands off to
        /// ApplyPendingAsync. Exceptions are turned into an error event and false.
        /// </summary>
        private async Task<bool> ApplyPendingUpdateInternalAsync()
        {
            try
            {
                await RefreshInternalAsync().ConfigureAwait(false);
                var action = FileChecker.Planejar(this);
                if (action == UpdateAction.ReinstallClient || action == UpdateAction.FullPackage)
                {
                    await FileChecker.CheckFiles(this).ConfigureAwait(false);
                    return false;
                }
                return await FileChecker.ApplyPendingAsync(this).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                RaiseShowPlay(false);
                RaiseErrorOccurred("Nao foi possivel aplicar a atualizacao: " + ex.Message, "Erro");
                return false;
            }
        }

        public int PendingFileCount { get { return CoreGlobals.PendingFileCount; } }
        public long PendingBytes { get { return CoreGlobals.PendingBytes; } }
        /// <summary>
        /// Formats the same two CoreGlobals counters exposed by PendingFileCount and PendingBytes.
        /// </summary>
        public string PendingSummary { get { return ProgressText.Pending(CoreGlobals.PendingFileCount, CoreGlobals.PendingBytes); } }

        public UpdateAction DecideAction()
        {
            return FileChecker.DecideAction(this);
        }

        public UpdateAction DecideActionFromLastCheck()
        {
            return FileChecker.DecideActionFromLastCheck(this);
        }

        public bool AreFilesOutdated()
        {
            return FileChecker.AreFilesOutdated();
        }

        public bool AnyFileMissing()
        {
            return FileChecker.AnyFileMissing();
        }

        /// <summary>
        /// Clears the hash cache and saved update state, then starts StartAsync without awaiting
        /// it. The continuation runs only when the task faults and reports the innermost
        /// exception's message. A cross-process lock conflict does not fault the task, because
        /// RunExclusiveAsync handles it and raises its own error.
        /// </summary>
        public void ForceFullVerification()
        {
            HashCache.ClearCache();
            UpdateState.Clear(CoreGlobals.GetClientFolder());
            StartAsync().ContinueWith(
                delegate(Task task)
                {
                    if (task.IsFaulted && task.Exception != null)
                        RaiseErrorOccurred(task.Exception.GetBaseException().Message, "Erro");
                },
                TaskContinuationOptions.OnlyOnFaulted);
        }

        /// <summary>
        /// The version is validated before the gate is tried, so a malformed value throws
        /// ArgumentException even while an operation is running. A busy gate returns false. On
        /// success the trimmed version becomes the local client version, the update version drops
        /// to 0, and the hash cache, saved state and pending summary are cleared, so nothing
        /// recorded for the previous version remains.
        /// </summary>
        public bool ResetInstalledVersion(string baseVersion)
        {
            if (UpdatePlanner.Parse(baseVersion) == null)
                throw new ArgumentException("A versao base precisa usar exatamente x.y.z.", "baseVersion");

            if (!UpdateGate.Wait(0))
            {
                CoreDiagnostics.Log("Gate", "rebaixamento bloqueado durante update");
                return false;
            }
            try
            {
                var version = baseVersion.Trim();
                LocalClientVersion = version;
                CoreGlobals.Settings.LocalClientVersion = version;
                CoreGlobals.Settings.LocalUpdateVersion = 0;
                HashCache.ClearCache();
                UpdateState.Clear(CoreGlobals.GetClientFolder());
                CoreGlobals.ClearPendingSummary();
                CoreDiagnostics.Log("Planner", "instalacao rebaixada para " + version);
                return true;
            }
            finally
            {
                UpdateGate.Release();
            }
        }

        /// <summary>
        /// Returns false when there is no current server, and also when reading the executable path
        /// or checking it throws, so callers only get a plain yes or no.
        /// </summary>
        public bool IsClientInstalled()
        {
            var server = CurrentServer;
            if (server == null)
                return false;
            try
            {
                return File.Exists(server.ClientExecutable);
            }
            catch
            {
                return false;
            }
        }

        public Task<bool> DownloadFullClientAsync()
        {
            return RunExclusiveAsync("full-package", () => ClientDownloader.DownloadAndExtract(this));
        }

        public bool CheckMinorVersionUpdate()
        {
            return AutoUpdateManager.CheckMinorVersionUpdate(this);
        }

        public bool CheckIncrementalVersionUpdate()
        {
            return AutoUpdateManager.CheckIncrementalVersionUpdate(this);
        }

        public Task<bool> ApplyIncrementalUpdate()
        {
            return RunExclusiveAsync("incremental", () => AutoUpdateManager.DownloadAndApplyMinorUpdate(this));
        }

        public Task<bool> CheckLauncherVersionAsync(Version localVersion)
        {
            return RunExclusiveAsync("launcher-update", () => CheckLauncherVersionInternalAsync(localVersion));
        }

        /// <summary>
        /// The flag is cleared before the check, so a failed or empty check never leaves an old
        /// mandatory block in place. It is set before LauncherUpdateAvailable is raised, so
        /// handlers already see it.
        /// </summary>
        private async Task<bool> CheckLauncherVersionInternalAsync(Version localVersion)
        {
            MandatoryLauncherUpdatePending = false;
            var release = await LauncherUpdater.CheckAsync(localVersion).ConfigureAwait(false);
            if (release == null)
                return false;
            MandatoryLauncherUpdatePending = release.Mandatory;

            var args = new LauncherUpdateAvailableEventArgs(
                release.Version,
                release.FileName,
                release.Notes,
                release.SizeBytes,
                release.Mandatory,
                release.ReleasedAt);
            var handler = LauncherUpdateAvailable;
            if (handler != null)
                handler(this, args);
            // A handler's Cancel is honoured only for optional releases. A mandatory release is
            // downloaded even when a handler sets Cancel.
            if (args.Cancel && !release.Mandatory)
            {
                Console.WriteLine("[LauncherUpdate] Atualizacao adiada pelo usuario.");
                MandatoryLauncherUpdatePending = false;
                return false;
            }

            var applied = await LauncherUpdater.DownloadAndApplyAsync(this, release).ConfigureAwait(false);
            // Only an optional release clears the flag afterwards. For a mandatory release the
            // flag stays true even when applying returns false, so StartGameAsync keeps refusing
            // until a later check clears it.
            if (!release.Mandatory)
                MandatoryLauncherUpdatePending = false;
            return applied;
        }

        public Task<bool> StartGameAsync()
        {
            return RunExclusiveAsync("start-game", StartGameAfterVerificationAsync);
        }

        /// <summary>
        /// Checks run in a fixed order: a pending mandatory launcher update, then a missing server,
        /// then client readiness. Each failure hides the play button, and the first two also raise
        /// an error. The start lease is held only while Starter.StartAsync runs and is disposed
        /// when it completes or throws.
        /// </summary>
        private async Task<bool> StartGameAfterVerificationAsync()
        {
            if (MandatoryLauncherUpdatePending)
            {
                RaiseShowPlay(false);
                RaiseErrorOccurred("Uma atualizacao obrigatoria do launcher precisa ser concluida antes de iniciar o cliente.", "Atualizacao do Launcher");
                return false;
            }
            if (CurrentServer == null)
            {
                RaiseShowPlay(false);
                RaiseErrorOccurred(CoreTexts.GetText("NOSERVER"), "Erro");
                return false;
            }
            var ready = await EnsureClientReadyInternalAsync().ConfigureAwait(false);
            if (!ready)
            {
                RaiseShowPlay(false);
                return false;
            }
            using (var lease = FileChecker.AcquireStartLease())
                return await Starter.StartAsync(this, lease).ConfigureAwait(false);
        }

        /// <summary>
        /// Unlike Wait(0), WaitAsync queues behind the current operation. Only a lock conflict is
        /// handled here; it is logged and raised as an error. Any other exception from the lock or
        /// the action propagates after finally has logged, disposed the lock and released the gate,
        /// so a failing action never leaves the gate held.
        /// </summary>
        private async Task RunExclusiveAsync(string operation, Func<Task> action)
        {
            await UpdateGate.WaitAsync().ConfigureAwait(false);
            CrossProcessOperationLock processLock = null;
            try
            {
                processLock = await CrossProcessOperationLock.AcquireAsync(
                    CoreGlobals.GetAppFolder(), operation).ConfigureAwait(false);
                CoreDiagnostics.Log("Gate", operation + " iniciado");
                await action().ConfigureAwait(false);
            }
            catch (CrossProcessLockUnavailableException ex)
            {
                CoreDiagnostics.Log("Gate", operation + " bloqueado: " + ex.Message);
                RaiseErrorOccurred(ex.Message, "Launcher em uso");
            }
            finally
            {
                // Logged on every exit, including a lock conflict where the "iniciado" entry was
                // never written.
                CoreDiagnostics.Log("Gate", operation + " finalizado");
                if (processLock != null)
                    processLock.Dispose();
                UpdateGate.Release();
            }
        }

        /// <summary>
        /// Same sequence as the overload above, but a lock conflict becomes a false result. Callers
        /// therefore see false both for "could not run" and for "ran and failed".
        /// </summary>
        private async Task<bool> RunExclusiveAsync(string operation, Func<Task<bool>> action)
        {
            await UpdateGate.WaitAsync().ConfigureAwait(false);
            CrossProcessOperationLock processLock = null;
            try
            {
                processLock = await CrossProcessOperationLock.AcquireAsync(
                    CoreGlobals.GetAppFolder(), operation).ConfigureAwait(false);
                CoreDiagnostics.Log("Gate", operation + " iniciado");
                return await action().ConfigureAwait(false);
            }
            catch (CrossProcessLockUnavailableException ex)
            {
                CoreDiagnostics.Log("Gate", operation + " bloqueado: " + ex.Message);
                RaiseErrorOccurred(ex.Message, "Launcher em uso");
                return false;
            }
            finally
            {
                CoreDiagnostics.Log("Gate", operation + " finalizado");
                if (processLock != null)
                    processLock.Dispose();
                UpdateGate.Release();
            }
        }

        /// <summary>
        /// Exposes the gate and cross-process lock to tests under the "test" operation name.
        /// </summary>
        internal Task RunExclusiveForTesting(Func<Task> action)
        {
            return RunExclusiveAsync("test", action);
        }

        public bool IsClientRunning()
        {
            return Starter.IsClientRunning();
        }

        public bool IsAnyClientRunning()
        {
            return Starter.IsAnyClientRunning();
        }

        public string ClientInstallFolder => ClientInstallRoot.Current;
        public string DefaultClientInstallFolder => ClientInstallRoot.Default;
        public bool HasCustomClientInstallFolder => ClientInstallRoot.IsCustom;

        /// <summary>
        /// Only validates and normalizes; nothing is changed or saved.
        /// </summary>
        public bool ValidateClientInstallFolder(string candidate, out string normalized, out string reason)
        {
            return ClientInstallRoot.TryValidate(candidate, out normalized, out reason);
        }

        /// <summary>
        /// Rejects null, empty and whitespace-only roots with ArgumentNullException before planning
        /// from the current root.
        /// </summary>
        public InstallRootPlan PlanClientInstallFolderChange(string normalizedRoot)
        {
            if (string.IsNullOrWhiteSpace(normalizedRoot))
                throw new ArgumentNullException("normalizedRoot");
            return ClientInstallMigration.Plan(ClientInstallRoot.Current, normalizedRoot);
        }

        public Task<bool> ChangeClientInstallFolderAsync(string candidate)
        {
            return RunExclusiveAsync("change-install-root", () => ChangeClientInstallFolderInternalAsync(candidate));
        }

        /// <summary>
        /// Validation, the same-path shortcut and the running-client refusal all return before the
        /// try block, so the finally below does not run for them. The new root is saved only after
        /// a move completes without throwing, so a failed move leaves the old root in use.
        /// </summary>
        private async Task<bool> ChangeClientInstallFolderInternalAsync(string candidate)
        {
            string normalized;
            string reason;
            if (!ClientInstallRoot.TryValidate(candidate, out normalized, out reason))
            {
                RaiseErrorOccurred(reason, "Pasta de instalacao");
                return false;
            }

            var atual = ClientInstallRoot.Current;
            if (ClientInstallRoot.SamePath(normalized, atual))
                return true;

            if (Starter.IsAnyClientRunning())
            {
                RaiseErrorOccurred("Feche o cliente antes de mudar a pasta de instalacao.", "Pasta de instalacao");
                return false;
            }

            try
            {
                var plan = ClientInstallMigration.Plan(atual, normalized);

                // Free space is checked only for a non-empty move across volumes, and a negative
                // free value skips the check. Example: moving 3221225472 bytes onto 1073741824
                // free reports 2048 MB missing, 3072 MB of client and 1024 MB free. Integer
                // division truncates each figure to whole MB.
                if (plan.CrossVolume && !plan.IsEmpty)
                {
                    var livre = ClientInstallRoot.GetFreeBytes(normalized);
                    if (livre >= 0 && livre < plan.Bytes)
                    {
                        RaiseErrorOccurred(string.Format(
                            System.Globalization.CultureInfo.InvariantCulture,
                            "Faltam {0} MB no destino: sao {1} MB de cliente para {2} MB livres.",
                            (plan.Bytes - livre) / 1024 / 1024,
                            plan.Bytes / 1024 / 1024,
                            livre / 1024 / 1024), "Pasta de instalacao");
                        return false;
                    }
                }

                if (!plan.IsEmpty)
                {
                    RaiseShowStatus(true);
                    RaiseStatusChanged("CHECKFILE", "Movendo o cliente...");
                    // This callback runs on the thread-pool thread inside Task.Run, so subscribers
                    // to both events are called off the UI thread. Each report carries the total
                    // bytes of the plan.
                    var report = new ClientInstallMigration.ProgressReport(delegate(int pct, string info)
                    {
                        RaiseIncrementalUpdateProgress(pct, plan.Bytes, info);
                        RaiseDownloadInfoChanged(info);
                    });
                    await Task.Run(delegate { ClientInstallMigration.Move(atual, normalized, plan, report); })
                              .ConfigureAwait(false);
                }

                // Also reached when the plan is empty, so the root changes without any files being
                // moved.
                ClientInstallRoot.Persist(normalized);
                CoreDiagnostics.Log("InstallRoot", string.Format(
                    System.Globalization.CultureInfo.InvariantCulture,
                    "{0} pasta(s) movida(s) de {1} para {2}", plan.Folders.Count, atual, normalized));
                // Clears the progress text left by the move.
                RaiseDownloadInfoChanged("");
                return true;
            }
            catch (Exception ex)
            {
                RaiseErrorOccurred("Nao foi possivel mudar a pasta de instalacao: " + ex.Message, "Pasta de instalacao");
                return false;
            }
            finally
            {
                // Hides the status panel on every exit from the try block, including the
                // free-space refusal, where it was never shown.
                RaiseShowStatus(false);
            }
        }

        public void CreateDesktopShortcut(string exePath)
        {
            ShortcutManager.CreateDesktopShortcut(exePath);
        }

        public Task<string> LoadChangelogAsync()
        {
            return ChangelogLoader.LoadAsync();
        }

        internal void RaiseStatusChanged(string key, params string[] args)
        {
            // Each helper copies the delegate to a local before the null check, so an unsubscribe
            // on another thread between the check and the call cannot make the call hit null.
            var handler = StatusChanged;
            if (handler != null)
                handler(this, new StatusChangedEventArgs(key, args));
        }

        internal void RaiseCompleteProgressChanged(int value)
        {
            var handler = CompleteProgressChanged;
            // Only a percentage is reported; speed and byte counts are always zero for the overall
            // bar.
            if (handler != null)
                handler(this, new ProgressChangedEventArgs(value, 0.0, 0L, 0L));
        }

        /// <summary>
        /// Callers that only have a percentage can omit the rest; the other fields then default to
        /// zero.
        /// </summary>
        internal void RaiseCurrentProgressChanged(int value, double speed = 0.0, long downloadedBytes = 0, long totalBytes = 0)
        {
            var handler = CurrentProgressChanged;
            if (handler != null)
                handler(this, new ProgressChangedEventArgs(value, speed, downloadedBytes, totalBytes));
        }

        internal void RaiseDownloadInfoChanged(string info)
        {
            var handler = DownloadInfoChanged;
            if (handler != null)
                handler(this, new DownloadInfoChangedEventArgs(info));
        }

        internal void RaiseFilesReady()
        {
            var handler = FilesReady;
            if (handler != null)
                handler(this, EventArgs.Empty);
        }

        internal void RaiseUpdateBufferingRequired()
        {
            var handler = UpdateBufferingRequired;
            if (handler != null)
                handler(this, EventArgs.Empty);
        }

        internal void RaiseErrorOccurred(string message, string title = "Erro")
        {
            var handler = ErrorOccurred;
            if (handler != null)
                handler(this, new CoreErrorEventArgs(message, title));
        }

        internal void RaiseClientVersionDetected(string clientVer, int updateVer)
        {
            var handler = ClientVersionDetected;
            if (handler != null)
                handler(this, new ClientVersionDetectedEventArgs(clientVer, updateVer));
        }

        /// <summary>
        /// Also reused by ChangeClientInstallFolderInternalAsync to show folder move progress, with
        /// the plan's byte total.
        /// </summary>
        internal void RaiseIncrementalUpdateProgress(int pct, long total, string text = "")
        {
            var handler = IncrementalUpdateProgress;
            if (handler != null)
                handler(this, new IncrementalUpdateProgressEventArgs(pct, total, text));
        }

        internal void RaiseIncrementalUpdateCompleted(string version)
        {
            var handler = IncrementalUpdateCompleted;
            if (handler != null)
                handler(this, version);
        }

        internal void RaiseIncrementalUpdateFailed(string message)
        {
            var handler = IncrementalUpdateFailed;
            if (handler != null)
                handler(this, message);
        }

        internal void RaiseSaveUpdateVersion(int ver)
        {
            var handler = SaveUpdateVersionRequested;
            if (handler != null)
                handler(this, new SaveUpdateVersionEventArgs(ver));
        }

        internal void RaiseSaveClientVersion(string ver)
        {
            var handler = SaveClientVersionRequested;
            if (handler != null)
                handler(this, ver);
        }

        internal void RaiseShowPlay(bool visible)
        {
            var handler = ShowPlayRequested;
            if (handler != null)
                handler(this, visible);
        }

        internal void RaiseShowUpdate(bool visible)
        {
            var handler = ShowUpdateRequested;
            if (handler != null)
                handler(this, visible);
        }

        internal void RaiseShowStatus(bool visible)
        {
            var handler = ShowStatusRequested;
            if (handler != null)
                handler(this, visible);
        }

        internal void RaiseShowDownload(bool visible)
        {
            var handler = ShowDownloadRequested;
            if (handler != null)
                handler(this, visible);
        }

        /// <summary>
        /// Like RaiseCompleteProgressChanged, only the percentage carries meaning; the other fields
        /// are zero.
        /// </summary>
        internal void RaiseLauncherUpdateProgress(int value)
        {
            var handler = LauncherUpdateProgress;
            if (handler != null)
                handler(this, new ProgressChangedEventArgs(value, 0.0, 0L, 0L));
        }

        internal void RaiseLauncherUpdateFailed(string message)
        {
            var handler = LauncherUpdateFailed;
            if (handler != null)
                handler(this, message);
        }
    }
}
