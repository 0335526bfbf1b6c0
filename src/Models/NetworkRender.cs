/*
 * JSON model of network render settings: an active flag, an API URL, a WebSocket URL and a list of
 * render groups.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace BGRendererMax.Models
{
    public class NetworkRender
    {

        [JsonPropertyName("isActive")]
        public bool IsActive { get; set; }

        [JsonPropertyName("apiUrl")]
        public string APIUrl { get; set; }

        [JsonPropertyName("wsUrl")]
        public string WsUrl { get; set; }


        [JsonPropertyName("renderGroups")]
        public List<string> RenderGroups { get; set; } = new List<string>();
    }
}
