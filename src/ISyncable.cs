/*
 * Contract for a notifier that can be synced and disconnected, each call reporting a boolean
 * result.
 */
using BGRendererMax.Models;
using System.Threading.Tasks;

namespace BGRendererMax
{
    public interface ISyncable
    {
        public Task<bool> Sync();
        public Task<bool> Disconnect();
    }
}
