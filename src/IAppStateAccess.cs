/*
 * Gives other code access to the shared renderer state proxy they read and update.
 */
namespace BGRendererMax
{
    public interface IAppStateAccess
    {
        public AeRendererStateProxy GetState();
    }
}
