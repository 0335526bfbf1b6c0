/*
 * Holds the renderer state that is sent as JSON, including jobs, the render queue, CPU stats and
 * pause state. Status values such as IsDone and FrameRate are kept as strings that start empty,
 * and the lists start empty rather than null.
 */
using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace BGRendererMax.Models
{
    [Serializable]
    public class AeRendererState
    {
        /// <summary>
        /// Each new instance draws a seven-digit id; the upper bound of Random.Next is exclusive,
        /// so ids range from 1000000 to 9999998.
        /// </summary>
        [JsonPropertyName("id")] 
        public string Id { get; set; } = RandomUtils.GetRandomNumber(1000000,9999999).ToString();
        [JsonPropertyName("settings")] 
        public string Settings { get; set; } = "";
        [JsonPropertyName("errorMessage")] 
        public string ErrorMessage { get; set; } = "";
        [JsonPropertyName("isDone")] 
        public string IsDone { get; set; } = "";
        [JsonPropertyName("frameRate")] 
        public string FrameRate { get; set; } = "";
        [JsonPropertyName("jobs")] 
        public List<Job> Jobs { get; set; } = new List<Job>();
        [JsonPropertyName("queue")] 
        public List<RenderQueueItem> Queue { get; set; } = new List<RenderQueueItem>();
        [JsonPropertyName("scheduledQueueItems")] 
        public List<string> ScheduledQueueItems { get; set; } = new List<string>();
        [JsonPropertyName("renderCPUStats")] 
        public CPUStats RenderCpuStats { get; set; } = new CPUStats();
        [JsonPropertyName("pause")] 
        public PauseState Pause { get; set; } = new PauseState();
        /// <summary>
        /// Internal field, so System.Text.Json leaves it out of the JSON.
        /// </summary>
        internal int PausePID;
    }
}
