/*
 * Measures CPU use of the render processes and reports it to the renderer service as a CPUStats
 * percentage. StartAsync starts a timer that fires at once and then every four seconds. Each tick
 * sums TotalProcessorTime over processes named "aerendercore" and "AfterFX.com", waits about a
 * second, sums again, and divides the CPU time used by the wall time that passed. StopAsync halts
 * the ticks and Dispose releases the timer.
 */
using System.Net.Http;
using System.Web;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Hosting;
using System;
using System.Text.Json;
using System.Diagnostics;
using BGRendererMax.Models;
using Serilog;

namespace BGRendererMax
{
    class AeRenderCoreCpuStatsService : IHostedService, IDisposable
    {
        private Timer _timer;
        private readonly AeRendererHostedService _aerender;

        /// <summary>
        /// The injected BackgroundService must be an AeRendererHostedService, or the cast throws at
        /// construction.
        /// </summary>
        public AeRenderCoreCpuStatsService(BackgroundService aerender)
        {
            _aerender = (AeRendererHostedService)aerender;
        }
        public Task StartAsync(CancellationToken cancellationToken)
        {
            _timer = new Timer(DoWork, null, TimeSpan.Zero,
                TimeSpan.FromSeconds(4));

            return Task.CompletedTask;
        }

        /// <summary>
        /// async void timer callback; every exception is caught inside so none escapes onto the
        /// timer thread.
        /// </summary>
        private async void DoWork(object state)
        {
            try
            {
                Process[] aeRenderCoreProcesses = Process.GetProcessesByName("aerendercore");
                Process[] afterFxProcesses = Process.GetProcessesByName("AfterFX.com");
                Process[] renderProcesses = aeRenderCoreProcesses.Concat(afterFxProcesses).ToArray();

                if (renderProcesses.Length > 0)
                {
                    DateTime startTime = DateTime.UtcNow;
                    TimeSpan startCpuUsage = TimeSpan.FromMilliseconds(0);

                    startCpuUsage = renderProcesses.Aggregate(startCpuUsage,
                                (current, proc) => current + proc.TotalProcessorTime);
                        

                    await Task.Delay(1000);

                    DateTime endTime = DateTime.UtcNow;
                    TimeSpan endCpuUsage = TimeSpan.FromMilliseconds(0);
                    endCpuUsage = renderProcesses.Aggregate(endCpuUsage,
                                (current, proc) => current + proc.TotalProcessorTime);

                    // The sum spans all cores and processes, so the result can pass 100: 2000 ms
                    // of CPU over 1000 ms of wall time gives 2.0, reported as 200 percent.
                    var cpuUsedMs = (endCpuUsage - startCpuUsage).TotalMilliseconds;
                    var totalMsPassed = (endTime - startTime).TotalMilliseconds;

                    var cpuUsageTotal = cpuUsedMs / totalMsPassed;

                    var stats = new CPUStats {Percents = cpuUsageTotal * 100};

                    _aerender.SetCPUStats(stats);
                }
                else
                {
                    // No matching processes means zero load is reported.
                    var stats = new CPUStats { Percents = 0 };
                    _aerender.SetCPUStats(stats);
                }
                foreach (Process process in renderProcesses)
                {
                    process.Dispose();
                }
            }
            catch (Exception ex)
            {
                // Any failure during sampling, such as a process exiting between the two reads,
                // reports zero and logs the exception.
                var stats = new CPUStats { Percents = 0 };
                _aerender.SetCPUStats(stats);
                Log.Error(ex.ToString());
            }

        }

        public Task StopAsync(CancellationToken cancellationToken)
        {
            // Stops further ticks without disposing the timer; a tick already running still
            // completes.
            _timer?.Change(Timeout.Infinite, 0);

            return Task.CompletedTask;
        }

        public void Dispose()
        {
            _timer?.Dispose();
        }
    }
}
