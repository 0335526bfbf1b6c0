/*
 * Supplies a mirror service configuration and its matching service key to whoever holds the
 * implementer.
 */
using BGRendererMax.Models;

namespace BGRendererMax
{
    public interface IWithMirrorServiceConfig
    {
        public MirrorService GetMirrorServiceConfig();
        public ServiceKey GetServiceKey();
    }
}
