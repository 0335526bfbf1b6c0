using BGRendererMax.Models;
using Microsoft.Extensions.Configuration;

namespace BGRendererMax
{
    /// <summary>
    /// The render service the controller, the hub and the CPU service talk to: the queue handler
    /// plus its CPU figures, pause and mirror connection.
    /// </summary>
    public class AeRendererHostedService : QueueHandlerHostedService, ICpuDataInfo, IWithMirrorServiceConfig
    {
        private readonly MirrorServiceConnector _mirrorServiceConnector;

        public AeRendererHostedService(IConfiguration configuration) : base(configuration)
        {
            // Its Sync does nothing while the mirror is inactive, so it listens from the start.
            _mirrorServiceConnector = new MirrorServiceConnector(this);
            AddOnOutputNotifications(_mirrorServiceConnector);
        }

        public AeRendererState GetModel()
        {
            return GetState().GetModel();
        }

        public ServiceKey GetServiceKey()
        {
            return _mirrorServiceConnector.GetServiceKey();
        }

        public MirrorService GetMirrorServiceConfig()
        {
            return _mirrorServiceConnector.GetMirrorServiceConfig();
        }

        public async Task<bool> SetMirrorService(MirrorService value)
        {
            return value.IsActive
                ? await _mirrorServiceConnector.Connect(value)
                : await removeOnOutputNotifications();
        }

        public void SetCPUStats(CPUStats stats)
        {
            ((ICpuDataInfo) this).SetCpuStatsValue(stats);
        }

        public Task<bool> SetCPULimit(CPUStats value)
        {
            return ((ICpuDataInfo) this).SetCpuLimitValue(value);
        }

        /// <summary>
        /// Refused while no job runs. Paused makes the throttler hold the renderers at 0 % CPU;
        /// Continue starts it again at the real limit.
        /// </summary>
        public Task<bool> Pause(PauseOperation operation)
        {
            if (GetModel().Pause.Controllable == PauseProcessControllable.Denied)
            {
                return Task.FromResult(false);
            }
            GetState().setPauseState(operation == PauseOperation.Pause ? PauseProcessState.Paused : PauseProcessState.NotApplied);
            RunProcessThrottler();
            return Task.FromResult(true);
        }
    }
}
