/*
 * Holds one render request as it arrives in JSON, and each property binds to the JSON field of the
 * same name. QueueFactory merges consecutive entries that are the same object into one queue item.
 * It also copies playSound, preRenders and postRenders from the request into that item.
 */
using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace BGRendererMax.Models
{
    /// <summary>
    /// One render request: the renderer executable, its command-line values and what the queue
    /// item takes from it.
    /// </summary>
    [Serializable]
    public class BGRendererArgs
    {
        [JsonPropertyName("aepath")]
        public string aepath { get; set; }
        [JsonPropertyName("project")]
        public string project { get; set; }
        [JsonPropertyName("comp")]
        public string comp { get; set; }
        [JsonPropertyName("output")]
        public string output { get; set; }
        [JsonPropertyName("version")]
        public bool version { get; set; }
        [JsonPropertyName("v")]
        public string v { get; set; }
        [JsonPropertyName("mem_usage")]
        public string mem_usage { get; set; }
        [JsonPropertyName("reuse")]
        public bool reuse { get; set; }
        [JsonPropertyName("s")]
        public string s { get; set; }
        [JsonPropertyName("e")]
        public string e { get; set; }
        [JsonPropertyName("i")]
        public string i { get; set; }
        [JsonPropertyName("OMtemplate")]
        public string OMtemplate { get; set; }
        [JsonPropertyName("RStemplate")]
        public string RStemplate { get; set; }
        [JsonPropertyName("sound")]
        public string sound { get; set; }
        [JsonPropertyName("close")]
        public string close { get; set; }
        [JsonPropertyName("mp")]
        public bool mp { get; set; }
        [JsonPropertyName("rqitem")]
        public string rqitem { get; set; }
        [JsonPropertyName("threads")]
        public int threads { get; set; }
        /// <summary>
        /// Copied to the queue item's PlaySound.
        /// </summary>
        [JsonPropertyName("playSound")]
        public bool playSound { get; set; }
        /// <summary>
        /// When this is null, the queue item gets an empty list instead.
        /// </summary>
        [JsonPropertyName("preRenders")]
        public List<PreRender> preRenders { get; set; }
        /// <summary>
        /// When this is null, the queue item gets an empty list instead.
        /// </summary>
        [JsonPropertyName("postRenders")]
        public List<PostRender> postRenders { get; set; }
    }
}
