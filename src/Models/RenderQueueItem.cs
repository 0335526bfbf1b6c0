using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Text.Json.Serialization;

namespace BGRendererMax.Models
{
    /// <summary>
    /// One queued render: the renderer launch shared by all its threads, how many threads may run
    /// it, and the steps before and after it.
    /// </summary>
    [Serializable]
    public class RenderQueueItem
    {
        [JsonPropertyName("key")]
        public string Key { get; set; }
        [JsonPropertyName("executable")]
        public string Executable { get; set; }
        [JsonPropertyName("commands")]
        public List<string> Commands { get; set; } = new List<string>();
        [JsonPropertyName("maxThreads")]
        public int MaxThreads { get; set; }
        [JsonPropertyName("playSound")]
        public bool PlaySound { get; set; }
        [JsonPropertyName("preRenders")]
        public List<PreRender> PreRenders { get; set; } = new List<PreRender>();
        [JsonPropertyName("postRenders")]
        public List<PostRender> PostRenders { get; set; } = new List<PostRender>();
        /// <summary>
        /// The renderer processes started for this item; they are not part of the payload.
        /// </summary>
        [JsonIgnore]
        public List<Process> Threads { get; set; } = new List<Process>();

        internal ExecutionArgs GetExecutionArgs()
        {
            return new ExecutionArgs(Executable, Commands);
        }
    }
}
