/*
 * Holds an update manifest read with Newtonsoft.Json. Each property maps to the JSON key of the
 * same name.
 */
using Newtonsoft.Json;

namespace Launcher.classes {
  public class Manifest {
    [JsonProperty("Version")]
    public int Version { get; set; }
    [JsonProperty("ZIP")]
    public string ZIP { get; set; }
    [JsonProperty("Launcher")]
    public string Launcher { get; set; }
    [JsonProperty("LauncherVersion")]
    public string LauncherVersion { get; set; }
    [JsonProperty("LauncherUrl")]
    public string LauncherUrl { get; set; }
    [JsonProperty("LauncherSha256")]
    public string LauncherSha256 { get; set; }
    /// <summary>
    /// This is a Base64 ECDSA signature over LauncherVersion, LauncherUrl and LauncherSha256,
    /// joined by newlines. If it is empty or fails to verify, the launcher update is refused.
    /// </summary>
    [JsonProperty("LauncherSignature")]
    public string LauncherSignature { get; set; }
  }
}
