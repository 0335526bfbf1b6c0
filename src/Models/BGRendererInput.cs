/*
 * Holds the list of BGRendererArgs carried under the JSON "payload" property.
 */
using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace BGRendererMax.Models
{
    [Serializable]
    public class BGRendererInput
    {
        [JsonPropertyName("payload")]
        public List<BGRendererArgs> Payload { get; set; }
    }
}
