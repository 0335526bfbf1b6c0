/*
 * Manages a SignalR WebSocket link to a network render hub. Connect stores the config, replaces
 * any earlier connection, subscribes to NetworkMessage and starts the link. Incoming messages are
 * passed on through OnNetworkRenderNetworkMessage. The InvokeAsync overloads call hub methods that
 * return a boolean. Disconnect stops the link and resets the config to an inactive one.
 */
using BGRendererMax.Models;
using Microsoft.AspNetCore.SignalR.Client;
using System;

namespace BGRendererMax
{
    public partial class NetworkRenderConnector : ISyncable
    {
        private HubConnection? _networkRenderWsConnection;
        /// <summary>
        /// Starts as an inactive config with empty URLs and no render groups. Connect replaces it,
        /// and Disconnect resets it.
        /// </summary>
        private NetworkRender _networkRender;


        /// <summary>
        /// Raised with the raw string payload of each NetworkMessage from the hub. The null check
        /// skips it when there are no subscribers.
        /// </summary>
        public event Action<string>? OnNetworkRenderNetworkMessage;

        public NetworkRenderConnector(IAppStateAccess stateAccess) {

            _networkRender = new NetworkRender
            {
                IsActive = false,
                WsUrl = "",
                APIUrl = "",
                RenderGroups = new List<string>()
            };
        }

        public async Task<bool> Connect(NetworkRender networkRender)
        {
            try
            {
                _networkRender = networkRender;
                if (_networkRenderWsConnection != null)
                {
                    // Stops the previous connection and its automatic reconnect.
                    await _networkRenderWsConnection.DisposeAsync();
                }
                // Unlike the mirror connector, this builds from the argument's WsUrl directly. The
                // stored field holds the same object.
                _networkRenderWsConnection = new HubConnectionBuilder()
                    .WithUrl(networkRender.WsUrl, Microsoft.AspNetCore.Http.Connections.HttpTransportType.WebSockets, options =>
                    {
                        options.SkipNegotiation = true;
                    }).WithAutomaticReconnect()
                    .Build();
                // The handler is registered before StartAsync, so it is in place as soon as the
                // link opens.
                _networkRenderWsConnection.On<string>("NetworkMessage", (data) =>
                {
                    Console.WriteLine("Received Message" + data);
                    OnNetworkRenderNetworkMessage?.Invoke(data);
                });
                await _networkRenderWsConnection.StartAsync();
                // The state check makes a start that did not end in Connected return false.
                return _networkRenderWsConnection.State == HubConnectionState.Connected;
            }
            catch (Exception e)
            {
                // Failures, such as an unreachable or invalid URL, go to the console and are
                // reported as false. The config from the argument stays stored.
                Console.WriteLine(e.ToString());
                return false;
            }
        }

        public async Task<bool> Disconnect()
        {
            try
            {
                if (_networkRenderWsConnection != null)
                {
                    // Stops the link but keeps the object. The next Connect disposes it before
                    // building a new one.
                    await _networkRenderWsConnection.StopAsync();
                }
                _networkRender = new NetworkRender
                {
                    IsActive = false,
                    WsUrl = "",
                    APIUrl = "",
                    RenderGroups = new List<string>()
                };
                return true;
            }
            catch (Exception e)
            {
                Console.WriteLine(e.ToString());
                return false;
            }
        }

        public NetworkRender GetNetworkRenderConfig()
        {
            return _networkRender;
        }
        public async Task<bool> InvokeAsync(string methodName, object arg1)
        {
            // The hub's boolean result is returned. Exceptions from the call reach the caller,
            // unlike in Connect and Disconnect.
            return await _networkRenderWsConnection.InvokeAsync<bool>(methodName, arg1);
        }

        /// <summary>
        /// Same as the one-argument form, with two arguments passed to the hub method and its
        /// boolean result returned.
        /// </summary>
        public async Task<bool> InvokeAsync(string methodName, object arg1, object arg2)
        {
            return await _networkRenderWsConnection.InvokeAsync<bool>(methodName, arg1, arg2);
        }
    }
}
