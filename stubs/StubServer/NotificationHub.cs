/*
 * Stand-in for the document-sharing service's notification hub, on the real ASP.NET SignalR
 * server. A user's connections join the group "user{id}" once connectUser accepts their token.
 */
using DesktopConnect.SignalR.Messages;
using Microsoft.AspNet.SignalR;
using Microsoft.AspNet.SignalR.Hubs;
using System;
using System.Linq;
using System.Threading.Tasks;

namespace DesktopConnect.StubServer
{
    public class NotificationHub : Hub
    {
        static IHubConnectionContext<dynamic> Connections
        {
            get { return GlobalHost.ConnectionManager.GetHubContext<NotificationHub>().Clients; }
        }

        static string Group(long userId)
        {
            return "user" + userId;
        }

        public static dynamic ToUser(long userId)
        {
            return Connections.Group(Group(userId));
        }

        public async Task ConnectUser(long userId, string username, string token, bool reconnect)
        {
            var user = Store.Instance.UserForToken(token);
            if (user == null || user.id != userId)
            {
                Console.WriteLine("connectUser refused for user {0}", userId);
                throw new HubException("Token invalid");
            }
            await Groups.Add(Context.ConnectionId, Group(userId));
            Console.WriteLine("connectUser {0} ({1})", userId, username);

            // The client subscribes only after connectUser returns, so the unread ones follow shortly.
            var connectionId = Context.ConnectionId;
            var unread = Store.Instance.NotificationsOf(userId).Where(n => !n.read).Select(Api.Payload).ToList();
            _ = Task.Delay(1000).ContinueWith(t => Connections.Client(connectionId).notificationsReceived(unread));
        }

        public void DocumentDownloadComplete(DocumentDownloadPayload payload, long userId)
        {
            Console.WriteLine("documentDownloadComplete user {0} document {1}", userId, payload.DocumentId);
        }

        public void DocumentUploadComplete(DocumentUploadPayload payload, long userId)
        {
            Console.WriteLine("documentUploadComplete user {0} document {1}", userId, payload.DocumentId);
        }

        public void Disconnect()
        {
            Console.WriteLine("disconnect {0}", Context.ConnectionId);
        }
    }
}
