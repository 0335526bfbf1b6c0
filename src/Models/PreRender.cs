/*
 * Base form of a step that runs before rendering, as posted. RemoveExistingPreRender copies these
 * fields and overrides Run.
 */
using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace BGRendererMax.Models
{
    /// <summary>
    /// A step run before the renderer starts. Args are URL-encoded.
    /// </summary>
    [Serializable]
    public class PreRender
    {
        [JsonPropertyName("type")]
        public string Type { get; set; }
        [JsonPropertyName("args")]
        public List<string> Args { get; set; } = new List<string>();
        [JsonPropertyName("state")]
        public PreRenderState State { get; set; } = PreRenderState.Scheduled;

        /// <summary>
        /// A PreRender that is not replaced by a subclass completes at once and does no work.
        /// </summary>
        public virtual Task Run(AeRendererStateProxy state)
        {
            return Task.CompletedTask;
        }
    }
}
