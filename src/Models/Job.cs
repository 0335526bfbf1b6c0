using System;
using System.Text.Json.Serialization;

namespace BGRendererMax.Models
{
    /// <summary>
    /// One renderer process of a queue item and the progress it reported.
    /// </summary>
    [Serializable]
    public class Job
    {
        [JsonPropertyName("id")]
        public string Id { get; set; } = "";
        [JsonPropertyName("parentId")]
        public string ParentId { get; set; } = "";
        [JsonPropertyName("queueItemKey")]
        public string QueueItemKey { get; set; } = "";
        [JsonPropertyName("frame")]
        public string Frame { get; set; } = "";
        [JsonPropertyName("secFrame")]
        public string SecFrame { get; set; } = "";
        [JsonPropertyName("secTotal")]
        public string SecTotal { get; set; } = "";
        /// <summary>
        /// "" while the process runs, "true" once it ended.
        /// </summary>
        [JsonPropertyName("isDone")]
        public string IsDone { get; set; } = "";
        [JsonPropertyName("errorMessage")]
        public string ErrorMessage { get; set; } = "";

        public string GetKey()
        {
            return QueueItemKey;
        }
    }
}
