/*
 * Owns a loopback WebSocket server on which streaming hubs are registered by path, keeping each
 * path's session manager so Dispose can close every open session with a normal close code before
 * stopping the server. The server is created in the constructor, hubs are added with
 * RegisterSocket and StartServer begins listening; after Dispose, StartServer and RegisterSocket
 * return without effect.
 */
using Mars.Common.Core.Logging;
using WebSocketSharp;
using WebSocketSharp.Server;
using System;
using System.Collections.Generic;
using System.Net;

namespace Mars.Core.Data.Wrapper.Stream
{
    internal sealed class SocketWriter : IDisposable
    {
        private static readonly ILogger Logger = LoggerFactory.GetLogger(typeof(SocketWriter));

        /// <summary>
        /// Set before Server.Start so repeated StartServer calls return early; nothing resets it.
        /// </summary>
        private bool _isStarted;

        /// <summary>
        ///     Services with current sessions
        /// </summary>
        private readonly IDictionary<string, WebSocketSessionManager> _services;

        /// <summary>
        /// Binds to the loopback address only; omitting the argument gives port 4567, while an
        /// explicit null is passed on as 0 by GetValueOrDefault.
        /// </summary>
        internal SocketWriter(int? port = 4567)
        {
            if (_isDisposed)
                return;

            _services = new Dictionary<string, WebSocketSessionManager>();

            Server = new WebSocketServer(IPAddress.Loopback, port.GetValueOrDefault())
            {
                ReuseAddress = true,
                KeepClean = true,
                AllowForwardedRequest = true
            };
        }

        private WebSocketServer Server { get; }

        private bool _isDisposed;

        public void Dispose()
        {
            if (_isDisposed)
                return;

            var reasonText =
                $"Closing application and websocket-hub API on server '{Server.Address}:{Server.Port}'";

            // Each tracked session is closed with the reason text before the listener itself is
            // stopped.
            foreach (var sessionManager in _services.Values)
                foreach (var activeSession in sessionManager.Sessions)
                    sessionManager.CloseSession(activeSession.ID, CloseStatusCode.Normal, reasonText);

            if (Server?.IsListening == true)
                Server.Stop(CloseStatusCode.Normal, reasonText);

            _isDisposed = true;
        }

        [System.Runtime.CompilerServices.MethodImpl(
            System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
        public void StartServer()
        {
            if (_isDisposed)
                return;

            if (_isStarted)
                return;

            _isStarted = true;

            Server.Start();
        }

        public WebSocketSessionManager RegisterSocket<THub>(string path, Action<THub> init)
            where THub : WebSocketBehavior, new()
        {
            if (_isDisposed)
                return null;

            Logger.LogInfo(
                $"Register socket vis-hub '{typeof(THub).Name}' at address 'ws://{Server.Address}:{Server.Port}/{path}'");

            if (string.IsNullOrEmpty(path))
                throw new ArgumentException("The websocket service path to register is empty or null");

            // Paths are normalized to start with '/', e.g. "vis" becomes "/vis", which is also the
            // key used in _services.
            var fixedPath = path[0] != '/' ? '/' + path : path;

            // An existing service at the same path is removed first so the new hub takes its
            // place; if removal fails, registration throws rather than continuing.
            if (Server.WebSocketServices.TryGetServiceHost(fixedPath, out _)
                && !Server.RemoveWebSocketService(fixedPath))
                throw new ApplicationException(
                    $"Could not remove already existing web socket service with path '{fixedPath}'");

            // init runs on each THub instance the server creates for a new connection, which is
            // how callers set hub properties such as Controller.
            Server.AddWebSocketService(fixedPath, init);

            var serviceHost = Server.WebSocketServices[fixedPath];

            // Re-registering a path replaces the server service and its tracked sessions.
            _services[fixedPath] = serviceHost.Sessions;
            return serviceHost.Sessions;
        }
    }
}
