/*
 * Holds the bridge settings that Newtonsoft.Json maps from the JSON keys named in each attribute.
 */
using Newtonsoft.Json;

namespace ValAgentBridge
{
    public class BridgeConfig
    {
        [JsonProperty("port")] public int Port { get; set; }
        [JsonProperty("token")] public string Token { get; set; } = "";

        [JsonProperty("gameId")] public string GameId { get; set; } = "valheim";
    }
}
