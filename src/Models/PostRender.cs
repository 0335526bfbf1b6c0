using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace BGRendererMax.Models
{
    /// <summary>
    /// A step run after the last job of a queue item ended well. Args are URL-encoded.
    /// </summary>
    [Serializable]
    public class PostRender
    {
        [JsonPropertyName("type")]
        public string Type { get; set; }
        [JsonPropertyName("args")]
        public List<string> Args { get; set; } = new List<string>();
        [JsonPropertyName("state")]
        public PostRenderState State { get; set; } = PostRenderState.Scheduled;
        [JsonPropertyName("frame")]
        public string Frame { get; set; } = "";
        [JsonPropertyName("errorMessage")]
        public string ErrorMessage { get; set; } = "";

        public virtual Task Run(AeRendererStateProxy state)
        {
            return Task.CompletedTask;
        }
    }
}
