/*
 * Wraps a SignalR HubConnection to one notification hub, tracks its Connected and Connecting
 * state, and leaves the reactions to subclasses through abstract hooks. Start stores the
 * credentials, replaces a missing or disconnected connection with a new one built from the
 * endpoint and hub name in app settings, and starts it on the thread pool. It then calls
 * connectUser and registers the server-to-client handlers. Hub events for closed, reconnecting,
 * reconnected and error update the flags and call the hooks. Errors can lead back to Reconnect,
 * which replays the stored Token, UserId and Username. Stop clears ShouldReconnect so later
 * reconnect attempts do nothing.
 */
using System;
using DesktopConnect.SignalR.Messages;
using Microsoft.AspNet.SignalR.Client;
using log4net;
using System.Configuration;
using System.Net;
using System.Threading.Tasks;
using System.Collections.Generic;

namespace DesktopConnect.SignalR.Client
{
    public abstract class ConnectionBase
    {
        // Clients API Endpoints
        #region Client Endpoints

        public const string Method_ConnectUser = "connectUser";
        /// <summary>
        /// Hub method names used on the wire. The client invokes connectUser,
        /// documentDownloadComplete, documentUploadComplete and disconnect, and the server calls
        /// the others on this client, so each must match the server hub's spelling.
        /// </summary>
        public const string Method_NotificationReceived = "notificationReceived";
        public const string Method_NotificationsReceived = "notificationsReceived";
        public const string Method_MarkNotificationAsRead = "markNotificationAsRead";
        public const string Method_MarkAllNotificationsAsRead = "markAllNotificationsAsRead";
        public const string Method_DocumentDownload = "documentDownload";
        public const string Method_DocumentDownloadComplete = "documentDownloadComplete";
        public const string Method_DocumentUploadComplete = "documentUploadComplete";

        public const string Method_Disconnect = "disconnect";

        #endregion

        static readonly ILog log = LogManager.GetLogger(typeof(ConnectionBase));

        HubConnection _hubConnection;

        /// <summary>
        /// Assigned only in Start for each new connection, so the Downstream methods require Start
        /// to have run first.
        /// </summary>
        public IHubProxy notificationHubProxy;

        #region abstract methods

        protected abstract void OnConnectionClosed();
        protected abstract void OnConnectionReconnected();
        protected abstract void OnConnectionEstablished();
        protected abstract void OnConnectionEstablishing();

        public abstract void NotificationReceived(NotificationPayload payload);
        public abstract void NotificationsReceived(List<NotificationPayload> payload);
        public abstract void DocumentDownload(DocumentDownloadPayload payload);
        public abstract void MarkNotificationAsRead(NotificationPayload payload);
        public abstract void MarkAllNotificationsAsRead(NotificationPayload payload);

        #endregion

        #region Overridable Event Handlers

        /// <summary>
        /// Set only by the hub callbacks, Stop and the invalid-token path. Reconnect reads
        /// Connecting to avoid overlapping starts.
        /// </summary>
        public bool Connected { get; private set; }
        public bool Connecting { get; private set; }

        public event Action<Exception> OnError;
        /// <summary>
        /// Raised with this connection and the token, user id and username passed to the Start call
        /// whose connectUser was refused.
        /// </summary>
        public event Action<ConnectionBase, string, long, string> OnInvalidToken;

        #endregion

        #region Event Properties

        public string Token { get; set; }

        public long UserId { get; set; }

        public string Username { get; set; }
        /// <summary>
        /// Start sets this true and Stop sets it false. Reconnect and HubConnectionOnError only try
        /// to restart while it is true.
        /// </summary>
        public bool ShouldReconnect { get; set; }

        /// <summary>
        /// Because this is async void, control returns to the caller at the await, and callers
        /// cannot observe when or whether the restart finished. It skips when a start is already in
        /// progress, judged by either the local flag or the hub state. It restarts only a missing
        /// or Disconnected connection, replaying the last stored credentials.
        /// </summary>
        public async void Reconnect()
        {
            log.Debug("public async void Reconnect()");

            if (Connecting || (_hubConnection != null && _hubConnection.State == ConnectionState.Connecting))
            {
                log.Debug("SignalR connection already in connecting state");
                log.Debug("Connecting: " + Connecting);
                log.Debug("Hub Connection State: " + (_hubConnection != null ? _hubConnection.State.ToString() : string.Empty));
                return;
            }
            if (ShouldReconnect)
            {
                if (_hubConnection == null || _hubConnection.State == ConnectionState.Disconnected)
                {
                    log.Debug("Reconnecting...");
                    await Task.Run(delegate { Start(Token, UserId, Username); });
                }
            }
        }

