/*
 * Holds a CPU usage percentage and a limit that defaults to 100 for JSON, plus internal process
 * ids that the serializer skips.
 */
using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace BGRendererMax.Models
{
    [Serializable]
    public class CPUStats
    {
        [JsonPropertyName("percents")]
        public double Percents { get; set; }
        [JsonPropertyName("limit")] 
        public double Limit { get; set; } = 100;
        internal List<int> LimiterPIDs { get; set; } = new List<int>();
    }
}
