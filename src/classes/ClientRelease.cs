using Newtonsoft.Json;

namespace Launcher.classes {
  /// <summary>
  /// The release.json that a client ships at its install root, declaring its own version.
  /// </summary>
  public class ClientRelease {
    [JsonProperty("ClientVersion")]
    public string ClientVersion { get; set; }
  }
}
