/*
 * Holds the launcher's static configuration: the remote host base URL, which the LAUNCHER_EXTERNAL
 * environment variable can override, the file names joined to that URL or to the local app data
 * folder, the current and legacy exe names used by the rename migration, and a public key in PEM
 * form.
 */
namespace Launcher
{
    class Config
    {
        // Chave pública (ECDSA P-256) do update do produto.
        public const string UpdatePublicKeyPem = "-----BEGIN PUBLIC KEY-----\n" +
            "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEoNTtM1ULvHAKLXtpsnqz8XNdz3Mh\n" +
            "Uo1IRKWLfcGXY0fhraHmDMM1W/lsIjX5IP5KBsZISOPfKi0hRmZQAW9sLQ==\n" +
            "-----END PUBLIC KEY-----";

        /// <summary>
        /// Runs once, while the LauncherExternal field is initialized, so the variable is read once
        /// per process. Callers append file names directly to the result, so a value of "x/" gives
        /// "x/worlds.json".
        /// </summary>
        static string GetLauncherExternal()
        {
            // LAUNCHER_EXTERNAL aponta o launcher para outro host (ex.: o host local de stubs/launcher-host).
            string external = System.Environment.GetEnvironmentVariable("LAUNCHER_EXTERNAL");
            if (!string.IsNullOrEmpty(external)) return external;
            return @"https://launcher.gameportal.example/new_launcher/";
        }

        /// <summary>
        /// These are mutable static fields rather than constants, so their values are set when the
        /// class is first used.
        /// </summary>
        public static string LauncherExternal = GetLauncherExternal();
        public static string WorldsJSON = "worlds.json";
        public static string ApplicationDataFolder = "ZaldeRia";
        public static string WorldBackupZIP = "repair_backup.zip";
        public static string SettingsJSON = "settings.json";
        public static string ManifestJSON = "manifest.json";
        public static string ServicesJSON = "services.json";
        public static string WorldsCacheJSON = "worlds.cache.json";
        public static string ReleaseJSON = "release.json";
        public static string LauncherExeName = "ZaldeRia Launcher.exe";
        public static string LegacyLauncherExeName = "ZaldeRia.exe";
        public static string SelfUpdateWorkFolder = "selfupdate";
        public static string WebsiteUrl = "https://gameportal.example";
        public static string LegacyUpdaterFile = "updater.exe";
        public static string LegacyTemporaryFile = "temporary.txt";
    }
}