        #endregion

        public async void Start(string token, long userId, string username)
        {
            log.Debug("StartSignalR");
            log.Debug(HubConfig.NotificationEndpoint);
            log.Debug(HubConfig.NotificationHub);

            UserId = userId;
            Token = token;
            Username = username;
            ShouldReconnect = true;

            // A connection that is already starting is left alone. The new credentials are still
            // stored for the next Reconnect.
            if (_hubConnection != null && _hubConnection.State == ConnectionState.Connecting)
            {
                return;
            }

            // Only a missing or Disconnected connection is replaced. In any other state, such as
            // Connected or Reconnecting, the call only updates the stored credentials.
            if (_hubConnection == null || _hubConnection.State == ConnectionState.Disconnected)
            {
                // Disposes the previous HubConnection before a fresh one is built.
                Stop();
                ShouldReconnect = true; // Stop turned it off

                // Handlers are attached before Start runs, so a close or error during the initial
                // start is seen.
                _hubConnection = new HubConnection(HubConfig.NotificationEndpoint);
                _hubConnection.Credentials = CredentialCache.DefaultNetworkCredentials;
                log.Debug("HubConfig.NotificationEndpoint: " + HubConfig.NotificationEndpoint);
                _hubConnection.Closed += HubConnectionOnClosed;
                _hubConnection.Reconnecting += HubConnectionOnReconnecting;
                _hubConnection.Reconnected += HubConnectionOnReconnected;
                _hubConnection.Error += HubConnectionOnError;

                // Setup Channel and Signals
                try
                {
                    notificationHubProxy = _hubConnection.CreateHubProxy(HubConfig.NotificationHub);

                    log.Debug("In SignalR Start");
                    // Raised before the start task is queued, so Connecting is true while the
                    // handshake runs and any Reconnect calls in the meantime return early.
                    HubConnectionOnEstablishing();

                    // Start Connection
                    var connection = Task.Run(() => _hubConnection.Start());

                    // Task.Run unwraps the Task returned by HubConnection.Start, so these
                    // continuations follow the real start. A fault goes to the close path, which
                    // in Connection schedules a retry. A success runs the block below. A canceled
                    // start runs neither.
                    connection.ContinueWith(t => HubConnectionOnClosed(t), TaskContinuationOptions.OnlyOnFaulted);
                    connection.ContinueWith(t =>
                    {
                        try
                        {
                            log.Debug("In SignalR Connection Start Thread");
                            HubConnectionOnEstablished();

                            // Blocks this continuation until the server accepts the user. A
                            // rejection surfaces as an AggregateException whose inner exception
                            // carries the server's message, which the catch inspects. If this call
                            // throws, the handlers below are not registered on this connection.
                            notificationHubProxy.Invoke(Method_ConnectUser, UserId, Username, Token, false).Wait();

                            notificationHubProxy.On<NotificationPayload>(Method_NotificationReceived, model => NotificationReceived(model));
                            notificationHubProxy.On<List<NotificationPayload>>(Method_NotificationsReceived, model => NotificationsReceived(model));
                            notificationHubProxy.On<DocumentDownloadPayload>(Method_DocumentDownload, model => DocumentDownload(model));
                            notificationHubProxy.On<NotificationPayload>(Method_MarkNotificationAsRead, model => MarkNotificationAsRead(model));
                            notificationHubProxy.On<NotificationPayload>(Method_MarkAllNotificationsAsRead, model => MarkAllNotificationsAsRead(model));
                        }
                        catch (Exception ex)
                        {
                            // Only the exact message "Token invalid" is treated as a credential
                            // failure. The flags are cleared but OnConnectionClosed is not called,
                            // so no close-driven retry follows from this path.
                            if (ex.InnerException != null && ex.InnerException.Message == "Token invalid")
                            {
                                log.Debug("SignalR returned invalid token response");
                                Connected = false;
                                Connecting = false;

                                if (OnInvalidToken != null)
                                {
                                    OnInvalidToken(this, token, userId, username);
                                }
                            }
                            else
                            {
                                log.Error("Error caught in SignalR", ex);
                                if (OnError != null)
                                {
                                    OnError(ex);
                                }
                            }
                        }

                    }, TaskContinuationOptions.OnlyOnRanToCompletion);
                }
                catch (Exception e)
                {
                    // Catches only synchronous failures from creating the proxy or queuing the
                    // start. Faults of the start itself are handled by the continuations above.
                    log.Error("Error caught in SignalR", e);
                }
            }
        }

