/*
 * Each test deserializes a catalog entry, calls LoadConfig to merge the state saved in the worlds
 * file, and calls ValidateWorldFiles to check the data folder, which sets Installed, Disabled and
 * NeedUpdate. DataFolderTest gives every test a fresh data folder, so files laid out in one test
 * are never seen by another.
 */
using System;
using System.IO;
using Launcher.classes;
using Newtonsoft.Json;
using Xunit;

namespace Launcher.Tests
{
    /// <summary>
    /// World as App.ParseWorldsJSONResponse uses it: LoadConfig, then ValidateWorldFiles.
    /// </summary>
    public class WorldTests : DataFolderTest
    {
        private static World Catalog(string json) => JsonConvert.DeserializeObject<World>(json);

        /// <summary>
        /// The closing brace is left off so tests can append fields and then "}". Json.NET keeps
        /// the last value of a repeated key, so an appended ZIP or Path overrides the one here.
        /// </summary>
        private const string Entry = "{\"Name\":\"Teste\",\"Path\":\"client\",\"Binary\":\"bin\",\"Executable\":\"client.exe\",\"ZIP\":\"http://127.0.0.1/client.zip\",\"InternalVersion\":7";

        /// <summary>
        /// The layout matches Entry: Path "client", Binary "bin" and Executable "client.exe". The
        /// release file supplies the ClientVersion that the world reports as installed.
        /// </summary>
        private void LayOutClient(string clientVersion)
        {
            Directory.CreateDirectory(Path.Combine(DataFolder, "client", "bin"));
            File.WriteAllText(Path.Combine(DataFolder, "client", "bin", "client.exe"), "x");
            File.WriteAllText(Path.Combine(DataFolder, "client", Config.ReleaseJSON), "{\"ClientVersion\":\"" + clientVersion + "\"}");
        }

        [Fact]
        public void InstalledWorldIsFoundAndItsReleaseVersionRead()
        {
            World world = Catalog(Entry + "}");
            world.LoadConfig();
            world.ValidateWorldFiles();
            // Nothing is on disk yet. The same object is validated again after the files appear,
            // which shows that ValidateWorldFiles rechecks the folder on each call.
            Assert.False(world.Installed);

            LayOutClient("1.2.3");
            world.ValidateWorldFiles();

            Assert.True(world.Installed);
            Assert.Equal("1.2.3", world.InstalledClientVersion);
            Assert.Null(world.Disabled);
        }

        [Fact]
        public void MissingZipOrUnsafePathDisablesTheWorld()
        {
            // These cover a null ZIP, a Path that climbs out of the data folder, and a Path with a
            // subfolder; each one must disable the world.
            World noZip = Catalog(Entry + ",\"ZIP\":null}");
            World escaping = Catalog(Entry + ",\"Path\":\"..\"}");
            World nested = Catalog(Entry + ",\"Path\":\"a/b\"}");

            foreach (World world in new[] { noZip, escaping, nested })
            {
                world.LoadConfig();
                world.ValidateWorldFiles();
                Assert.True(world.Disabled);
                Assert.False(world.Installed);
            }
        }

        [Fact]
        public void NewerReleaseWithoutAValidSignatureIsNotOffered()
        {
            LayOutClient("1.0.0");
            // The installed version is 1.0.0 and the catalog offers 2.0.0. Whether the signature
            // is absent, 64 decodable bytes, or not base64 at all, the world stays installed but
            // NeedUpdate stays false.
            World unsigned = Catalog(Entry + ",\"ClientVersion\":\"2.0.0\"}");
            World forged = Catalog(Entry + ",\"ClientVersion\":\"2.0.0\",\"Signature\":\"" + Convert.ToBase64String(new byte[64]) + "\"}");
            World garbled = Catalog(Entry + ",\"ClientVersion\":\"2.0.0\",\"Signature\":\"not base64!\"}");

            foreach (World world in new[] { unsigned, forged, garbled })
            {
                world.LoadConfig();
                world.ValidateWorldFiles();
                Assert.True(world.Installed);
                Assert.False(world.NeedUpdate);
            }
        }

        [Fact]
        public void FutureAvailableAtUtcHidesTheRelease()
        {
            // With this fixed instant, the first release time is twelve hours later and the second
            // is one hour earlier.
            DateTimeOffset now = new DateTimeOffset(2026, 12, 14, 12, 0, 0, TimeSpan.Zero);

            Assert.False(Catalog(Entry + ",\"AvailableAtUtc\":\"2026-12-15T00:00:00Z\"}").IsReleaseAvailable(now));
            Assert.True(Catalog(Entry + ",\"AvailableAtUtc\":\"2026-12-14T11:00:00Z\"}").IsReleaseAvailable(now));
            // An unreadable date is treated as available rather than hiding the release forever.
            Assert.True(Catalog(Entry + ",\"AvailableAtUtc\":\"amanhã\"}").IsReleaseAvailable(now));
        }

        [Fact]
        public void LoadConfigTakesTheSavedVersionAndFavoriteByName()
        {
            Directory.CreateDirectory(DataFolder);
            File.WriteAllText(Path.Combine(DataFolder, Config.WorldsJSON),
                "[{\"name\":\"Outro\",\"internalversion\":9,\"favorite\":true},{\"name\":\"Teste\",\"internalversion\":5,\"favorite\":false}]");
            World world = Catalog(Entry + "}");

            // The entry matches "Teste" by name, even though the saved keys are lowercase. The
            // saved internalversion 5 replaces the catalog's 7, which moves to NewestVersion.
            // Calling LoadConfig twice must give the same result.
            world.LoadConfig();
            world.LoadConfig();

            Assert.Equal(5, world.InternalVersion);
            Assert.Equal(7, world.NewestVersion);
            Assert.False(world.Favorite);

            // A name missing from the file gets InternalVersion 0 and Favorite true.
            World unknown = Catalog(Entry + ",\"Name\":\"Novo\"}");
            unknown.LoadConfig();
            Assert.Equal(0, unknown.InternalVersion);
            Assert.True(unknown.Favorite);
        }

        [Fact]
        public void CapturePolicyTakesAStringAnArrayAndDropsBlanks()
        {
            // Values are trimmed, and in an array, numbers, empty strings and nulls are dropped.
            Assert.Equal(new[] { "screen" }, Catalog("{\"CapturePolicy\":\" screen \"}").CapturePolicy);
            Assert.Equal(new[] { "a", "b" }, Catalog("{\"CapturePolicy\":[\" a \",3,\"\",null,\"b\"]}").CapturePolicy);
            Assert.Empty(Catalog("{\"CapturePolicy\":\"   \"}").CapturePolicy);
            Assert.Empty(Catalog("{\"CapturePolicy\":null}").CapturePolicy);
            Assert.Empty(Catalog("{}").CapturePolicy);
        }
    }
}
