/*
 * Concrete SignalR client that turns the base class's hub callbacks into public .NET events and
 * adds a delayed retry after the connection closes. ConnectionBase calls the overridden hooks and
 * payload methods, and each one raises its matching event with this object as sender if anyone is
 * subscribed. A closed connection arms a one-shot timer. Ten seconds later the timer calls
 * Reconnect, which asks the base class to start again and then raises ConnectionReconnect.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using log4net;
using DesktopConnect.SignalR.Messages;

namespace DesktopConnect.SignalR.Client
{
    public class Connection : ConnectionBase
    {
        Timer reconnectTimer;

        public Connection()
        {
            // The timer starts disarmed. Change with Infinite for both due time and period keeps
            // it from firing until OnConnectionClosed arms it.
            reconnectTimer = new Timer(Reconnect);
            reconnectTimer.Change(Timeout.Infinite, Timeout.Infinite);
            // Forwards the base class's invalid-token notification, which carries the token, user
            // id and username, as a plain InvalidTokenEvent with null event args.
            OnInvalidToken += delegate
            {
                if (InvalidTokenEvent != null)
                {
                    InvalidTokenEvent(this, null);
                }
            };
        }

        /// <summary>
        /// Timer callback. The base Reconnect does nothing unless ShouldReconnect is set and the
        /// hub connection is missing or Disconnected. It also hands Start to the thread pool, so
        /// ConnectionReconnect is raised whether or not a restart was begun, and usually before
        /// that restart finishes.
        /// </summary>
        public void Reconnect(Object stateInfo)
        {
            Reconnect();
            // we want to raise a re-connect event here so we can do a 'restart'
            if (ConnectionReconnect != null)
            {
                ConnectionReconnect(this, null);
            }
        }

        protected override void OnConnectionClosed()
        {
            // Arms the timer for a single call in 10,000 ms, with period Infinite. A second close
            // before it fires moves the due time instead of queuing another call. A close after
            // Stop still arms it, but Reconnect then finds ShouldReconnect false.
            reconnectTimer.Change(10000, Timeout.Infinite);
            if (ConnectionClosed != null)
            {
                ConnectionClosed(this, null);
            }
        }

        protected override void OnConnectionReconnected()
        {

        }

        protected override void OnConnectionEstablished()
        {
            if (ConnectionEstablished != null)
            {
                ConnectionEstablished(this, null);
            }
        }

        protected override void OnConnectionEstablishing()
        {

        }

        #region SignalR Events

        /// <summary>
        /// The hub callbacks below run when the server calls the matching client method. With no
        /// subscriber, the payload is dropped.
        /// </summary>
        public override void DocumentDownload(DocumentDownloadPayload payload)
        {
            if (DocumentDownloadEvent != null)
            {
                DocumentDownloadEvent(this, payload);
            }
        }

        public override void NotificationReceived(NotificationPayload payload)
        {
            if (NotificationReceivedEvent != null)
            {
                NotificationReceivedEvent(this, payload);
            }
        }
        public override void NotificationsReceived(List<NotificationPayload> payload)
        {
            if (NotificationsReceivedEvent != null)
            {
                NotificationsReceivedEvent(this, payload);
            }
        }

        public override void MarkNotificationAsRead(NotificationPayload payload)
        {
            if (MarkNotificationAsReadEvent != null)
            {
                MarkNotificationAsReadEvent(this, payload);
            }
        }

        public override void MarkAllNotificationsAsRead(NotificationPayload payload)
        {
            if (MarkAllNotificationsAsReadEvent != null)
            {
                MarkAllNotificationsAsReadEvent(this, payload);
            }
        }

        #endregion

        #region Event Handlers

        public event EventHandler PingDroneEvent;
        public event EventHandler InvalidTokenEvent;
        public event EventHandler ConnectionClosed;
        public event EventHandler ConnectionEstablished;
        public event EventHandler ConnectionReconnect;
        public event EventHandler<NotificationPayload> NotificationReceivedEvent;
        public event EventHandler<List<NotificationPayload>> NotificationsReceivedEvent;
        public event EventHandler<DocumentDownloadPayload> DocumentDownloadEvent;
        public event EventHandler<NotificationPayload> MarkNotificationAsReadEvent;
        public event EventHandler<NotificationPayload> MarkAllNotificationsAsReadEvent;

        #endregion

        public long UserId { get; set; }
    }
}