        /// <summary>
        /// Fired by the HubConnection on transport errors. Reconnect is tried first, but it does
        /// nothing unless the connection is Disconnected and not connecting, so errors on a live
        /// connection only reach OnError and the log.
        /// </summary>
        void HubConnectionOnError(Exception exception)
        {
            log.Info("private void HubConnectionOnError(Exception exception)");
            if (ShouldReconnect)
            {
                Reconnect();
            }

            if (this.OnError != null)
            {
                this.OnError(exception);
            }

            log.Error("Hub Connection On Error " + exception.ToString());
        }

        /// <summary>
        /// SignalR's own automatic reconnect is in progress. Marking Connecting makes Reconnect
        /// return early until this ends in Reconnected or Closed.
        /// </summary>
        void HubConnectionOnReconnecting()
        {
            log.Info("HubConnectionOnReconnecting");

            Connected = false;
            Connecting = true;
            OnConnectionEstablishing();
        }

        void HubConnectionOnEstablished()
        {
            Connected = true;
            Connecting = false;
            OnConnectionEstablished();

            log.Info("HubConnectionOnEstablished");
        }

        void HubConnectionOnEstablishing()
        {
            Connected = false;
            Connecting = true;
            OnConnectionEstablishing();
            log.Info("HubConnectionOnEstablishing");
        }

        void HubConnectionOnReconnected()
        {
            Connected = true;
            Connecting = false;
            OnConnectionReconnected();

            log.Info("HubConnectionOnReconnected");
        }

        /// <summary>
        /// Public entry that runs the same close handling as the Closed event, with no task to log.
        /// </summary>
        public void HubConnectionOnClosed()
        {
            HubConnectionOnClosed(null);
            log.Info("HubConnectionOnClosed");
        }

        void HubConnectionOnClosed(Task task)
        {
            log.Info("private void HubConnectionOnClosed(Task task)");

            // Only the start continuation passes a task. Its Exception is an AggregateException
            // holding the start failure.
            if (task != null && task.Exception != null)
            {
                log.Error(task.Exception);
            }

            Connected = false;
            Connecting = false;
            OnConnectionClosed();
        }

        #region Downstream

        public void DocumentDownloadComplete(DocumentDownloadPayload payload)
        {
            // Invoke is not awaited, so a failure of the server call is not observed here. UserId
            // is sent along with the payload.
            notificationHubProxy.Invoke(Method_DocumentDownloadComplete, payload, UserId);
        }

        public void DocumentUploadComplete(DocumentUploadPayload payload)
        {
            notificationHubProxy.Invoke(Method_DocumentUploadComplete, payload, UserId);
        }

        public void Disconnect()
        {
            try
            {
                // Not awaited, so the catch sees only exceptions thrown before the call is sent,
                // and Stop runs straight afterwards.
                notificationHubProxy.Invoke(Method_Disconnect);                
            }
            catch(Exception e)
            {
                log.Error(e);
            }
            Stop();
        }

        public void Stop()
        {
            log.Debug("public void Stop()");
            // Cleared first so that later Reconnect calls and error handlers do not restart a
            // deliberately stopped connection.
            ShouldReconnect = false;
            if (_hubConnection != null)
            {
                _hubConnection.Stop();
                Connected = false;
                Connecting = false;
                // The disposed connection stays in the field. The next Start replaces it when its
                // State reads Disconnected.
                _hubConnection.Dispose();
            }
        }

        #endregion

        protected ConnectionBase()
        {

        }
    }

    static class HubConfig
    {
        /// <summary>
        /// Read from app settings on every access. A missing key yields null, which is passed
        /// straight to HubConnection and CreateHubProxy.
        /// </summary>
        public static string NotificationEndpoint
        {
            get { return ConfigurationManager.AppSettings.Get("NotificationEndpoint"); }
        }

        public static string NotificationHub
        {
            get { return ConfigurationManager.AppSettings.Get("NotificationHub"); }
        }
    }
}
