/*
 * Hub that tracks client connection ids in UserHandler's shared set and shuts the application down
 * once no clients and no unfinished jobs remain. It holds the renderer service so it can ask about
 * those jobs.
 */
using System;
using System.Threading.Tasks;
using BGRendererMax;
using Microsoft.AspNetCore.SignalR;
using Microsoft.Extensions.Hosting;
using Serilog;

namespace BGRendererMax.WSServer
{
    public class StatusBroadcaster : Hub
    {
        private readonly AeRendererHostedService _aerender;
        private IHostApplicationLifetime ApplicationLifetime { get; set; }

        public StatusBroadcaster(BackgroundService aerender, IHostApplicationLifetime appLifetime)
        {
            // The cast throws InvalidCastException if the registered BackgroundService is a
            // different type.
            _aerender = (AeRendererHostedService) aerender;
            ApplicationLifetime = appLifetime;
        }

        public async Task SendMessage(string user, string message)
        {
            // Sends to every connected client under the "ReceiveMessage" method name.
            await Clients.All.SendAsync("ReceiveMessage", user, message);
        }

        public override async Task OnConnectedAsync()
        {
            lock (UserHandler.ConnectedIds)
            {
                UserHandler.ConnectedIds.Add(Context.ConnectionId);
            }
            Log.Warning("ON CONNECT, {@connection}", Context.ConnectionId);
            await base.OnConnectedAsync();
        }

        public override async Task OnDisconnectedAsync(Exception exception)
        {
            lock (UserHandler.ConnectedIds)
            {
                UserHandler.ConnectedIds.Remove(Context.ConnectionId);
            }
            await base.OnDisconnectedAsync(exception);
            // Both conditions are checked before and after a 30-second wait, so a client that
            // reconnects or a job that starts within that time keeps the application running.
            if (UserHandler.ConnectedIds.Count == 0 && !_aerender.HasUnfinishedJobs())
            {
                Log.Warning("LAST DISCONNECT, Recheck in 30 sec, {@exception}", exception);
                await Task.Delay(TimeSpan.FromSeconds(30));
                if (UserHandler.ConnectedIds.Count == 0 && !_aerender.HasUnfinishedJobs())
                {
                    Log.Warning("Rechecked in 30 sec, disconnecting,  {@exception}", exception);
                    ApplicationLifetime.StopApplication();
                }
            }
        }
    }
}
