/*
 * Drives ClientPipeline against a local TestHost that serves release zips and counts requests.
 * Each test then checks the World's state and the files in the data folder. CatalogWorld builds a
 * world as the catalog would, and InstalledWorldWithUpdate first installs release one by hand with
 * a player file under accounts. Most operations first need MarkRemoteDataFresh. Tests that omit it
 * show which operations are refused and which still run.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Threading.Tasks;
using Launcher.assets;
using Launcher.classes;
using Xunit;

namespace Launcher.Tests
{
    /// <summary>
    /// The pipeline as UIHome and App call it, against a launcher host on 127.0.0.1. Each call goes
    /// through Task.Run, so no SynchronizationContext is captured and no window is reached.
    /// </summary>
    public class ClientPipelineTests : DataFolderTest
    {
        private readonly TestHost host = new TestHost();
        private readonly ClientPipeline pipeline = new ClientPipeline();

        /// <summary>
        /// Release one includes both a shell and a cmd starter, plus data/old.dat, which release
        /// two lacks.
        /// </summary>
        private static readonly byte[] ReleaseOne = Zip(new Dictionary<string, string>
        {
            ["release.json"] = "{\"ClientVersion\":\"1.0.0\"}",
            ["bin/client.sh"] = "#!/bin/sh\necho um > started.txt\n",
            ["bin/client.cmd"] = "@echo um> started.txt\r\n",
            ["data/map.dat"] = "mapa 1",
            ["data/old.dat"] = "só na versão 1",
        });

        /// <summary>
        /// Release two ships a default accounts/accounts.txt, so the update test can show that the
        /// player's copy wins over it.
        /// </summary>
        private static readonly byte[] ReleaseTwo = Zip(new Dictionary<string, string>
        {
            ["release.json"] = "{\"ClientVersion\":\"2.0.0\"}",
            ["bin/client.sh"] = "#!/bin/sh\necho dois > started.txt\n",
            ["data/map.dat"] = "mapa 2",
            ["accounts/accounts.txt"] = "padrão",
        });

        /// <summary>
        /// Core's flags are static and shared between tests, so each test starts with them cleared
        /// here.
        /// </summary>
        public ClientPipelineTests()
        {
            Core.SaveClientInfo = false;
            Core.OfflineMode = false;
        }

        public override void Dispose()
        {
            host.Dispose();
            base.Dispose();
        }

        /// <summary>A catalog entry served by the host, loaded as App loads worlds.json.</summary>
        private World CatalogWorld(string path = "client", int catalogVersion = 3)
        {
            // Executable is chosen by operating system, so the launch tests run a script that
            // works on the current platform.
            World world = new World
            {
                Name = "Mundo " + path,
                Path = path,
                Binary = "bin",
                Executable = OperatingSystem.IsWindows() ? "client.cmd" : "client.sh",
                ZIP = host.BaseUrl + path + ".zip",
                InternalVersion = catalogVersion,
                FoldersToMaintain = new List<string> { "accounts" },
            };
            world.LoadConfig();
            world.ValidateWorldFiles();
            return world;
        }

        /// <summary>Release one installed, with the player's accounts, and a signed newer release found.</summary>
        private World InstalledWorldWithUpdate(string path = "client")
        {
            InstallByHand(path, ReleaseOne);
            Directory.CreateDirectory(Path.Combine(DataFolder, path, "accounts"));
            File.WriteAllText(Path.Combine(DataFolder, path, "accounts", "accounts.txt"), "conta do jogador");
            // The catalog version is 4 here, so the update test can see the newer number stored
            // after success.
            World world = CatalogWorld(path, 4);
            Assert.True(world.Installed);
            world.NeedUpdate = true;
            return world;
        }

        private string ClientFile(string relative) => Path.Combine(DataFolder, "client", relative);

        [Fact]
        public async Task InstallDownloadsChecksAndExtractsTheRelease()
        {
            host.Files["/client.zip"] = ReleaseOne;
            World world = CatalogWorld();
            // The expected digest is computed from the served bytes, so the hash check passes.
            world.Sha256 = Convert.ToHexString(SHA256.HashData(ReleaseOne)).ToLowerInvariant();
            var phases = new HashSet<string>();
            pipeline.Changed += () =>
            {
                // Changed runs synchronously on the worker thread here. The set therefore records
                // the live state, and "download 100" shows progress reached 100.
                if (world.Downloading) phases.Add("download " + world.Progression);
                if (world.Extracting) phases.Add("extract");
            };
            pipeline.MarkRemoteDataFresh();

            // Called through Task.Run, so no SynchronizationContext is captured and no window call
            // runs.
            await Task.Run(() => pipeline.InstallAsync(world));

            Assert.True(world.Installed);
            // Install succeeded, so the catalog's version 3 is kept. The hash-mismatch test
            // instead expects 0.
            Assert.Equal(3, world.InternalVersion);
            Assert.Equal("1.0.0", world.InstalledClientVersion);
            Assert.Equal("mapa 1", File.ReadAllText(ClientFile("data/map.dat")));
            Assert.Contains("download 100", phases);
            Assert.Contains("extract", phases);
            Assert.False(pipeline.OperationInProgress);
            Assert.False(world.Downloading || world.Extracting);
            Assert.True(Core.SaveClientInfo);
            Assert.False(File.Exists(Path.Combine(DataFolder, "client.zip")));
        }

        [Fact]
        public async Task InstallWithAHashMismatchInstallsNothing()
        {
            host.Files["/client.zip"] = ReleaseOne;
            World world = CatalogWorld();
            world.Sha256 = new string('0', 64);
            pipeline.MarkRemoteDataFresh();

            await Task.Run(() => pipeline.InstallAsync(world));

            // One request shows the file was downloaded and then rejected by the hash check, not
            // refused earlier.
            Assert.Equal(1, host.Requests);
            Assert.False(world.Installed);
            Assert.Equal(0, world.InternalVersion);
            // Neither an install folder nor the zip remains after a rejected download.
            Assert.False(Directory.Exists(Path.Combine(DataFolder, "client")));
            Assert.False(File.Exists(Path.Combine(DataFolder, "client.zip")));
            // SaveClientInfo stays false because the failure path never flags it.
            Assert.False(Core.SaveClientInfo);
        }

        [Fact]
        public async Task NothingDownloadsBeforeTheCatalogWasFetched()
        {
            host.Files["/client.zip"] = ReleaseTwo;
            World fresh = CatalogWorld();
            World installed = InstalledWorldWithUpdate("other");

            await Task.Run(() => pipeline.InstallAsync(fresh));
            await Task.Run(() => pipeline.UpdateAsync(installed));
            await Task.Run(() => pipeline.RepairAsync(installed));

            // No MarkRemoteDataFresh call, so all three operations are refused before any request
            // is made.
            Assert.Equal(0, host.Requests);
            Assert.False(fresh.Installed);
            Assert.Equal("1.0.0", installed.InstalledClientVersion);
        }

        [Fact]
        public async Task UpdateReplacesTheFilesAndKeepsFoldersToMaintain()
        {
            host.Files["/client.zip"] = ReleaseTwo;
            World world = InstalledWorldWithUpdate();
            world.UpdateFailed = true;
            bool backupSeen = false;
            // Records whether a backup existed at some Changed event during the update.
            pipeline.Changed += () => backupSeen |= world.Updating && world.Backup != null;
            pipeline.MarkRemoteDataFresh();

            await Task.Run(() => pipeline.UpdateAsync(world));

            Assert.Equal("2.0.0", world.InstalledClientVersion);
            Assert.Equal("mapa 2", File.ReadAllText(ClientFile("data/map.dat")));
            Assert.False(File.Exists(ClientFile("data/old.dat")));
            // The player's accounts file survives even though release two ships its own.
            Assert.Equal("conta do jogador", File.ReadAllText(ClientFile("accounts/accounts.txt")));
            Assert.Equal(4, world.InternalVersion);
            Assert.False(world.NeedUpdate);
            Assert.False(world.UpdateFailed);
            Assert.False(world.Updating);
            Assert.True(backupSeen);
            Assert.Null(world.Backup);
            // The backup zip is gone after a successful update too.
            Assert.False(File.Exists(Path.Combine(DataFolder, Config.WorldBackupZIP)));
        }

        [Fact]
        public async Task UpdateWhoseDownloadFailsKeepsTheOldFiles()
        {
            // The host serves no /client.zip, so the download fails after a single request.
            World world = InstalledWorldWithUpdate();
            pipeline.MarkRemoteDataFresh();

            await Task.Run(() => pipeline.UpdateAsync(world));

            Assert.Equal(1, host.Requests);
            Assert.True(world.UpdateFailed);
            Assert.True(world.Installed);
            Assert.Equal("1.0.0", world.InstalledClientVersion);
            // The old files are untouched, since nothing is deleted before the download succeeds.
            Assert.Equal("só na versão 1", File.ReadAllText(ClientFile("data/old.dat")));
            Assert.Equal("conta do jogador", File.ReadAllText(ClientFile("accounts/accounts.txt")));
            Assert.Equal(0, world.InternalVersion);
            Assert.False(pipeline.OperationInProgress);
        }

        [Fact]
        public async Task UpdateWithABrokenReleaseRestoresTheBackup()
        {
            // Three bytes, with no Sha256 set, pass the download but fail to open as a zip. This
            // failure comes after deletion, so the restore path runs.
            host.Files["/client.zip"] = new byte[] { 1, 2, 3 };
            World world = InstalledWorldWithUpdate();
            pipeline.MarkRemoteDataFresh();

            await Task.Run(() => pipeline.UpdateAsync(world));

            Assert.True(world.UpdateFailed);
            // Only the restored backup is left, so the world no longer counts as installed.
            Assert.False(world.Installed);
            Assert.Equal("conta do jogador", File.ReadAllText(ClientFile("accounts/accounts.txt")));
            Assert.False(File.Exists(Path.Combine(DataFolder, Config.WorldBackupZIP)));
        }

        [Fact]
        public async Task RepairRestoresMissingFilesAndClearsTheFailedUpdate()
        {
            host.Files["/client.zip"] = ReleaseOne;
            World world = InstalledWorldWithUpdate();
            world.NeedUpdate = false;
            world.UpdateFailed = true;
            // Removes a release file so the repair can be seen putting it back.
            File.Delete(ClientFile("data/map.dat"));
            bool repairing = false;
            pipeline.Changed += () => repairing |= world.Repairing && world.Downloading;
            pipeline.MarkRemoteDataFresh();

            await Task.Run(() => pipeline.RepairAsync(world));

            Assert.True(repairing);
            Assert.Equal("mapa 1", File.ReadAllText(ClientFile("data/map.dat")));
            Assert.Equal("conta do jogador", File.ReadAllText(ClientFile("accounts/accounts.txt")));
            Assert.False(world.UpdateFailed);
            Assert.False(world.Repairing);
        }

        [Fact]
        public async Task UninstallRemovesTheWholeInstall()
        {
            // The uninstall needs no MarkRemoteDataFresh, so it runs without one.
            World world = InstalledWorldWithUpdate();
            world.UpdateFailed = true;
            bool removing = false;
            // The removing flag turns true only once deletion reported a non-zero file count.
            pipeline.Changed += () => removing |= world.Removing && world.TupleProgress?.Item1 > 0;

            await Task.Run(() => pipeline.UninstallAsync(world));

            Assert.True(removing);
            Assert.False(Directory.Exists(Path.Combine(DataFolder, "client")));
            Assert.False(world.Installed || world.NeedUpdate || world.UpdateFailed);
            Assert.Equal(0, world.InternalVersion);
            Assert.True(Core.SaveClientInfo);
        }

        [Fact]
        public async Task PlayStartsTheClientInItsFolder()
        {
            InstallByHand("client", ReleaseOne);
            World world = CatalogWorld();
            bool launching = false;
            pipeline.Changed += () => launching |= pipeline.IsLaunchingClient;

            // PlayAsync doesn't go through BeginOperation, so it runs without MarkRemoteDataFresh.
            await Task.Run(() => pipeline.PlayAsync(world, false));

            string marker = ClientFile("bin/started.txt");
            // The client runs on its own, so the test polls for up to 50 × 100 ms, or 5 seconds,
            // for its marker file.
            for (int i = 0; i < 50 && !File.Exists(marker); i++) await Task.Delay(100);
            // The script writes into its working folder, so finding the marker under bin shows
            // that WorkingDirectory was applied.
            Assert.Equal("um", File.ReadAllText(marker).Trim());
            Assert.True(launching);
            Assert.False(pipeline.IsLaunchingClient);
        }

        [Fact]
        public async Task LaunchWithoutTheExecutableRevalidatesTheWorld()
        {
            InstallByHand("client", ReleaseOne);
            World world = CatalogWorld();
            File.Delete(Path.Combine(DataFolder, "client", "bin", world.Executable));

            // closeApp is true, but there is no captured context, so no shutdown is posted.
            await Task.Run(() => pipeline.LaunchAsync(world, true, "teste"));

            // The world is revalidated after the executable is missing and no longer counts as
            // installed.
            Assert.False(world.Installed);
            Assert.False(pipeline.IsLaunchingClient);
        }

        [Fact]
        public async Task QueueUpdatesQueuedWorldsAndSkipsOneCancelledMeanwhile()
        {
            host.Files["/first.zip"] = ReleaseTwo;
            host.Files["/second.zip"] = ReleaseTwo;
            World first = InstalledWorldWithUpdate("first");
            World second = InstalledWorldWithUpdate("second");
            first.UpdateQueue = true;
            second.UpdateQueue = true;
            Core.WorldsStored = new List<World> { first, second };
            // The player clicks "Na fila (clique para cancelar)" while the first world updates.
            pipeline.Changed += () => { if (first.Downloading) second.UpdateQueue = false; };
            pipeline.MarkRemoteDataFresh();

            await Task.Run(() => pipeline.ProcessQueueAsync());

            // Only the first world's zip was requested, so the second world was skipped.
            Assert.Equal(1, host.Requests);
            Assert.False(first.UpdateQueue);
            Assert.Equal("2.0.0", first.InstalledClientVersion);
            Assert.Equal("1.0.0", second.InstalledClientVersion);
        }
    }
}
