/*
 * Startup runs in this order: logging, crash handlers, a named-mutex single-instance guard, an
 * optional rename of the legacy exe with a relaunch, settings load, a loading window, and
 * best-effort cleanup on a worker thread. The remote manifest is then fetched, and a newer
 * launcher triggers a self-update that may end this process. Otherwise services and worlds are
 * fetched; worlds are parsed, cached to disk, validated and queued for update before the main
 * window opens. When the network fails, the cached worlds give an offline play-only mode, or the
 * app reports the failure and shuts down. State is shared through static Core fields, and on exit
 * settings are saved if flagged and the mutex is released.
 */
using Launcher.assets;
using Launcher.classes;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Reflection;
using System.Runtime;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using Application = System.Windows.Application;
using MessageBox = System.Windows.MessageBox;
using Path = System.IO.Path;

namespace Launcher
{
    public partial class App : Application
    {
        /// <summary>
        /// A versão do assembly do launcher.
        /// </summary>
        public static readonly Version CurrentVersion = typeof(App).Assembly.GetName().Version ?? new Version(0, 0, 0, 0);

        /// <summary>
        /// Versão atual no formato "major.minor.patch" (ex.: "2.2.2").
        /// </summary>
        public static string CurrentVersionText => CurrentVersion.ToString(3);

        /// <summary>
        /// Only event wiring happens here; all startup work waits for the Startup event, and the
        /// Exit event handles saving and mutex release.
        /// </summary>
        public App()
        {
            this.Exit += new ExitEventHandler(OnApplicationExit);
            this.Startup += new StartupEventHandler(App_Startup);
        }
        /// <summary>
        /// Set in CheckForUpdateAndLoad, which runs on the UI thread after App_Startup's await
        /// resumes there, so it holds the UI context; it is null before that point.
        /// </summary>
        public static SynchronizationContext? mainContext = null;
        public static void WriteDebugLine(string text)
        {
        }

        /// <summary>
        /// A named mutex is visible to every process, which lets a second launcher detect the
        /// first. OwnsSingleInstanceMutex is true only when this process acquired it, and
        /// OnApplicationExit relies on that to decide whether to release.
        /// </summary>
        private static Mutex? SingleInstanceMutex;
        private bool OwnsSingleInstanceMutex;

        /// <summary>
        /// Order matters: Log.Init comes first so every later step can log, and the instance check
        /// runs before the exe migration so two processes never rename at once. Settings are loaded
        /// before worlds are parsed because parsing reads AppSettings. Cleanup runs on the thread
        /// pool so the loading window stays responsive.
        /// </summary>
        private async void App_Startup(object sender, StartupEventArgs e)
        {
            Log.Init();
            RegisterCrashLogging();

            // Instância única: um segundo clique não pode iniciar uma segunda execução do launcher.
            if (!AcquireSingleInstance())
            {
                Log.Info("Outra instância já está aberta. Encerrando.");
                MessageBox.Show("O launcher já está aberto.", "ZaldeRia Launcher");
                // Shutdown raises Exit, and OnApplicationExit skips the release because this
                // process never owned the mutex.
                Shutdown();
                return;
            }

            // Migração do nome do exe: se migrou, o exe novo já foi iniciado e o processo atual encerra.
            if (TryMigrateExeName())
            {
                // The relaunched exe waits in AcquireSingleInstance for this process to exit and
                // free the mutex.
                Shutdown();
                return;
            }

            LoadSettings();

            // Tela de carregamento: o launcher nunca aparece "vazio" enquanto o
            // updater e a lista de worlds são checados em segundo plano.
            Core.loadingWindow = new LoadingWindow();
            Core.loadingWindow.Show();

            // Limpeza de arquivos do self-update/updater antigos.
            await Task.Run(() => StartupCleanup());

            //Check for newer version of the app.
            CheckForUpdateAndLoad();
        }

