using System;
using System.Text.Json.Serialization;

namespace BGRendererMax.Models
{
    /// <summary>
    /// Names the queue item to remove and its URL-encoded output path with the frame mask.
    /// </summary>
    [Serializable]
    public class RenderQueueItemRemoveOperation
    {
        [JsonPropertyName("key")]
        public string Key { get; set; }
        [JsonPropertyName("path")]
        public string Path { get; set; }
    }
}
