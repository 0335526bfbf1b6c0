/*
 * Holds the options for an ffmpeg run, bound to camelCase JSON names. Every property has a
 * default, so a new instance holds no nulls. Raw mode starts on, and RemoveSequence and
 * UseAllFilesInFolder start off.
 */
using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace BGRendererMax.Models
{
    [Serializable]
    public class FfmpegSettings
    {
        [JsonPropertyName("isRawMode")]
        public bool IsRawMode { get; set; } = true;

        [JsonPropertyName("removeSequence")]
        public bool RemoveSequence { get; set; } = false;

        [JsonPropertyName("useAllFilesInFolder")]
        public bool UseAllFilesInFolder { get; set; } = false;

        [JsonPropertyName("pathToFile")]
        public string PathToFile { get; set; } = "";

        [JsonPropertyName("customFolderPath")]
        public string CustomFolderPath { get; set; } = "";

        [JsonPropertyName("audioTrack")]
        public string AudioTrack { get; set; } = "";

        /// <summary>
        /// Fps, StartNumber and FramesNumber are strings that start empty, so turning them into
        /// numbers is left to the code that reads them.
        /// </summary>
        [JsonPropertyName("fps")]
        public string Fps { get; set; } = "";

        [JsonPropertyName("startNumber")]
        public string StartNumber { get; set; } = "";

        [JsonPropertyName("framesNumber")]
        public string FramesNumber { get; set; } = "";

        [JsonPropertyName("presetType")]
        public string PresetType { get; set; } = "";

        [JsonPropertyName("templateArgs")]
        public List<string> TemplateArgs { get; set; } = new List<string>();
    }
}
