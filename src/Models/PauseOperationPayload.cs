/*
 * Request body naming the operation that is passed to the render service's Pause.
 */
using System;
using System.Text.Json.Serialization;

namespace BGRendererMax.Models
{
    [Serializable]
    public class PauseOperationPayload
    {
        [JsonPropertyName("operation")]
        public PauseOperation Operation { get; set; }
    }
}