        /// <summary>
        /// Crash logging: exceções não tratadas da UI e do app vão para o log
        /// com o stack trace.
        /// </summary>
        private void RegisterCrashLogging()
        {
            DispatcherUnhandledException += (o, args) =>
            {
                Log.Error("Exceção não tratada (UI).", args.Exception);
                // args.Handled fica false de propósito: o log registra e a exceção segue.
            };
            AppDomain.CurrentDomain.UnhandledException += (o, args) =>
                Log.Error("Exceção não tratada (fatal): " + args.ExceptionObject?.ToString());
        }

        /// <summary>
        /// Returns true when this process may run: when it got the mutex, when the previous owner
        /// died without releasing it, or when the mutex could not be created at all. In that last
        /// case OwnsSingleInstanceMutex stays false, so nothing is released on exit.
        /// </summary>
        private bool AcquireSingleInstance()
        {
            try
            {
                SingleInstanceMutex = new Mutex(false, @"ZaldeRia.Launcher.SingleInstance");
                try
                {
                    // The 8-second wait gives a process that is relaunching itself (exe migration
                    // or self-update) time to exit before this one gives up and reports a
                    // duplicate.
                    OwnsSingleInstanceMutex = SingleInstanceMutex.WaitOne(TimeSpan.FromSeconds(8));
                }
                catch (AbandonedMutexException)
                {
                    OwnsSingleInstanceMutex = true; // instância anterior abandonada (crash)
                }
                return OwnsSingleInstanceMutex;
            }
            catch (Exception ex)
            {
                Log.Error("Falha ao criar mutex de instância única.", ex);
                return true; // não bloquear o launcher por falha do guard
            }
        }

        /// <summary>
        /// Renomeia o exe legado para o nome novo, redireciona os atalhos e inicia o exe novo.
        /// Retorna false se nada a fazer ou se o move falhou; true após o move e o início do exe novo.
        /// </summary>
        private bool TryMigrateExeName()
        {
            // Declared outside the try so the catch block can roll the rename back with both
            // paths.
            string currentExe = null;
            string newExe = null;
            bool moved = false;

            try
            {
                currentExe = Environment.ProcessPath;
                string folder = Path.GetDirectoryName(currentExe);
                // The comparison ignores letter case, so any casing of the legacy name proceeds to
                // migration; every other name returns false at once.
                if (!string.Equals(Path.GetFileName(currentExe), Config.LegacyLauncherExeName, StringComparison.OrdinalIgnoreCase))
                {
                    return false; // já tem o nome novo
                }

                newExe = Path.Combine(folder, Config.LauncherExeName);
                // Any leftover at the target from an earlier failed attempt would make File.Move
                // throw, so it is removed first.
                if (File.Exists(newExe)) File.Delete(newExe); // rastro de tentativa anterior
                File.Move(currentExe, newExe);
                moved = true;

                Log.Info("Nome do exe migrado: " + Config.LegacyLauncherExeName + " -> " + Config.LauncherExeName);
                // If retargeting or the process start throws after the move, the catch block sees
                // moved == true and undoes both steps.
                ShellLink.RetargetShortcuts(currentExe, newExe);

                // Inicia o exe com o nome novo; o processo atual encerra.
                ProcessStartInfo restart = new ProcessStartInfo
                {
                    FileName = newExe,
                    WorkingDirectory = folder,
                    UseShellExecute = true,
                };
                // The using only disposes the Process handle; the new instance is not waited on.
                using (Process.Start(restart)) { }
                return true;
            }
            catch (Exception ex)
            {
                Log.Error("Migração do nome do exe falhou — seguindo como " + Config.LegacyLauncherExeName + ".", ex);
                // The rollback runs only after a successful move; failures before the move leave
                // the file untouched and need no undo.
                if (moved)
                {
                    // Move feito mas algo falhou depois (atalhos/início): desfaz o rename.
                    try { File.Move(newExe, currentExe); ShellLink.RetargetShortcuts(newExe, currentExe); }
                    catch (Exception ex2) { Log.Error("Não deu para desfazer o rename — a próxima abertura já usa o nome novo.", ex2); }
                }
                // False lets App_Startup continue in this process under the legacy name.
                return false;
            }
        }

