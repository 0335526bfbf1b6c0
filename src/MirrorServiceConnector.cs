/*
 * Pushes encrypted JSON snapshots of the renderer state to a SignalR mirror hub. The constructor
 * makes a random id and key and an inactive config. Connect replaces the config and builds a
 * WebSocket connection. Sync serializes, encrypts and sends at most once per two-second window,
 * timed through the static CachedLineAppearanceTime. Disconnect stops the connection and resets
 * the config to inactive. Sync returns early while the config is inactive, so Connect must receive
 * an active config before anything is sent.
 */
using BGRendererMax.Models;
using Microsoft.AspNetCore.SignalR.Client;
using Serilog;
using System.Text.Json;

namespace BGRendererMax
{
    public class MirrorServiceConnector : ISyncable, IWithMirrorServiceConfig
    {
        /// <summary>
        /// Generated once per instance, so the Id and Key stay the same across reconnects.
        /// </summary>
        private readonly ServiceKey _serviceKey;
        private readonly IAppStateAccess _stateAccess;
        /// <summary>
        /// Starts inactive with an empty URL. Sync reads IsActive from it.
        /// </summary>
        private MirrorService _mirrorService;
        private HubConnection? _mirrorServiceWsConnection;

        public MirrorServiceConnector(IAppStateAccess stateAccess)
        {
            // Id names this service to the mirror server. Key encrypts each snapshot, so a
            // receiver needs the same 22-character key (about 131 bits) to read it.
            _serviceKey = new ServiceKey
            {
                Id = KeyGenerator.GetUniqueKey(16),
                Key = KeyGenerator.GetUniqueKey(22)
            };

            _stateAccess = stateAccess;
            _mirrorService = new MirrorService
            {
                IsActive = false,
                ServerUrl = ""
            };
        }

        public MirrorService GetMirrorServiceConfig()
        {
            return _mirrorService;
        }

        public ServiceKey GetServiceKey()
        {
            return _serviceKey;
        }

        public async Task<bool> Connect(MirrorService mirrorService)
        {
            // The config is stored before connecting, so it stays in place even if StartAsync
            // fails below.
            _mirrorService = mirrorService;
            if (_mirrorServiceWsConnection != null)
            {
                // Stops the previous connection and its automatic reconnect.
                await _mirrorServiceWsConnection.DisposeAsync();
            }
            _mirrorServiceWsConnection = new HubConnectionBuilder()
                .WithUrl(_mirrorService.ServerUrl, Microsoft.AspNetCore.Http.Connections.HttpTransportType.WebSockets, options =>
                {
                    // Skipping negotiation connects straight over WebSockets, which SignalR only
                    // allows when WebSockets is the sole transport.
                    options.SkipNegotiation = true;
                })
                .WithAutomaticReconnect()
                .Build();
            try
            {
                await _mirrorServiceWsConnection.StartAsync();
            } catch (Exception e)
            {
                Log.Error(e.ToString());
                // On failure the built connection is kept, and a later active Sync that finds it
                // Disconnected calls StartAsync again.
                return false;
            }
            return true;
        }

        public async Task<bool> Sync()
        {
            try
            {
                // An inactive config counts as success, so callers get true without any send.
                if(!_mirrorService.IsActive)
                {
                    return true;
                }
                DateTime time = DateTime.Now;
                JsonSerializerOptions jsonOptions = new()
                {
                    WriteIndented = false,
                };

                // Compact JSON of the whole state model, encrypted with this instance's key. Only
                // the Id is sent in clear.
                string dataJson = JsonSerializer.Serialize(_stateAccess.GetState().GetModel(), jsonOptions);
                string data = StringCipher.Encrypt(dataJson, _serviceKey.Key);


                // Example: the last window was at 10:00:00. At 10:00:01.5 the check compares
                // 09:59:59.5, which is not later, so the snapshot is skipped. At 10:00:02.1 it
                // goes ahead. The timestamp is updated before sending, so a reconnect attempt or a
                // failed send also uses up the window.
                if (time - TimeSpan.FromSeconds(2) > CachedLineAppearanceTime.Time)
                {
                    CachedLineAppearanceTime.Time = time;
                    // Before any Connect there is no connection, so the window is used up and true
                    // is returned.
                    if(_mirrorServiceWsConnection == null)
                    {
                        return true;
                    }
                    // In the Connecting or Reconnecting states neither branch runs, and the
                    // snapshot is dropped.
                    if (_mirrorServiceWsConnection.State == HubConnectionState.Connected)
                    {
                        Console.WriteLine("Sending");
                        await _mirrorServiceWsConnection.SendAsync("updateStatus", _serviceKey.Id, data);
                    }
                    else if (_mirrorServiceWsConnection.State == HubConnectionState.Disconnected)
                    {
                        Console.WriteLine("Reconnecting");
                        // This call only reconnects, and only once the automatic reconnect has
                        // given up. The current snapshot is not sent and waits for a later window.
                        await _mirrorServiceWsConnection.StartAsync();
                    }
                } else
                {
                    Console.WriteLine("Skipping because to fast, saving bytes");

                }


                return true;
            }
            catch (Exception e)
            {
                // Errors from serializing, encrypting, sending or reconnecting are logged and
                // reported as false.
                Log.Error(e.ToString());
                return false;
            }
        }

        public async Task<bool> Disconnect()
        {
            try
            {
                if (_mirrorServiceWsConnection != null)
                {
                    // The connection object is stopped but kept. The next Connect disposes it
                    // before building a new one.
                    await _mirrorServiceWsConnection.StopAsync();
                }
                // Resetting to inactive makes later Sync calls return true without sending.
                _mirrorService = new MirrorService
                {
                    IsActive = false,
                    ServerUrl = ""
                };
                return true;
            }
            catch (Exception e)
            {
                Log.Error(e.ToString());
                return false;
            }
        }

    }
}
