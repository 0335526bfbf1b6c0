/*
 * Holds a preset's Ext string and its CommandLine argument array, bound to JSON names.
 */
using System;
using System.Text.Json.Serialization;

namespace BGRendererMax.Models
{
    [Serializable]
    public class FfmpegPreset
    {
        [JsonPropertyName("ext")]
        public string Ext { get; set; }
        [JsonPropertyName("commandLine")]
        public string[] CommandLine { get; set; }
    }
}