        /// <summary>
        /// Apaga o que sobrou de self-update/updater antigos. Tudo best-effort.
        /// </summary>
        private void StartupCleanup()
        {
            // The three cleanup areas each have their own try, so a failure in one still lets the
            // others run.
            try
            {
                string currentExe = Environment.ProcessPath;
                string folder = Path.GetDirectoryName(currentExe);
                string exeName = Path.GetFileName(currentExe);

                // For an exe named "A.exe" the pattern matches files such as "A.exe.old" and
                // "A.exe.old2".
                foreach (string old in Directory.GetFiles(folder, exeName + ".old*"))
                    DeleteWithRetry(old);
                DeleteWithRetry(Path.Combine(folder, exeName + ".download"));
                DeleteWithRetry(Path.Combine(folder, exeName + ".new"));

                // Rastros do nome antigo do exe.
                if (!string.Equals(exeName, Config.LegacyLauncherExeName, StringComparison.OrdinalIgnoreCase))
                {
                    foreach (string old in Directory.GetFiles(folder, Config.LegacyLauncherExeName + ".old*"))
                        DeleteWithRetry(old);
                    DeleteWithRetry(Path.Combine(folder, Config.LegacyLauncherExeName + ".download"));
                    DeleteWithRetry(Path.Combine(folder, Config.LegacyLauncherExeName + ".new"));
                }
            }
            catch (Exception ex)
            {
                Log.Error("Cleanup de arquivos do self-update falhou.", ex);
            }

            // Arquivos do workspace do self-update em %localappdata%.
            try
            {
                // Only files directly inside the work folder are deleted; subfolders and the
                // folder itself remain.
                string oldWork = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    Config.ApplicationDataFolder,
                    Config.SelfUpdateWorkFolder);
                if (Directory.Exists(oldWork))
                {
                    foreach (string f in Directory.GetFiles(oldWork))
                        DeleteWithRetry(f);
                }
            }
            catch (Exception ex)
            {
                Log.Error("Cleanup do workspace do self-update falhou.", ex);
            }

