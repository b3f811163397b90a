/*
 * Runs install, update, repair and uninstall of a world's client one at a time, and starts the
 * client. BeginOperation admits an operation only when no other is running and, for operations
 * that download, only after MarkRemoteDataFresh. It also captures the caller's
 * SynchronizationContext, which RaiseChanged and OnUi later post to. The file work runs on
 * Task.Run, and progress is reported through the World's phase flags, Progression and
 * TupleProgress. EndOperation clears all of these in each operation's finally block. LaunchAsync
 * has its own IsLaunchingClient guard, and its checks and calls don't go through BeginOperation.
 */
using Launcher.assets;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Launcher.classes
{
    /// <summary>
    /// Installs, updates, repairs, uninstalls and starts a world's client. The work itself never
    /// touches a window: Changed and the few calls into the windows go through the
    /// SynchronizationContext captured when an operation starts.
    /// </summary>
    public class ClientPipeline
    {
        /// <summary>
        /// Raised on the UI thread at each phase and each progress step.
        /// </summary>
        public event Action Changed;

        /// <summary>
        /// Set by BeginOperation and cleared by EndOperation. While it is true, every other
        /// install, update, repair, uninstall and launch request returns without doing anything.
        /// </summary>
        public bool OperationInProgress { get; private set; }

        public bool IsLaunchingClient { get; private set; }

        /// <summary>
        /// Set once worlds.json was fetched in this session; offline mode never sets it, so nothing
        /// is downloaded from a cached catalog.
        /// </summary>
        private bool RemoteDataFresh;

        /// <summary>
        /// Reassigned at the start of each operation and each launch. It is null when the caller
        /// had no SynchronizationContext, as with Task.Run callers.
        /// </summary>
        private SynchronizationContext Context;

        public void MarkRemoteDataFresh()
        {
            this.RemoteDataFresh = true;
        }

        /// <summary>
        /// Fila do startup: um mundo por vez; o que o jogador tirou da fila enquanto outro
        /// atualizava é pulado.
        /// </summary>
        public async Task ProcessQueueAsync()
        {
            // ToList iterates a snapshot of the list, while UpdateQueue is read fresh for each
            // world. A world whose flag the player clears during an earlier world's update is
            // therefore skipped.
            foreach (World world in Core.WorldsStored.ToList())
            {
                if (!world.UpdateQueue) continue;
                world.UpdateQueue = false;
                // Each update is awaited before the next world is checked. UpdateAsync would
                // refuse to start while another operation is still in progress.
                await this.UpdateAsync(world);
            }
        }

        public async Task InstallAsync(World world)
        {
            if (!this.BeginOperation(world, "instalação", true)) return;

            string zipPath = GetDownloadPath(world);
            // This is read before GetInstallRoot(true) below runs. The catch then deletes only a
            // folder this install would have made, and leaves an existing one alone.
            bool rootExisted = world.GetInstallRoot(false) != null;
            try
            {
                Log.Info("Mundo '" + world.Name + "': instalando a partir de " + world.ZIP);
                await this.DownloadAsync(world, zipPath);
                // This runs only after the download and the hash check have passed, so a failed
                // download reaches the catch before any root is requested here.
                string root = world.GetInstallRoot(true);
                await Task.Run(() => this.Extract(world, zipPath, root));
                CompleteRelease(world);
                Log.Info("Mundo '" + world.Name + "': instalado.");
            }
            catch (Exception ex)
            {
                Log.Error("Mundo '" + world.Name + "': instalação falhou.", ex);
                if (!rootExisted) TryDeleteDirectory(world.GetInstallRoot(false));
                // Re-reads the world's state from disk after a failed install.
                world.ValidateWorldFiles();
            }
            finally
            {
                // The downloaded zip is removed whether the install succeeded or failed.
                SelfUpdater.TryDelete(zipPath);
                this.EndOperation(world);
            }
        }

        public Task UpdateAsync(World world)
        {
            return this.ReplaceFilesAsync(world, false);
        }

        public Task RepairAsync(World world)
        {
            return this.ReplaceFilesAsync(world, true);
        }

        /// <summary>
        /// Update and repair: backup of FoldersToMaintain, download, old files removed, the
        /// release extracted, the backup restored over it. A failed download leaves the installed
        /// files untouched.
        /// </summary>
        private async Task ReplaceFilesAsync(World world, bool repair)
        {
            string operation = repair ? "reparo" : "atualização";
            if (!this.BeginOperation(world, operation, true)) return;

            string zipPath = GetDownloadPath(world);
            bool filesRemoved = false;
            string root = null;
            // Exactly one of Updating and Repairing is set, so the UI can tell which operation is
            // running. EndOperation clears both.
            world.Updating = !repair;
            world.Repairing = repair;
            this.RaiseChanged();
            try
            {
                Log.Info("Mundo '" + world.Name + "': " + operation + " a partir de " + world.ZIP);
                // With no install folder, this throws before any backup or download happens.
                // filesRemoved is still false at that point, so nothing is restored.
                root = world.GetInstallRoot(false) ?? throw new DirectoryNotFoundException("Pasta do client não encontrada.");
                // The backup is made before the download. CreateBackup sets world.Backup, which
                // the finally block deletes.
                await Task.Run(() => CreateBackup(world, root));
                await this.DownloadAsync(world, zipPath);

                // Set before any file is deleted. From here on, any failure restores the backup
                // over whatever deletion or extraction left behind.
                filesRemoved = true;
                await Task.Run(() => this.DeleteFiles(world, root, false));
                await Task.Run(() => this.Extract(world, zipPath, root));
                await Task.Run(() => this.RestoreBackup(world, root));

                CompleteRelease(world);
                Log.Info("Mundo '" + world.Name + "': " + operation + " concluído.");
            }
            catch (Exception ex)
            {
                Log.Error("Mundo '" + world.Name + "': " + operation + " falhou.", ex);
                // Only a failed update sets UpdateFailed. A failed repair leaves it as it was.
                if (!repair) world.UpdateFailed = true;
                if (filesRemoved)
                {
                    try
                    {
                        await Task.Run(() => this.RestoreBackup(world, root));
                    }
                    catch (Exception restoreEx)
                    {
                        Log.Error("Mundo '" + world.Name + "': não deu para restaurar o backup " + world.Backup, restoreEx);
                    }
                }
                world.ValidateWorldFiles();
                // Posted only when a context was captured. Without one, as in the tests, no window
                // is asked to highlight Repair.
                if (!repair) this.OnUi(() => Core.HomeWindow?.HighlightRepair());
            }
            finally
            {
                // The backup zip is discarded after both success and failure, and world.Backup is
                // cleared so no later step sees it.
                if (world.Backup != null)
                {
                    SelfUpdater.TryDelete(world.Backup);
                    world.Backup = null;
                }
                SelfUpdater.TryDelete(zipPath);
                this.EndOperation(world);
            }
        }

        public async Task UninstallAsync(World world)
        {
            // needsRemoteData is false, so an uninstall also runs when worlds.json wasn't fetched
            // this session.
            if (!this.BeginOperation(world, "desinstalação", false)) return;

            try
            {
                string root = world.GetInstallRoot(false);
                if (root != null)
                    await Task.Run(() => this.DeleteFiles(world, root, true));

                world.Installed = false;
                world.NeedUpdate = false;
                world.UpdateFailed = false;
                world.InternalVersion = 0;
                // Flags the changed install state so that it gets saved.
                Core.SaveClientInfo = true;
                Log.Info("Mundo '" + world.Name + "': desinstalado.");
            }
            catch (Exception ex)
            {
                Log.Error("Mundo '" + world.Name + "': desinstalação falhou.", ex);
                world.ValidateWorldFiles();
            }
            finally
            {
                this.EndOperation(world);
            }
        }

        public Task PlayAsync(World world, bool closeApp)
        {
            // With no InstalledClientVersion the text uses the build number. For example,
            // InternalVersion 3 gives "Jogar — versão instalada build 3".
            return this.LaunchAsync(world, closeApp, "Jogar — versão instalada " + (world.InstalledClientVersion ?? "build " + world.InternalVersion));
        }

        public async Task LaunchAsync(World world, bool closeApp, string reason)
        {
            // A launch during any operation, or during another launch, is ignored without logging.
            if (this.OperationInProgress || this.IsLaunchingClient) return;

            this.Context = SynchronizationContext.Current;
            Log.Info("Mundo '" + world.Name + "': iniciando o client (" + reason + ").");
            this.IsLaunchingClient = true;
            this.RaiseChanged();
            bool started = false;
            try
            {
                // Also returns the folder that becomes the client's working directory. A null
                // result means the executable is missing.
                string executable = world.GetExecutablePath(out string directory);
                if (executable == null)
                {
                    Log.Error("Mundo '" + world.Name + "': executável do client não encontrado — é preciso reparar.");
                    world.ValidateWorldFiles();
                    this.OnUi(() => Core.HomeWindow?.HighlightRepair());
                    // The finally block below still clears IsLaunchingClient and raises Changed
                    // after this early return.
                    return;
                }

                await Task.Run(() =>
                {
                    // UseShellExecute is false, so FileName is run directly. The using block
                    // disposes only the Process object, not the client, and the launch doesn't
                    // wait for the client to exit.
                    using (Process.Start(new ProcessStartInfo { FileName = executable, WorkingDirectory = directory, UseShellExecute = false })) { }
                });
                started = true;
            }
            catch (Exception ex)
            {
                Log.Error("Mundo '" + world.Name + "': falha ao iniciar o client.", ex);
            }
            finally
            {
                this.IsLaunchingClient = false;
                this.RaiseChanged();
            }

            // The launcher shuts down only after a successful start. Without a captured context,
            // OnUi does nothing and the app stays open.
            if (started && closeApp)
                this.OnUi(() => System.Windows.Application.Current.Shutdown());
        }

        /// <summary>
        /// The checks run in order: busy, then stale catalog. Either one makes the operation return
        /// false before Context or OperationInProgress change.
        /// </summary>
        private bool BeginOperation(World world, string operation, bool needsRemoteData)
        {
            if (this.OperationInProgress)
            {
                Log.Info("Mundo '" + world.Name + "': " + operation + " ignorada — outra operação em andamento.");
                return false;
            }
            if (needsRemoteData && !this.RemoteDataFresh)
            {
                Log.Error("Mundo '" + world.Name + "': " + operation + " bloqueada — o worlds.json não foi buscado nesta sessão.");
                return false;
            }

            // Captured on the thread that called the public method. Changed and the window calls
            // for this operation are posted there.
            this.Context = SynchronizationContext.Current;
            this.OperationInProgress = true;
            return true;
        }

        /// <summary>
        /// Resets every phase flag and both progress values whichever of them the operation
        /// actually set. OperationInProgress is cleared before the final Changed, so handlers
        /// already see the pipeline idle.
        /// </summary>
        private void EndOperation(World world)
        {
            world.Downloading = false;
            world.Extracting = false;
            world.Removing = false;
            world.Updating = false;
            world.Repairing = false;
            world.Progression = 0;
            world.TupleProgress = null;
            this.OperationInProgress = false;
            this.RaiseChanged();
        }

        /// <summary>
        /// Post runs the handlers later on the UI thread, so they read the world's fields as they
        /// are then, not as they were when posted. Without a context, the handlers run
        /// synchronously on the worker thread.
        /// </summary>
        private void RaiseChanged()
        {
            if (this.Context != null)
                this.Context.Post(_ => this.Changed?.Invoke(), null);
            else
                this.Changed?.Invoke();
        }

        /// <summary>
        /// Window calls only run on the captured UI context; without one there is no window.
        /// </summary>
        private void OnUi(Action action)
        {
            this.Context?.Post(_ => action(), null);
        }

        private static void CompleteRelease(World world)
        {
            // When NewestVersion is null, InternalVersion keeps its current value.
            if (world.NewestVersion.HasValue)
                world.InternalVersion = world.NewestVersion.Value;
            world.ValidateWorldFiles();
            world.UpdateFailed = false;
            Core.SaveClientInfo = true;
        }

        private static string GetDataFolder()
        {
            string folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), Config.ApplicationDataFolder);
            Directory.CreateDirectory(folder);
            return folder;
        }

        private static string GetDownloadPath(World world)
        {
            // For example, a world Path of "client" downloads to client.zip inside the launcher
            // data folder.
            return Path.Combine(GetDataFolder(), world.Path + ".zip");
        }

        /// <summary>
        /// Downloads world.ZIP to zipPath with Progression from the Content-Length; a set Sha256
        /// must match the file.
        /// </summary>
        private async Task DownloadAsync(World world, string zipPath)
        {
            world.Downloading = true;
            world.Progression = 0;
            this.RaiseChanged();

            // No time cap, unlike the launcher's own update: a client download may rightly take
            // longer.
            string actualHash = await SelfUpdater.DownloadWithSha256Async(world.ZIP, zipPath, (_, percent) =>
            {
                // Called from the download with its percentage. Each call raises Changed, so the
                // UI is not throttled here.
                world.Progression = percent;
                this.RaiseChanged();
            }, Timeout.InfiniteTimeSpan);

            world.Downloading = false;
            // An empty or null Sha256 skips the check. The hex comparison ignores case, so
            // lower-case and upper-case digests both match.
            if (!string.IsNullOrEmpty(world.Sha256) && !string.Equals(actualHash, world.Sha256, StringComparison.OrdinalIgnoreCase))
                throw new HashMismatchException("SHA-256 do client não confere. Esperado: " + world.Sha256 + " | Obtido: " + actualHash);
        }

        private void Extract(World world, string zipPath, string root)
        {
            world.Extracting = true;
            // The trailing separator stops a sibling such as "...\client2" from passing as if it
            // were inside "...\client".
            string fullRoot = Path.GetFullPath(root) + Path.DirectorySeparatorChar;
            using (ZipArchive archive = ZipFile.OpenRead(zipPath))
            {
                int total = archive.Entries.Count;
                int done = 0;
                int lastPercent = -1;
                this.SetTupleProgress(world, total, done, ref lastPercent);
                foreach (ZipArchiveEntry entry in archive.Entries)
                {
                    string target = Path.GetFullPath(Path.Combine(root, entry.FullName));
                    // An entry that resolves outside root, such as "../x.dat", throws before
                    // anything is written for it. Entries extracted before it stay on disk.
                    if (!target.StartsWith(fullRoot, StringComparison.OrdinalIgnoreCase))
                        throw new IOException("Entrada do zip fora da pasta do client: " + entry.FullName);

                    // An entry whose Name is empty is a folder entry, such as "data/", so only the
                    // folder is created.
                    if (entry.Name.Length == 0)
                    {
                        Directory.CreateDirectory(target);
                    }
                    else
                    {
                        Directory.CreateDirectory(Path.GetDirectoryName(target));
                        // Existing files are overwritten, which lets a repair extract over
                        // whatever files remain.
                        entry.ExtractToFile(target, true);
                    }
                    this.SetTupleProgress(world, total, ++done, ref lastPercent);
                }
            }
            world.Extracting = false;
        }

        /// <summary>
        /// Deletes every file under root with TupleProgress = (files, deleted), then its folders;
        /// removeRoot deletes root itself too.
        /// </summary>
        private void DeleteFiles(World world, string root, bool removeRoot)
        {
            world.Removing = true;
            // All files are listed up front, which gives the total used for TupleProgress.
            string[] files = Directory.GetFiles(root, "*", SearchOption.AllDirectories);
            int lastPercent = -1;
            this.SetTupleProgress(world, files.Length, 0, ref lastPercent);
            for (int i = 0; i < files.Length; i++)
            {
                File.Delete(files[i]);
                this.SetTupleProgress(world, files.Length, i + 1, ref lastPercent);
            }

            // Subfolders are deleted after their files. Root stays unless removeRoot is true, so
            // an update can extract into the same folder.
            foreach (string directory in Directory.GetDirectories(root))
                Directory.Delete(directory, true);
            if (removeRoot)
                Directory.Delete(root, true);
            world.Removing = false;
        }

        private void SetTupleProgress(World world, long total, long done, ref int lastPercent)
        {
            world.TupleProgress = Tuple.Create(total, done);
            // Changed is raised only when the whole percentage changes. For example, with total
            // 400, done values 1 to 3 all give 0, which was already reported, and done 4 gives 1.
            // A total of 0 reports 0.
            int percent = total > 0 ? (int)(done * 100 / total) : 0;
            if (percent == lastPercent) return;
            lastPercent = percent;
            this.RaiseChanged();
        }

        /// <summary>
        /// Zips the FoldersToMaintain found under root, with paths relative to it, into the data
        /// folder; world.Backup holds the zip.
        /// </summary>
        private static void CreateBackup(World world, string root)
        {
            // Every world uses the same fixed backup name. Any earlier backup file is deleted
            // first.
            string backup = Path.Combine(GetDataFolder(), Config.WorldBackupZIP);
            if (File.Exists(backup)) File.Delete(backup);
            using (ZipArchive archive = ZipFile.Open(backup, ZipArchiveMode.Create))
            {
                // A null FoldersToMaintain backs up nothing. Folders missing under root are
                // skipped.
                foreach (string folder in world.FoldersToMaintain ?? new List<string>())
                {
                    string source = Path.Combine(root, folder);
                    if (!Directory.Exists(source)) continue;
                    foreach (string file in Directory.GetFiles(source, "*", SearchOption.AllDirectories))
                        archive.CreateEntryFromFile(file, Path.GetRelativePath(root, file).Replace('\\', '/'));
                }
            }
            // Set only after the archive has been disposed and written.
            world.Backup = backup;
        }

        private void RestoreBackup(World world, string root)
        {
            // Returns quietly when there is no backup, for example when the failure happened
            // before CreateBackup finished.
            if (world.Backup == null || !File.Exists(world.Backup)) return;
            world.Extracting = true;
            // A (0, 0) pair signals a restore with no per-file count.
            world.TupleProgress = Tuple.Create(0L, 0L);
            this.RaiseChanged();
            // Overwrite is on, so the player's kept files replace any default copies the release
            // just extracted.
            ZipFile.ExtractToDirectory(world.Backup, root, true);
            world.Extracting = false;
        }

        private static void TryDeleteDirectory(string path)
        {
            try
            {
                if (path != null && Directory.Exists(path)) Directory.Delete(path, true);
            }
            catch (Exception ex)
            {
                Log.Error("Não consegui apagar a pasta: " + path, ex);
            }
        }
    }
}
