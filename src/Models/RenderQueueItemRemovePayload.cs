/*
 * Holds one remove operation under the JSON property "operation", the body shape the tests post to
 * /api/remove.
 */
using System;
using System.Text.Json.Serialization;

namespace BGRendererMax.Models
{
    [Serializable]
    public class RenderQueueItemRemovePayload
    {
        [JsonPropertyName("operation")]
        public RenderQueueItemRemoveOperation Operation { get; set; }
    }
}
