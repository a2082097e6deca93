/*
 * Tests the SignalR Connection against the stub hub. xUnit builds a new instance per test, so each
 * test gets a fresh sign-in for alice and a fresh Connection, which Dispose stops. What the hub
 * received is read from the stub's printed output, which accumulates over the whole run, so tests
 * count matching lines before and after an action. Connect starts the connection and waits for the
 * hub's first notificationsReceived push.
 */
using DesktopConnect.API.Model;
using DesktopConnect.SignalR.Client;
using DesktopConnect.SignalR.Messages;
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Text;
using Xunit;
using static DesktopConnect.Tests.StubFixture;

namespace DesktopConnect.Tests
{
    [Collection("Stub")]
    public class HubTests : IDisposable
    {
        /// <summary>
        /// Injected by xUnit from the "Stub" collection fixture.
        /// </summary>
        readonly StubFixture stub;
        readonly AccountAuth alice = ApiTests.SignIn("alice", "alice-pass");
        readonly Connection connection = new Connection();
        /// <summary>
        /// Null until the hub's notificationsReceived push arrives; Connect waits on it.
        /// </summary>
        List<NotificationPayload> unread;

        public HubTests(StubFixture stub)
        {
            this.stub = stub;
            // Subscribed before Start so the first push cannot be missed.
            connection.NotificationsReceivedEvent += (s, list) => unread = list;
        }

        void Connect()
        {
            // Starts with alice's token, her user id 10 and her username; the stub prints
            // "connectUser 10 (alice)" for each connect.
            connection.Start(alice.Token, 10, "alice");
            Assert.True(WaitFor(() => unread != null), "the hub pushed no notificationsReceived after connectUser");
        }

        public void Dispose()
        {
            connection.Stop();
        }

        [Fact]
        public void StartConnectsTheUser()
        {
            var established = false;
            connection.ConnectionEstablished += (s, e) => established = true;
            // Counted before connecting, because earlier tests have printed the same line.
            var connected = stub.Printed("connectUser 10 (alice)");

            Connect();
            Assert.True(established);
            Assert.True(connection.Connected);
            Assert.Equal(connected + 1, stub.Printed("connectUser 10 (alice)"));
        }

        [Fact]
        public void RefusedTokenRaisesOnInvalidTokenAndInvalidTokenEvent()
        {
            string refused = null;
            var raised = false;
            // OnInvalidToken receives the refused token with the user id and username; both
            // handlers must fire for one refused start.
            connection.OnInvalidToken += (c, token, userId, username) => refused = token;
            connection.InvalidTokenEvent += (s, e) => raised = true;

            connection.Start("forged", 10, "alice");
            Assert.True(WaitFor(() => raised && refused != null));
            Assert.Equal("forged", refused);
            Assert.False(connection.Connected);
        }

        [Fact]
        public void PushesAreRaisedAsConnectionEvents()
        {
            NotificationPayload received = null, read = null, allRead = null;
            DocumentDownloadPayload download = null;
            connection.NotificationReceivedEvent += (s, p) => received = p;
            connection.MarkNotificationAsReadEvent += (s, p) => read = p;
            connection.MarkAllNotificationsAsReadEvent += (s, p) => allRead = p;
            connection.DocumentDownloadEvent += (s, p) => download = p;
            // The list pushed on connect must hold as many items as the REST Unread count taken
            // just before.
            var unreadBefore = new API.Service.Notification(alice).Unread();
            Connect();
            Assert.Equal(unreadBefore, unread.Count);

            // An upload by bob to file 100 makes the stub push a notification to alice naming the
            // file.
            new API.File(ApiTests.SignIn("bob", "bob-pass")).Upload(100, "Budget.txt", Encoding.UTF8.GetBytes("Budget 2027: Bob's numbers."));
            Assert.True(WaitFor(() => received != null));
            Assert.Contains("Budget.txt", received.Message);

            var client = new HttpClient();
            client.DefaultRequestHeaders.Add("Authorization", "Bearer " + alice.Token);
            // A stub-only endpoint that, called with alice's bearer token, pushes a
            // documentDownload for document 100.
            client.PostAsync(ApiEndpoint + "/stub/open/100", null).Result.EnsureSuccessStatusCode();
            Assert.True(WaitFor(() => download != null));
            Assert.Equal(100, download.DocumentId);

            // Marking read through the REST service makes the hub push markNotificationAsRead with
            // the same id.
            new API.Service.Notification(alice).MarkAsRead(received.NotificationId.Value);
            Assert.True(WaitFor(() => read != null));
            Assert.Equal(received.NotificationId, read.NotificationId);

            new API.Service.Notification(alice).MarkAllAsRead();
            Assert.True(WaitFor(() => allRead != null));
            Assert.Equal(10, allRead.UserId);
        }

        [Fact]
        public void DocumentCompletionsReachTheHub()
        {
            Connect();
            // Both completions are sent to the hub, which prints one line each; WaitFor allows for
            // delivery delay.
            connection.DocumentDownloadComplete(new DocumentDownloadPayload { UserId = 10, DocumentId = 100 });
            connection.DocumentUploadComplete(new DocumentUploadPayload { UserId = 10, DocumentId = 100 });
            Assert.True(WaitFor(() => stub.Printed("documentDownloadComplete user 10 document 100") > 0));
            Assert.True(WaitFor(() => stub.Printed("documentUploadComplete user 10 document 100") > 0));
        }

        [Fact]
        public void DisconnectTellsTheHubAndStops()
        {
            Connect();
            // The trailing space keeps this count to disconnect lines only.
            var disconnects = stub.Printed("disconnect ");
            connection.Disconnect();
            Assert.True(WaitFor(() => stub.Printed("disconnect ") == disconnects + 1));
            Assert.False(connection.Connected);

            // The reconnect timer's call, 10 s after the close, leaves a disconnected hub alone.
            var connected = stub.Printed("connectUser 10 (alice)");
            connection.Reconnect(null);
            // Waits 3 seconds and expects no new connectUser line.
            Assert.False(WaitFor(() => stub.Printed("connectUser 10 (alice)") > connected, 3));
        }

        [Fact]
        public void ClosedConnectionIsStartedAgainByTheTimer()
        {
            bool closed = false, reconnect = false;
            connection.ConnectionClosed += (s, e) => closed = true;
            connection.ConnectionReconnect += (s, e) => reconnect = true;
            Connect();
            var connected = stub.Printed("connectUser 10 (alice)");

            // Stop closes the connection; ShouldReconnect is set back to true afterwards.
            connection.Stop();
            connection.ShouldReconnect = true; // closed, as by a dropped network, while the app still wants the hub
            Assert.True(WaitFor(() => closed));
            Assert.False(connection.Connected);
            // The 30-second limit leaves room for the timer's 10-second delay plus the new
            // connect.
            Assert.True(WaitFor(() => reconnect && connection.Connected && stub.Printed("connectUser 10 (alice)") == connected + 1, 30));
        }
    }
}
