/*
 * A world entry comes from the remote configuration, is merged with local preferences by
 * LoadConfig, and is checked against the disk by ValidateWorldFiles. ValidateWorldFiles sets the
 * launcher-only flags Installed, NeedUpdate and Disabled. Install paths are built under the local
 * application-data folder from Path, Binary and Executable, each checked to be one safe name. An
 * update is offered only when the remote version is newer, its release time has passed, and an
 * ECDSA signature over the release fields verifies. LoadConfig must run before validation because
 * it moves the remote InternalVersion into NewestVersion.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using Launcher.assets;
using static Launcher.assets.Enums;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Launcher.classes
{
    public class World
    {
        /// <summary>
        /// Starts true, so a world with no saved preferences counts as a favourite.
        /// </summary>
        [JsonProperty("Favorite")]
        public bool Favorite { get; set; } = true;

        [JsonProperty("Name")]
        public string Name { get; set; }

        [JsonProperty("Version")]
        public string Version { get; set; }

        [JsonProperty("Website")]
        public string Website { get; set; }

        [JsonProperty("Binary")]
        public string Binary { get; set; }

        [JsonProperty("Path")]
        public string Path { get; set; }

        [JsonProperty("ZIP")]
        public string ZIP { get; set; }

        [JsonProperty("Executable")]
        public string Executable { get; set; }

        [JsonProperty("FoldersToMaintain")]
        public List<string> FoldersToMaintain { get; set; }

        [JsonProperty("Region")]
        public WorldRegions? Region { get; set; }

        [JsonProperty("Type")]
        public WorldTypes? Type { get; set; }

        [JsonProperty("Disabled")]
        public bool? Disabled { get; set; }

        [JsonProperty("PortraitUri")]
        public string PortraitUri { get; set; }

        [JsonProperty("BackgroundUri")]
        public string BackgroundUri { get; set; }

        [JsonProperty("LogoUri")]
        public string LogoUri { get; set; }

        // Plain version number, used when no comparable client version is known.
        [JsonProperty("InternalVersion"), DefaultValue(0)]
        public int InternalVersion { get; set; }

        // Released-version fields. ClientVersion, ZIP, Sha256 and AvailableAtUtc are
        // covered by the signature.
        [JsonProperty("ClientVersion")]
        public string ClientVersion { get; set; }

        [JsonProperty("Sha256")]
        public string Sha256 { get; set; }

        [JsonProperty("AvailableAtUtc")]
        public string AvailableAtUtc { get; set; }

        [JsonProperty("Signature")]
        public string Signature { get; set; }

        /// <summary>
        /// Kept as a raw token because the field may be a single string or an array; CapturePolicy
        /// normalises it.
        /// </summary>
        [JsonProperty("CapturePolicy")]
        public JToken CapturePolicyRaw { get; set; }

        [JsonProperty("PolicySequence"), DefaultValue(0)]
        public int PolicySequence { get; set; }

        [JsonIgnore]
        public List<string> CapturePolicy
        {
            // Builds a new list on every read, so changes to the returned list are not kept. For
            // example, ["  a ", 5, ""] gives ["a"], and a lone " b " gives ["b"].
            get
            {
                var policy = new List<string>();
                var raw = CapturePolicyRaw;
                if (raw == null || raw.Type == JTokenType.Null || raw.Type == JTokenType.Undefined)
                    return policy;

                if (raw.Type == JTokenType.Array)
                {
                    foreach (var item in (JArray)raw)
                        AppendPolicyItem(policy, item);
                    return policy;
                }

                AppendPolicyItem(policy, raw);
                return policy;
            }
        }

        private static void AppendPolicyItem(List<string> target, JToken token)
        {
            // Numbers, objects and nested arrays are skipped silently.
            if (token == null || token.Type != JTokenType.String)
                return;

            var value = ((string)token ?? "").Trim();
            if (value.Length > 0)
                target.Add(value);
        }

        // Launcher-owned state: never serialized.
        [JsonIgnore]
        public bool Installed { get; set; }

        [JsonIgnore]
        public bool NeedUpdate { get; set; }

        [JsonIgnore]
        public bool Downloading { get; set; }

        [JsonIgnore]
        public bool Extracting { get; set; }

        [JsonIgnore]
        public bool Removing { get; set; }

        [JsonIgnore]
        public bool Repairing { get; set; }

        [JsonIgnore]
        public bool Updating { get; set; }

        [JsonIgnore]
        public bool UpdateQueue { get; set; }

        [JsonIgnore]
        public bool UpdateFailed { get; set; }

        [JsonIgnore]
        public string Backup { get; set; }

        [JsonIgnore]
        public Tuple<long, long> TupleProgress { get; set; }

        [JsonIgnore]
        public int Progression { get; set; }

        [JsonIgnore]
        public int? NewestVersion { get; set; }

        // Version actually installed on disk, as declared by the client itself in
        // client_release.json.
        [JsonIgnore]
        public string InstalledClientVersion { get; private set; }

        [JsonIgnore]
        public string RemoteVersionLabel
        {
            get
            {
                // Prefers ClientVersion. Without it, the numeric NewestVersion is shown, and "?"
                // when neither is known.
                string remote = string.IsNullOrEmpty(ClientVersion) ? NewestVersion?.ToString() : ClientVersion;
                return remote ?? "?";
            }
        }

        /// <summary>
        /// Only Name, InternalVersion and Favorite are copied; LoadConfig reads back exactly these,
        /// matched by Name.
        /// </summary>
        public World CreateInternalConfig()
        {
            // The local worlds.json keeps minimal preferences only.
            return new World()
            {
                Name = Name,
                InternalVersion = InternalVersion,
                Favorite = Favorite,
            };
        }

        public void LoadConfig()
        {
            try
            {
                // On the first call, the InternalVersion that came from the remote config moves
                // into NewestVersion. Later calls keep it and only reload the local value.
                if (!NewestVersion.HasValue)
                    NewestVersion = InternalVersion;

                // Reset before reading, so a world absent from the local file is at 0 and any
                // positive remote number counts as newer.
                InternalVersion = 0;

                string pathUserData = System.Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
                // Each missing folder or file leaves Favorite unchanged and InternalVersion at 0.
                if (!Directory.Exists(pathUserData)) return;

                string pathApplicationData = System.IO.Path.Combine(pathUserData, Config.ApplicationDataFolder);
                if (!Directory.Exists(pathApplicationData)) return;

                string pathWorldData = System.IO.Path.Combine(pathApplicationData, Config.WorldsJSON);
                if (!File.Exists(pathWorldData)) return;

                List<World> worlds = JsonConvert.DeserializeObject<List<World>>(File.ReadAllText(pathWorldData), new JsonSerializerSettings()
                {
                    NullValueHandling = NullValueHandling.Include,
                    DefaultValueHandling = DefaultValueHandling.Include,
                    MissingMemberHandling = MissingMemberHandling.Ignore,
                });
                if (worlds == null) return;

                foreach (World world in worlds)
                {
                    // The first entry with the same Name wins; names are compared
                    // case-sensitively.
                    if (world.Name == Name)
                    {
                        Favorite = world.Favorite;
                        InternalVersion = world.InternalVersion;
                        break;
                    }
                }
            }
            catch
            {
                /* Silence is golden. */
            }
        }

        /// <summary>
        /// Path and Executable must each be one safe name. Binary may be empty, meaning the
        /// executable sits directly in the install root.
        /// </summary>
        public bool HasSafeInstallLayout()
        {
            if (!IsSafeSegment(Path)) return false;
            if (!string.IsNullOrEmpty(Binary) && !IsSafeSegment(Binary)) return false;
            if (!IsSafeSegment(Executable)) return false;
            return true;
        }

        private static bool IsSafeSegment(string segment)
        {
            if (string.IsNullOrWhiteSpace(segment)) return false;
            // Rejects "..", separators and drive colons, so a value cannot point outside the
            // install root. For example, "bin" passes, but "bin/x", "..\x" and "C:" fail.
            if (segment.Contains("..")) return false;
            if (segment.IndexOfAny(new[] { '/', '\\', ':' }) >= 0) return false;
            // Also rejects characters the platform forbids in file names.
            if (segment.IndexOfAny(System.IO.Path.GetInvalidFileNameChars()) >= 0) return false;
            return true;
        }

        public string GetInstallRoot(bool create)
        {
            // Returns null for an unsafe layout before any directory is touched, even when create
            // is true.
            if (!HasSafeInstallLayout()) return null;
            string pathUserData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            if (!Directory.Exists(pathUserData)) return null;
            string root = System.IO.Path.Combine(pathUserData, Config.ApplicationDataFolder, Path);
            if (create)
            {
                // With create true, the whole chain is built if absent, so the returned root
                // exists.
                Directory.CreateDirectory(root);
            }
            else if (!Directory.Exists(root))
            {
                return null;
            }
            return root;
        }

        public string GetExecutablePath(out string workingDirectory)
        {
            // Stays null unless a full executable path is returned.
            workingDirectory = null;
            string root = GetInstallRoot(false);
            if (root == null) return null;

            // Same resolution as ValidateWorldFiles. For example, Path "w1", Binary "bin" and
            // Executable "game.exe" resolve to LocalAppData\ApplicationDataFolder\w1\bin\game.exe.
            string directory = string.IsNullOrEmpty(Binary) ? root : System.IO.Path.Combine(root, Binary);
            if (!Directory.Exists(directory)) return null;

            string executablePath = System.IO.Path.Combine(directory, Executable);
            if (!File.Exists(executablePath)) return null;

            workingDirectory = directory;
            return executablePath;
        }

        // Refreshes InstalledClientVersion from client_release.json unconditionally.
        // Never affects Installed or NeedUpdate; the value is null on any failure.
        public void RefreshInstalledClientVersion()
        {
            InstalledClientVersion = ReadInstalledClientVersion();
        }

        private string ReadInstalledClientVersion()
        {
            try
            {
                string root = GetInstallRoot(false);
                if (root == null) return null;
                // The release file sits in the install root, not in the Binary folder.
                string releasePath = System.IO.Path.Combine(root, Config.ReleaseJSON);
                if (!File.Exists(releasePath)) return null;
                ClientRelease release = JsonConvert.DeserializeObject<ClientRelease>(File.ReadAllText(releasePath), new JsonSerializerSettings()
                {
                    MissingMemberHandling = MissingMemberHandling.Ignore,
                });
                // An empty ClientVersion is reported as null, the same as a missing file.
                return string.IsNullOrEmpty(release?.ClientVersion) ? null : release.ClientVersion;
            }
            catch
            {
                return null;
            }
        }

        public bool VerifyRemoteSignature()
        {
            // A release without a signature cannot be verified and is not offered.
            if (string.IsNullOrEmpty(Signature))
            {
                Log.Error("Mundo '" + Name + "': worlds.json sem assinatura — update bloqueado por segurança.");
                return false;
            }

            try
            {
                // Fields are joined with newlines in this fixed order, and a null field becomes
                // empty. Changing the order or separator invalidates every existing signature.
                string canonical = ClientVersion + "\n" + ZIP + "\n" + Sha256 + "\n" + AvailableAtUtc;
                using (var ecdsa = ECDsa.Create())
                {
                    // Key parsing, Base64 decoding and verification errors all land in the catch
                    // below and block the update.
                    ecdsa.ImportFromPem(Config.UpdatePublicKeyPem);
                    // The Base64 signature is checked with SHA-256 over the UTF-8 bytes of the
                    // canonical string.
                    if (ecdsa.VerifyData(Encoding.UTF8.GetBytes(canonical), Convert.FromBase64String(Signature), HashAlgorithmName.SHA256))
                        return true;
                }
                Log.Error("Mundo '" + Name + "': assinatura do worlds.json INVÁLIDA (canônica: ClientVersion\\nZIP\\nSha256\\nAvailableAtUtc) — update bloqueado por segurança.");
                return false;
            }
            catch (Exception ex)
            {
                Log.Error("Mundo '" + Name + "': erro ao verificar a assinatura do worlds.json — update bloqueado por segurança.", ex);
                return false;
            }
        }

        // Future-dated releases stay invisible until their moment comes.
        public bool IsReleaseAvailable(DateTimeOffset utcNow)
        {
            // A missing release time means the release is available at once.
            if (string.IsNullOrEmpty(AvailableAtUtc)) return true;
            DateTimeOffset availableAt;
            // A time without an offset is read as UTC and the result is kept in UTC; for example,
            // "2030-01-01T12:00:00" means 12:00 UTC.
            if (!DateTimeOffset.TryParse(AvailableAtUtc, System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.AdjustToUniversal | System.Globalization.DateTimeStyles.AssumeUniversal,
                out availableAt))
            {
                Log.Error("Mundo '" + Name + "': AvailableAtUtc inválido ('" + AvailableAtUtc + "') — tratando como disponível.");
                return true;
            }
            // Available from the exact instant onward, inclusive.
            if (utcNow >= availableAt) return true;
            Log.Info("Mundo '" + Name + "': update " + RemoteVersionLabel + " agendado para " + availableAt.ToString("u") + " — ainda não ofertado.");
            return false;
        }

        // Whether the remote release is newer than the local install. Compares
        // ClientVersion with InstalledClientVersion when both parse as versions;
        // otherwise falls back to NewestVersion against InternalVersion.
        private bool IsRemoteNewer()
        {
            // The revision is dropped and Major.Minor.Build compared.
            Version remote, installed;
            // Version.TryParse needs at least Major.Minor, so a value like "5" fails and sends the
            // check to the numeric fallback.
            if (!string.IsNullOrEmpty(ClientVersion) && !string.IsNullOrEmpty(InstalledClientVersion)
                && System.Version.TryParse(ClientVersion, out remote)
                && System.Version.TryParse(InstalledClientVersion, out installed))
                return NormalizeVersion(remote) > NormalizeVersion(installed);

            // Lifted nullable comparison: a null NewestVersion gives false, so no update is
            // reported.
            return NewestVersion > InternalVersion;
        }

        private static Version NormalizeVersion(Version version)
        {
            return new Version(version.Major, version.Minor, Math.Max(version.Build, 0), 0);
        }

        // No ZIP or unsafe paths disable the entry instead of reporting it as "up to date".
        public void ValidateWorldFiles()
        {
            // Cleared first so an earlier true never survives a check that stops early.
            Installed = false;
            NeedUpdate = false;

            if (string.IsNullOrEmpty(ZIP) || !HasSafeInstallLayout())
            {
                // This method sets Disabled but never clears it, so an entry disabled here stays
                // disabled on later checks.
                Disabled = true;
                return;
            }

            try
            {
                string root = GetInstallRoot(false);
                // A missing root, folder or executable just means not installed and leaves
                // Disabled unchanged.
                if (root == null) return;

                string directory = string.IsNullOrEmpty(Binary) ? root : System.IO.Path.Combine(root, Binary);
                if (!Directory.Exists(directory)) return;

                if (!File.Exists(System.IO.Path.Combine(directory, Executable))) return;

                Installed = true;

                // Freshly read from disk on every validation.
                RefreshInstalledClientVersion();
                // Short-circuit order matters: the signature is verified and logged only when a
                // newer release is due, so up-to-date worlds produce no signature errors.
                NeedUpdate = IsRemoteNewer() && IsReleaseAvailable(DateTimeOffset.UtcNow) && VerifyRemoteSignature();
            }
            catch
            {
                // Any exception while probing disables the entry instead of leaving it half
                // validated.
                Disabled = true;
            }
        }
    }
}
