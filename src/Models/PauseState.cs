using System;
using System.Text.Json.Serialization;

namespace BGRendererMax.Models
{
    /// <summary>
    /// Whether the renderers are paused, and whether a pause can be asked for now.
    /// </summary>
    [Serializable]
    public class PauseState
    {
        [JsonPropertyName("state")]
        public PauseProcessState State { get; set; } = PauseProcessState.NotApplied;
        [JsonPropertyName("controllable")]
        public PauseProcessControllable Controllable { get; set; } = PauseProcessControllable.Denied;
    }
}
