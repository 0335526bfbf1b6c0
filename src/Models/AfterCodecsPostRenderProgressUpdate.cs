/*
 * Carries the frame value, as a string, from a JSON progress update.
 */
using System;
using System.Text.Json.Serialization;

namespace BGRendererMax.Models
{
    [Serializable]
    class AfterCodecsPostRenderProgressUpdate
    {
        [JsonPropertyName("frame")]
        public string Frame { get; set; }
    }
}