            // Arquivos legados do updater antigo em %localappdata%.
            try
            {
                string baseDir = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    Config.ApplicationDataFolder);
                if (Directory.Exists(baseDir))
                {
                    DeleteWithRetry(Path.Combine(baseDir, Config.LegacyUpdaterFile));
                    DeleteWithRetry(Path.Combine(baseDir, Config.LegacyTemporaryFile));
                    DeleteWithRetry(Path.Combine(baseDir, "download.zip"));
                }
            }
            catch (Exception ex)
            {
                Log.Error("Cleanup de arquivos legados falhou.", ex);
            }
        }

        /// <summary>
        /// Makes up to 5 attempts with 300 ms sleeps after each failure, so a locked file blocks
        /// the calling thread for about 1.5 s. A missing file returns at once without logging, and
        /// exceptions from Exists or Delete are swallowed.
        /// </summary>
        private static void DeleteWithRetry(string path)
        {
            // Algumas tentativas: antivírus ou outro processo pode segurar o arquivo por um instante.
            for (int i = 0; i < 5; i++)
            {
                try
                {
                    if (!File.Exists(path)) return;
                    File.Delete(path);
                    Log.Info("Apagado: " + path);
                    return;
                }
                catch
                {
                    Thread.Sleep(300);
                }
            }
            Log.Error("Não consegui apagar (fica para a próxima execução): " + path);
        }

        /// <summary>
        /// Writes the world configs and AppSettings as indented JSON into the app data folder, with
        /// each file overwritten. SaveClientInfo is cleared only after both writes succeed, so a
        /// failed save leaves it set and the next exit tries again.
        /// </summary>
        public void SaveSettings()
        {
            List<World> worlds = new List<World>();

            foreach (World w in Core.WorldsStored)
            {
                // Each stored world contributes what its CreateInternalConfig returns, not the
                // object held in memory.
                worlds.Add(w.CreateInternalConfig());
            }

            try
            {
                string? path = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
                // The early return skips writing and leaves SaveClientInfo unchanged.
                if (!Directory.Exists(path)) return; // Unreachable folder.
                path = Path.Combine(path, Config.ApplicationDataFolder);

                if (!Directory.Exists(path))
                    Directory.CreateDirectory(path);

                using (StreamWriter file = File.CreateText(Path.Combine(path, Config.WorldsJSON)))
                {
                    JsonSerializer serializer = new JsonSerializer
                    {
                        Formatting = Newtonsoft.Json.Formatting.Indented,
                        ContractResolver = new Launcher.assets.Enums.ContractResolverToLower(),
                        NullValueHandling = NullValueHandling.Ignore,
                        DefaultValueHandling = DefaultValueHandling.Include,
                        MissingMemberHandling = MissingMemberHandling.Ignore
                    };

                    serializer.Serialize(file, worlds);
                }

                using (StreamWriter file = File.CreateText(Path.Combine(path, Config.SettingsJSON)))
                {
                    // Uses the same serializer setup as the worlds file; null properties are left
                    // out of the output.
                    JsonSerializer serializer = new JsonSerializer
                    {
                        Formatting = Newtonsoft.Json.Formatting.Indented,
                        ContractResolver = new Launcher.assets.Enums.ContractResolverToLower(),
                        NullValueHandling = NullValueHandling.Ignore,
                        DefaultValueHandling = DefaultValueHandling.Include,
                        MissingMemberHandling = MissingMemberHandling.Ignore
                    };

                    serializer.Serialize(file, Core.AppSettings);
                }

                Core.SaveClientInfo = false;
            }
            catch (Exception ex)
            {
                Log.Error("Falha ao salvar settings.", ex);
            }
        }

        /// <summary>
        /// Releasing a mutex the thread does not own throws, so release happens only when this
        /// process acquired it; any remaining exception is ignored because the app is exiting
        /// anyway.
        /// </summary>
        private void OnApplicationExit(object sender, ExitEventArgs e)
        {
            if (Core.SaveClientInfo)
                SaveSettings();

            try
            {
                if (OwnsSingleInstanceMutex)
                    SingleInstanceMutex?.ReleaseMutex();
            }
            catch { }
        }

        /// <summary>
        /// When the file is missing or reading fails, Core.AppSettings keeps its existing value. A
        /// file whose JSON is the literal null is replaced by a fresh Settings, so later reads of
        /// AppSettings members do not see null from this path.
        /// </summary>
        private void LoadSettings()
        {
            try
            {
                string? path = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
                if (!Directory.Exists(path)) return; // Unreachable folder.
                path = Path.Combine(path, Config.ApplicationDataFolder);

                if (!Directory.Exists(path)) Directory.CreateDirectory(path);

                string fullPath = Path.Combine(path, Config.SettingsJSON);
                if (!File.Exists(fullPath)) return;

                Core.AppSettings = JsonConvert.DeserializeObject<Settings>(File.ReadAllText(fullPath),
                new JsonSerializerSettings()
                {
                    NullValueHandling = NullValueHandling.Include,
                    DefaultValueHandling = DefaultValueHandling.Include,
                    MissingMemberHandling = MissingMemberHandling.Ignore
                });

                if (Core.AppSettings == null)
                    Core.AppSettings = new Settings();
            }
            catch (Exception ex)
            {
                Log.Error("Falha ao carregar settings.", ex);
            }
        }

        /// <summary>
        /// Busca o manifest remoto; havendo versão nova do launcher, roda o self-update antes de
        /// carregar serviços e worlds. null = falha de busca/parse.
        /// </summary>
        private async void CheckForUpdateAndLoad()
        {
            // The await in App_Startup resumed on the UI thread, so Current here is the WPF
            // dispatcher context.
            mainContext = SynchronizationContext.Current; //Main thread.

            Manifest? remote = null;
            try
            {
                // One token covers both the request and the body read, so together they get 20
                // seconds.
                using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(20));
                string url = Config.LauncherExternal + Config.ManifestJSON;
                Log.Info("Buscando manifest: " + url);
                using HttpResponseMessage response = await Core.Http.GetAsync(url, cts.Token);
                response.EnsureSuccessStatusCode();
                string json = await response.Content.ReadAsStringAsync(cts.Token);
                remote = JsonConvert.DeserializeObject<Manifest>(json,
                    new JsonSerializerSettings { NullValueHandling = NullValueHandling.Include, DefaultValueHandling = DefaultValueHandling.Include, MissingMemberHandling = MissingMemberHandling.Ignore });
            }
            catch (Exception ex)
            {
                // Manifest indisponível nunca derruba o launcher: o self-update é pulado nesta sessão
                // e o launcher segue o fluxo normal.
                Log.Error("Falha ao buscar/interpretar o manifest — pulando a checagem de update do launcher.", ex);
                remote = null;
            }

            // A null here covers both a failed fetch and a body that deserializes to null; either
            // way the self-update check is skipped and the normal load runs.
            if (remote == null)
            {
                LoadServices();
                LoadWorlds();
                return;
            }

            // Set only when a manifest was parsed, so after a failure Core.AppManifest keeps its
            // prior value.
            Core.AppManifest = remote;

            // Self-update do launcher.
            if (SelfUpdater.IsUpdateAvailable(remote))
            {
                Core.loadingWindow?.SetStatus("Atualizando o launcher...");
                // The callback forwards each status text and percentage from the updater to the
                // loading window.
                bool restarting = await SelfUpdater.RunAsync(remote, (status, percent) =>
                {
                    Core.loadingWindow?.SetStatus(status);
                    Core.loadingWindow?.SetProgress(percent);
                });

                // O self-update vai reiniciar o launcher: encerra esta instância.
                if (restarting)
                {
                    Shutdown();
                    return;
                }

                Core.loadingWindow?.SetStatus(string.Empty);
            }

            // Versão atual — segue para os worlds e serviços.
            LoadServices();
            LoadWorlds();
        }

        /// <summary>
        /// Any failure in the request (timeout, network error or non-success status) goes to the
        /// offline fallback. Parse failures are handled inside ParseWorldsJSONResponse, which has
        /// its own fallback.
        /// </summary>
        private async void LoadWorlds()
        {
            try
            {
                WriteDebugLine("Sending '" + Config.WorldsJSON + "' request.");

                using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(20));
                using HttpResponseMessage response = await Core.Http.GetAsync(Config.LauncherExternal + Config.WorldsJSON, cts.Token);
                response.EnsureSuccessStatusCode();
                string json = await response.Content.ReadAsStringAsync(cts.Token);

                ParseWorldsJSONResponse(json);
            }
            catch (Exception ex)
            {
                Log.Error("Falha ao buscar worlds.", ex);
                EnterOfflineModeOrFail();
            }
        }

        private void ParseWorldsJSONResponse(string json)
        {
            try
            {
                WriteDebugLine("Received '" + Config.WorldsJSON + "' response.");

                // An empty body is thrown into the catch below and so leads to the offline
                // fallback, not to an empty list.
                if (String.IsNullOrEmpty(json))
                    throw new Exception("Malformed worlds received.");

                Core.WorldsStored = JsonConvert.DeserializeObject<List<World>>(json,
                    new JsonSerializerSettings { NullValueHandling = NullValueHandling.Include, DefaultValueHandling = DefaultValueHandling.Include, MissingMemberHandling = MissingMemberHandling.Ignore });

                // A body that deserializes to null opens the main window with an empty list; no
                // cache is written and offline mode is not entered.
                if (Core.WorldsStored == null)
                {
                    Core.WorldsStored = new List<World>();
                    Core.MainWindow?.ShowMainWindow(false);
                    return;
                }

                // Cache offline do worlds.json.
                SaveWorldsCache(json);

                bool updatesQueued = false;
                List<string> queuedPaths = new List<string>();
                foreach (World w in Core.WorldsStored)
                {
                    w.LoadConfig();
                    w.ValidateWorldFiles();
                    // Nothing is queued when UpdateWorldsOnStartup is off, even for worlds that
                    // need an update.
                    if (w.NeedUpdate && Core.AppSettings.UpdateWorldsOnStartup)
                    {
                        // Worlds que compartilham a mesma pasta entram na fila uma vez só.
                        if (string.IsNullOrEmpty(w.Path) || !queuedPaths.Contains(w.Path))
                        {
                            w.UpdateQueue = true;
                            queuedPaths.Add(w.Path);
                            updatesQueued = true;
                        }
                    }
                }

                Core.Pipeline.MarkRemoteDataFresh();
                Core.HomeWindow?.Refresh();

                // The queue runs fire-and-forget; its exceptions are logged inside
                // RunStartupQueueAsync.
                if (updatesQueued)
                    _ = RunStartupQueueAsync();

                // Só auto-abre o cliente quando não há nada a atualizar e o AutoPlay está ligado.
                World? primary = Core.PrimaryWorld;
                // Example: with AutoPlay on but any world queued, autoPlay is false here, and
                // RunStartupQueueAsync may start the countdown once the queue finishes.
                bool autoPlay = Core.AppSettings.AutoPlay && !updatesQueued && primary != null
                    && primary.Disabled != true && primary.Installed && !primary.NeedUpdate && !primary.UpdateQueue;
                Core.MainWindow?.ShowMainWindow(autoPlay);
            }
            catch (Exception ex)
            {
                Log.Error("Falha ao interpretar worlds.json.", ex);
                EnterOfflineModeOrFail();
            }
        }

        /// <summary>Cache do worlds.json junto do settings.json.</summary>
        private static void SaveWorldsCache(string json)
        {
            try
            {
                string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), Config.ApplicationDataFolder);
                Directory.CreateDirectory(dir);
                // The raw response text is stored unchanged; CreateDirectory does nothing when the
                // folder already exists.
                File.WriteAllText(Path.Combine(dir, Config.WorldsCacheJSON), json);
            }
            catch (Exception ex)
            {
                // Só o modo offline depende do cache: falhar aqui não pode derrubar o login.
                Log.Error("Falha ao salvar o cache do worlds.json.", ex);
            }
        }

        /// <summary>
        /// Tenta montar os worlds a partir do cache (pastas já instaladas). Offline = só Jogar: sem sync.
        /// </summary>
        private void EnterOfflineModeOrFail()
        {
            // Offline mode needs three things: the cache file exists, it parses to a non-empty
            // list, and the primary world is installed. If any is missing, or an exception occurs,
            // control falls through to HandleConnectionFailure, which ends the app. Example: a
            // cache with two worlds whose primary is not installed leads to the error dialog and
            // shutdown.
            try
            {
                string cachePath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), Config.ApplicationDataFolder, Config.WorldsCacheJSON);
                if (File.Exists(cachePath))
                {
                    var cached = JsonConvert.DeserializeObject<List<World>>(File.ReadAllText(cachePath),
                        new JsonSerializerSettings { NullValueHandling = NullValueHandling.Include, DefaultValueHandling = DefaultValueHandling.Include, MissingMemberHandling = MissingMemberHandling.Ignore });

                    if (cached != null && cached.Count > 0)
                    {
                        Core.WorldsStored = cached;
                        foreach (World w in Core.WorldsStored)
                        {
                            w.LoadConfig();
                            w.ValidateWorldFiles();
                            // Clearing both flags keeps the UI and pipeline from offering or
                            // starting updates that would need the network.
                            w.NeedUpdate = false; // sem conexão, nada é atualizado
                            w.UpdateQueue = false;
                        }

                        World? primary = Core.PrimaryWorld;
                        if (primary != null && primary.Installed)
                        {
                            Core.OfflineMode = true;
                            Log.Info("MODO OFFLINE: sem conexão com o host do launcher — usando o cache do worlds.json (só Jogar).");
                            Core.HomeWindow?.Refresh();
                            Core.MainWindow?.ShowMainWindow(false); // offline nunca auto-abre (nada foi atualizado)
                            return;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Error("Falha ao entrar em modo offline.", ex);
            }

            HandleConnectionFailure();
        }

        /// <summary>Startup queue: worlds com UpdateQueue são processados pelo pipeline. Ao final, o badge "Atualizado" aparece e, com AutoPlay, começa a contagem.</summary>
        private async Task RunStartupQueueAsync()
        {
            // Runs after the startup queue is built. Pipeline failures are only logged, so no
            // badge or countdown appears in that case.
            try
            {
                await Core.Pipeline.ProcessQueueAsync();

                World? updated = Core.PrimaryWorld;
                if (updated != null && updated.Disabled != true && updated.Installed && !updated.NeedUpdate)
                {
                    // Falls back to the internal version when no client version is installed; for
                    // example, InternalVersion 42 gives "build 42".
                    Core.HomeWindow?.ShowUpdatedBadge(updated.InstalledClientVersion ?? "build " + updated.InternalVersion);
                    if (Core.AppSettings.AutoPlay)
                        Core.HomeWindow?.BeginAutoPlayCountdown();
                }
            }
            catch (Exception ex)
            {
                Log.Error("Fila de update do startup falhou.", ex);
            }
        }

        /// <summary>
        /// MessageBox.Show blocks until the user dismisses it; the Shutdown after it raises Exit,
        /// so settings and the mutex are still handled.
        /// </summary>
        private void HandleConnectionFailure()
        {
            Log.Error("Falha de conexão com o host.");
            MessageBox.Show(
                "Não foi possível conectar ao servidor do launcher.\n" +
                "Verifique sua internet e tente novamente em alguns minutos.",
                "ZaldeRia Launcher");
            Application.Current.Shutdown();
        }

        /// <summary>Serviços/destaques do launcher: rede ou, em falha, os padrões embutidos.</summary>
        private async void LoadServices()
        {
            try
            {
                WriteDebugLine("Sending '" + Config.ServicesJSON + "' request.");

                using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(20));
                using HttpResponseMessage response = await Core.Http.GetAsync(Config.LauncherExternal + Config.ServicesJSON, cts.Token);
                response.EnsureSuccessStatusCode();
                string json = await response.Content.ReadAsStringAsync(cts.Token);

                ParseServicesJSONResponse(json);
            }
            catch (Exception ex)
            {
                Log.Error("Falha ao buscar services — usando os padrões embutidos.", ex);
                Core.HomeWindow?.ReloadFromServices();
            }
        }

        private void ParseServicesJSONResponse(string json)
        {
            try
            {
                WriteDebugLine("Received '" + Config.ServicesJSON + "' response.");

                // An empty body goes to the catch, which also reloads the home window from the
                // current services.
                if (string.IsNullOrEmpty(json))
                    throw new Exception("Malformed services received.");

                Core.AppServices = JsonConvert.DeserializeObject<Services>(json,
                    new JsonSerializerSettings { NullValueHandling = NullValueHandling.Include, DefaultValueHandling = DefaultValueHandling.Include, MissingMemberHandling = MissingMemberHandling.Ignore });

                // A literal null body becomes an empty Services object rather than a null
                // reference.
                if (Core.AppServices == null)
                    Core.AppServices = new Services();

                Core.HomeWindow?.ReloadFromServices();
            }
            catch (Exception ex)
            {
                // Serviço quebrado nunca derruba o launcher.
                Log.Error("Falha ao interpretar services.json — usando os padrões embutidos.", ex);
                Core.HomeWindow?.ReloadFromServices();
            }
        }
    }
}
