using System;
using System.Text.Json.Serialization;

namespace BGRendererMax.Models
{
    /// <summary>
    /// What one renderer log line says of its job; null where the line did not say.
    /// </summary>
    [Serializable]
    public class JobActionUpdate
    {
        [JsonPropertyName("frame")]
        public string Frame { get; set; }
        [JsonPropertyName("secFrame")]
        public string SecFrame { get; set; }
        [JsonPropertyName("secTotal")]
        public string SecTotal { get; set; }
        [JsonPropertyName("error")]
        public string Error { get; set; }
    }
}
