/*
 * Plays the desktop app, the libraries' caller: signs in, prints the profile, unread count, latest
 * notifications and the version check, downloads and uploads a file, then connects the hub and
 * prints what it pushes. Usage: Example.exe USERNAME PASSWORD [FILEID]
 */
using DesktopConnect.API;
using DesktopConnect.API.Model;
using DesktopConnect.SignalR.Client;
using System;
using System.IO;
using System.Text;
using System.Threading;

namespace DesktopConnect.Example
{
    class Program
    {
        static void Main(string[] args)
        {
            // The one AccountAuth instance is handed to every service below, and its Token is what
            // the hub is started with at the end.
            var account = new AccountAuth { Username = args[0] };
            // With two arguments the file id is 100; fewer than two makes args[1] throw
            // IndexOutOfRangeException, and a non-numeric third argument makes long.Parse throw
            // FormatException.
            var fileId = args.Length > 2 ? long.Parse(args[2]) : 100;

            var profile = new User(account).Get(args[1], "", Guid.NewGuid(), "Example");
            Console.WriteLine("Signed in as {0} <{1}> of {2}", profile.FullName, profile.email, profile.company.name);

            var notifications = new API.Service.Notification(account);
            Console.WriteLine("Unread notifications: {0}", notifications.Unread());
            foreach (var notification in notifications.Get(0, 5))
            {
                Console.WriteLine("  [{0}] {1} {2}", notification.read ? "read" : "new", notification.sentDate, notification.message);
            }

            var version = new API.Service.Version(account).Get();
            Console.WriteLine("Latest desktop version {0} at {1}", version.Version, version.url);

            var file = new API.File(account);
            var details = file.Get(fileId);
            var download = new MemoryStream();
            // Wait blocks until the download ends, so the stream holds the whole body before it is
            // decoded; with no SynchronizationContext in a console app, Progress runs its handler
            // on the thread pool, so progress lines can print after the Downloaded line.
            file.DownloadAsync(fileId, download, new Progress<TransferProgress>(p => Console.WriteLine("  download {0:P0} of {1} bytes", p.Percentage, p.TotalBytes))).Wait();
            Console.WriteLine("Downloaded {0} v{1}: {2}", details.title, details.version, Encoding.UTF8.GetString(download.ToArray()));

            // The upload is the downloaded text plus a suffix, so each run makes the file longer.
            var edited = Encoding.UTF8.GetBytes(Encoding.UTF8.GetString(download.ToArray()) + " Edited " + DateTime.Now.ToString("u"));
            var uploaded = file.UploadAsync(fileId, details.title, edited).Result;
            Console.WriteLine("Uploaded {0}: now version {1} by {2}", uploaded.title, uploaded.version, uploaded.updatedBy.FullName);

            // All handlers are attached before Start, since an event raised before a handler is
            // added reaches no one.
            var connection = new Connection();
            connection.ConnectionEstablished += (s, e) => Console.WriteLine("Hub connected");
            connection.InvalidTokenEvent += (s, e) => Console.WriteLine("Hub refused the token");
            connection.NotificationReceivedEvent += (s, p) => Console.WriteLine("Hub: notification {0}: {1}", p.NotificationId, p.Message);
            connection.NotificationsReceivedEvent += (s, list) => Console.WriteLine("Hub: {0} unread notifications", list.Count);
            connection.DocumentDownloadEvent += (s, p) => Console.WriteLine("Hub: open document {0}", p.DocumentId);
            connection.MarkNotificationAsReadEvent += (s, p) => Console.WriteLine("Hub: notification {0} read", p.NotificationId);
            connection.MarkAllNotificationsAsReadEvent += (s, p) => Console.WriteLine("Hub: all notifications read");
            connection.Start(account.Token, profile.id, account.Username);

            // The pauses let pushes arrive and print before the connection closes: first what the
            // hub sends after connecting, then whatever marking all as read sets off.
            Thread.Sleep(3000);
            notifications.MarkAllAsRead();
            Thread.Sleep(1000);
            connection.Disconnect();
            Console.WriteLine("Disconnected");
        }
    }
}
