/*
 * Serializable API reply that carries one string, read from and written to the JSON "result"
 * field.
 */
using System;

using System.Text.Json.Serialization;

namespace BGRendererMax.Models
{

    [Serializable]
    public class ApiOperationResult
    {
        [JsonPropertyName("result")]
        public string Result { get; set; }
    }
}
