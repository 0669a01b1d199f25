// Stand-in for the Fleck WebSocket server library (NuGet does not serve it here): only the members
// that PrintService calls, with the WebSocket work handed to websocket-sharp.
using System;
using WebSocketSharp;
using WebSocketSharp.Server;

namespace Fleck
{
    public interface IWebSocketConnectionInfo
    {
        Guid Id { get; }
    }

    public interface IWebSocketConnection
    {
        Action OnOpen { get; set; }

        Action OnClose { get; set; }

        Action<string> OnMessage { get; set; }

        IWebSocketConnectionInfo ConnectionInfo { get; }

        bool IsAvailable { get; }

        void Send(string message);
    }

    public class WebSocketServer
    {
        private readonly WebSocketSharp.Server.WebSocketServer server;

        /// <summary>
        /// Setting this has no effect in this stub; Fleck restarts its listener after a listen
        /// error when it is true.
        /// </summary>
        public bool RestartAfterListenError { get; set; }

        /// <summary>
        /// supportDualStack is ignored in this stub, unlike Fleck, which uses it to listen on IPv4
        /// and IPv6 together.
        /// </summary>
        public WebSocketServer(string location, bool supportDualStack = true)
        {
            server = new WebSocketSharp.Server.WebSocketServer(location);
        }

        public void Start(Action<IWebSocketConnection> config)
        {
            // Per-message deflate stays off: with it on, a browser receives the second reply on one
            // connection as an empty string.
            server.AddWebSocketService<Behavior>("/", behavior =>
            {
                behavior.IgnoreExtensions = true;
                behavior.Config = config;
            });
            server.Start();
        }
    }

    internal class Behavior : WebSocketBehavior
    {
        internal Action<IWebSocketConnection> Config;

        private WebSocketConnection connection;

        protected override void OnOpen()
        {
            connection = new WebSocketConnection(this);
            Config(connection);
            connection.OnOpen();
        }

        protected override void OnMessage(MessageEventArgs e)
        {
            if (e.IsText)
            {
                connection.OnMessage(e.Data);
            }
        }

        protected override void OnClose(CloseEventArgs e)
        {
            connection.OnClose();
        }

        internal void SendText(string message)
        {
            Send(message);
        }
    }

    internal class WebSocketConnection : IWebSocketConnection, IWebSocketConnectionInfo
    {
        private readonly Behavior behavior;

        public WebSocketConnection(Behavior behavior)
        {
            this.behavior = behavior;
        }

        public Action OnOpen { get; set; } = () => { };

        public Action OnClose { get; set; } = () => { };

        public Action<string> OnMessage { get; set; } = message => { };

        public IWebSocketConnectionInfo ConnectionInfo => this;

        public Guid Id { get; } = Guid.NewGuid();

        public bool IsAvailable => behavior.State == WebSocketState.Open;

        public void Send(string message)
        {
            behavior.SendText(message);
        }
    }
}
