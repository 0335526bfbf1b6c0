/*
 * JSON body naming an API URL and a group ID, used for a render group join request.
 */
using System.Text.Json.Serialization;

namespace BGRendererMax.Models
{
    public class NetworkRenderJoinGroupOperation
    {

        [JsonPropertyName("apiUrl")]
        public string APIUrl { get; set; }

        [JsonPropertyName("groupId")]
        public string GroupId { get; set; }
    }
}
