using System;
using System.Text.Json.Serialization;

namespace BGRendererMax.Models
{
    /// <summary>
    /// Id names this worker to the mirror server; Key encrypts what it sends there.
    /// </summary>
    [Serializable]
    public class ServiceKey
    {
        [JsonPropertyName("id")]
        public string Id { get; set; }
        [JsonPropertyName("key")]
        public string Key { get; set; }
    }
}
