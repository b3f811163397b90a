/*
 * Holds the user's window size and startup preferences, stored as JSON through Newtonsoft.Json.
 */
using Newtonsoft.Json;

namespace Launcher.classes {
  public class Settings {
    /// <summary>
    /// Newtonsoft.Json calls this constructor first, so these defaults stay in place for keys the
    /// JSON lacks. CloseAppOnPlay starts false.
    /// </summary>
    public Settings() {
      ActualWidth = 800;
      ActualHeight = 600;
      UpdateWorldsOnStartup = true;
      AutoPlay = true;
    }
    [JsonProperty("ActualWidth")]
    public double ActualWidth { get; set; }
    [JsonProperty("ActualHeight")]
    public double ActualHeight { get; set; }
    [JsonProperty("UpdateWorldsOnStartup")]
    public bool UpdateWorldsOnStartup { get; set; }
    [JsonProperty("CloseAppOnPlay")]
    public bool CloseAppOnPlay { get; set; }
    [JsonProperty("AutoPlay")]
    public bool AutoPlay { get; set; }
  }
}
