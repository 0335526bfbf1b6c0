/*
 * Mirror settings from the client. SetMirrorService connects when IsActive is true and otherwise
 * removes output notifications.
 */
using System;
using System.Text.Json.Serialization;

namespace BGRendererMax.Models
{
    [Serializable]
    public class MirrorService
    {
        [JsonPropertyName("isActive")]
        public bool IsActive { get; set; }
        [JsonPropertyName("serverUrl")]
        public string ServerUrl { get; set; }
    }
}
