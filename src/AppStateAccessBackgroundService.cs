/*
 * Holds one renderer state proxy per instance, built around a new state object in the constructor,
 * and returns that same proxy from every GetState call. The hosted work only writes a startup
 * line.
 */
using BGRendererMax.Models;
using Microsoft.Extensions.Hosting;
using Serilog;

namespace BGRendererMax
{
    public class AppStateAccessBackgroundService : BackgroundService, IAppStateAccess
    {
        private readonly AeRendererStateProxy _state;

        /// <summary>
        /// Protected, so instances come only through derived classes, and each one gets its own
        /// separate state.
        /// </summary>
        protected AppStateAccessBackgroundService()
        {
            _state = new AeRendererStateProxy(new AeRendererState());
        }
        

        public AeRendererStateProxy GetState()
        {
            return _state;
        }


        protected override async Task ExecuteAsync(CancellationToken stopToken)
        {
            Console.WriteLine("Initialized Service");
        }
    }
}
