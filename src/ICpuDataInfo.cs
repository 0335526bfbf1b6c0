/*
 * Default interface methods that forward CPU statistics and the CPU limit into the renderer state
 * proxy returned by GetState.
 */
using BGRendererMax.Models;

namespace BGRendererMax
{
    public interface ICpuDataInfo : IAppStateAccess
    {
        public void SetCpuStatsValue(CPUStats cpuStats)
        {
            GetState().setCPUStats(cpuStats);
        }

        public async Task<bool> SetCpuLimitValue(CPUStats cpuStats)
        {
            GetState().setCPULimit(cpuStats.Limit);
            // Always completes with true, after the limit has already been set synchronously.
            return await Task.Run(() => true);
        }

    }
}
