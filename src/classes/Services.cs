/*
 * Carries service data read from JSON with Newtonsoft.Json: social links, a banner list, home
 * background settings and a numeric timestamp. Each property maps to the JSON key of the same
 * name.
 */
using Newtonsoft.Json;
using System.Collections.Generic;

namespace Launcher.classes {
  public class Services {
    [JsonProperty("Instagram")]
    public string Instagram { get; set; }
    [JsonProperty("Discord")]
    public string Discord { get; set; }
    [JsonProperty("Twitch")]
    public string Twitch { get; set; }
    [JsonProperty("Whatsapp")]
    public string Whatsapp { get; set; }
    /// <summary>
    /// As a long, it stays zero rather than null when the key is missing.
    /// </summary>
    [JsonProperty("PegasusTimestamp")]
    public long PegasusTimestamp { get; set; }
    [JsonProperty("Youtube")]
    public string Youtube { get; set; }
    /// <summary>
    /// Stays null when the JSON omits the key, because no list is created here.
    /// </summary>
    [JsonProperty("Banners")]
    public List<string> Banners { get; set; }
    [JsonProperty("HomeBackgroundUri")]
    public string HomeBackgroundUri { get; set; }
    [JsonProperty("HomeBackgroundEffect")]
    public string HomeBackgroundEffect { get; set; }
  }
}
