/*
 * Stand-in for the document-sharing service's REST API, answering what the API library calls:
 * sign-in, user, files, notifications and the version check, all computed from the Store.
 */
using DesktopConnect.SignalR.Messages;
using Microsoft.Owin;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace DesktopConnect.StubServer
{
    public static class Api
    {
        delegate Task Handler(IOwinContext context, Match match, UserData user);
        delegate Task FormHandler(IOwinContext context, Match match, IFormCollection form);

        class Route
        {
            public string Method;
            public Regex Path;
            public bool Bearer;
            public Handler Handler;
        }

        static readonly List<Route> routes = new List<Route>();

        static void Add(string method, string path, bool bearer, Handler handler)
        {
            routes.Add(new Route { Method = method, Path = new Regex("^" + path + "$"), Bearer = bearer, Handler = handler });
        }

        /// <summary>An auth call: a form whose client_id and client_secret must be the client's.</summary>
        static void Add(string path, FormHandler handler)
        {
            Add("POST", path, false, async (context, match, none) =>
            {
                var form = await context.Request.ReadFormAsync();
                if (!Store.IsClient(form["client_id"], form["client_secret"]))
                {
                    await Error(context, 100, "Unknown client", 401);
                    return;
                }
                await handler(context, match, form);
            });
        }

        static Store Store
        {
            get { return Store.Instance; }
        }

        static Api()
        {
            Add(@"/auth/(?:(\d+)/)?passwd", Passwd);
            Add(@"/auth/code", Code);
            Add(@"/auth/refresh", Refresh);
            Add(@"/auth/sso/accounts", Accounts);
            Add(@"/auth/valid", Valid);
            Add(@"/auth/(?:(\d+)/)?passwd/reset", PasswordReset);
            Add("GET", @"/auth/sso/redirect/2/idp", false, Redirect);
            Add("GET", @"/user", true, (c, m, u) => Json(c, UserJson(u)));
            Add("GET", @"/user/account/details", true, AccountDetails);
            Add("GET", @"/file/(\d+)", true, (c, m, u) => WithFile(c, m, u, f => Json(c, FileJson(f))));
            Add("GET", @"/file/(\d+)/download", true, (c, m, u) => WithFile(c, m, u, f => Bytes(c, f.bytes, "application/octet-stream")));
            Add("PUT", @"/file/(\d+)/update", true, (c, m, u) => WithFile(c, m, u, f => Upload(c, f, u)));
            Add("GET", @"/user/notifications/(\d+)/(\d+)", true, (c, m, u) => Json(c, Store.NotificationsOf(u.id).Skip(int.Parse(m.Groups[1].Value)).Take(int.Parse(m.Groups[2].Value)).Select(NotificationJson)));
            Add("GET", @"/user/notifications/count/unread", true, (c, m, u) => Json(c, Store.NotificationsOf(u.id).Count(n => !n.read)));
            Add("GET", @"/user/notifications/(\d+)", true, (c, m, u) => WithNotification(c, m, u, n => Json(c, NotificationJson(n))));
            Add("POST", @"/user/notification/(\d+)/read", true, (c, m, u) => WithNotification(c, m, u, n => MarkRead(c, u, n)));
            Add("POST", @"/user/notifications/read", true, MarkAllRead);
            Add("GET", @"/application/desktopconnect/windows", true, (c, m, u) => Json(c, new { version = Store.Data.newestVersion, url = c.Request.Uri.GetLeftPart(UriPartial.Authority) + "/updates/" + Store.Data.updateFile, errCode = 0 }));
            Add("GET", @"/updates/([^/]+)", false, UpdateFile);
            // Stand-in for the web side asking the desktop app to open a file (documentDownload).
            Add("POST", @"/stub/open/(\d+)", true, (c, m, u) => WithFile(c, m, u, f => Open(c, f, u)));
        }

        public static async Task Handle(IOwinContext context)
        {
            var path = context.Request.Path.Value.TrimEnd('/');
            foreach (var route in routes)
            {
                var match = route.Path.Match(path);
                if (!match.Success || route.Method != context.Request.Method)
                {
                    continue;
                }
                UserData user = null;
                if (route.Bearer)
                {
                    var header = context.Request.Headers["Authorization"] ?? "";
                    user = Store.UserForToken(header.StartsWith("Bearer ") ? header.Substring(7) : null);
                    if (user == null)
                    {
                        await Error(context, 114, "Invalid or expired token", 401);
                        return;
                    }
                }
                Console.WriteLine("{0} {1}", context.Request.Method, path);
                await route.Handler(context, match, user);
                return;
            }
            await Error(context, 404, "Not found", 404);
        }

        #region Auth

        static UserData Named(Match match, IFormCollection form)
        {
            var accountId = match.Groups[1].Success ? long.Parse(match.Groups[1].Value) : (long?)null;
            return Store.Data.users.FirstOrDefault(u => u.username == form["username"] && (accountId == null || u.accountId == accountId));
        }

        /// <summary>Answers new tokens for the user, or the error when there is none.</summary>
        static Task Tokens(IOwinContext context, UserData user, int errCode, string errMsg)
        {
            return user == null ? Error(context, errCode, errMsg, 401) : Json(context, Store.Issue(user));
        }

        static Task Passwd(IOwinContext context, Match match, IFormCollection form)
        {
            var user = Named(match, form);
            return Tokens(context, user != null && user.password == form["password"] ? user : null, 107, "Invalid username or password");
        }

        static Task Code(IOwinContext context, Match match, IFormCollection form)
        {
            return Tokens(context, Store.TakeCode(form["code"]), 111, "Invalid or used code");
        }

        static Task Refresh(IOwinContext context, Match match, IFormCollection form)
        {
            return Tokens(context, Store.TakeRefreshToken(form["refresh_token"]), 110, "Invalid refresh token");
        }

        static Task Accounts(IOwinContext context, Match match, IFormCollection form)
        {
            var ids = Store.Data.users.Where(u => u.username == form["username"]).Select(u => u.accountId).ToList();
            return Json(context, Store.Data.accounts.Where(a => ids.Contains(a.id)));
        }

        static Task Valid(IOwinContext context, Match match, IFormCollection form)
        {
            return Json(context, new { valid = Store.UserForToken(form["oauth_token"]) != null });
        }

        static Task PasswordReset(IOwinContext context, Match match, IFormCollection form)
        {
            var user = Named(match, form);
            return user == null ? Error(context, 113, "Unknown user", 404) : Json(context, new { errCode = 0, errMsg = "A password reset link was sent to " + user.email });
        }

        /// <summary>Stand-in for the identity provider's sign-in page: hands out a one-time code.</summary>
        static async Task Redirect(IOwinContext context, Match match, UserData none)
        {
            long accountId;
            long.TryParse(context.Request.Query["cid"], out accountId);
            var account = Store.Data.accounts.FirstOrDefault(a => a.id == accountId && a.sso);
            var user = account == null ? null : Store.Data.users.FirstOrDefault(u => u.accountId == account.id);
            if (user == null)
            {
                await Error(context, 404, "No SSO account " + accountId, 404);
                return;
            }
            context.Response.ContentType = "text/plain";
            await context.Response.WriteAsync(Store.NewCode(user));
        }

        #endregion

        static Task AccountDetails(IOwinContext context, Match match, UserData user)
        {
            var account = Store.AccountOf(user);
            return Json(context, new { id = account.id, accountName = account.name, defaultURL = account.companyURL, customURL = account.companyURL, accountLogo = account.companyLogo, sso = account.sso, whitelabeled = false });
        }

        static Task WithFile(IOwinContext context, Match match, UserData user, Func<FileData, Task> then)
        {
            var file = Store.Data.files.FirstOrDefault(f => f.id == long.Parse(match.Groups[1].Value) && f.accountId == user.accountId);
            return file == null ? Error(context, 404, "File not found", 404) : then(file);
        }

        static async Task Upload(IOwinContext context, FileData file, UserData user)
        {
            var body = new StreamContent(context.Request.Body);
            body.Headers.ContentType = MediaTypeHeaderValue.Parse(context.Request.ContentType);
            var multipart = await body.ReadAsMultipartAsync();
            var part = multipart.Contents.FirstOrDefault(p => p.Headers.ContentDisposition != null && p.Headers.ContentDisposition.Name.Trim('"') == "file");
            if (part == null)
            {
                await Error(context, 400, "No file field", 400);
                return;
            }
            var bytes = await part.ReadAsByteArrayAsync();
            List<UserData> others;
            lock (Store.Sync)
            {
                file.bytes = bytes;
                file.version++;
                file.updatedBy = user.id;
                file.updateDate = Store.Timestamp();
                others = Store.Data.users.Where(u => u.accountId == file.accountId && u.id != user.id).ToList();
            }
            foreach (var other in others)
            {
                var notification = Store.AddNotification(other.id, user.id, string.Format("{0} {1} uploaded version {2} of {3}", user.firstName, user.lastName, file.version, file.title), file.id, "file");
                NotificationHub.ToUser(other.id).notificationReceived(Payload(notification));
            }
            await Json(context, FileJson(file));
        }

        static Task Open(IOwinContext context, FileData file, UserData user)
        {
            NotificationHub.ToUser(user.id).documentDownload(new DocumentDownloadPayload { UserId = user.id, DocumentId = file.id });
            return Json(context, new { errCode = 0 });
        }

        static Task WithNotification(IOwinContext context, Match match, UserData user, Func<NotificationData, Task> then)
        {
            var notification = Store.NotificationsOf(user.id).FirstOrDefault(n => n.id == long.Parse(match.Groups[1].Value));
            return notification == null ? Error(context, 404, "Notification not found", 404) : then(notification);
        }

        static Task MarkRead(IOwinContext context, UserData user, NotificationData notification)
        {
            notification.read = true;
            NotificationHub.ToUser(user.id).markNotificationAsRead(Payload(notification));
            return Json(context, new { errCode = 0 });
        }

        static Task MarkAllRead(IOwinContext context, Match match, UserData user)
        {
            foreach (var notification in Store.NotificationsOf(user.id))
            {
                notification.read = true;
            }
            NotificationHub.ToUser(user.id).markAllNotificationsAsRead(new NotificationPayload { UserId = user.id, Success = true });
            return Json(context, new { errCode = 0 });
        }

        static Task UpdateFile(IOwinContext context, Match match, UserData none)
        {
            var path = Path.Combine(Store.UpdatesFolder, Path.GetFileName(match.Groups[1].Value));
            return System.IO.File.Exists(path) ? Bytes(context, System.IO.File.ReadAllBytes(path), "application/zip") : Error(context, 404, "Not found", 404);
        }

        #region Answers

        public static NotificationPayload Payload(NotificationData notification)
        {
            return new NotificationPayload { UserId = notification.userId, NotificationId = notification.id, Success = true, Message = notification.message };
        }

        static object UserJson(UserData user)
        {
            var account = Store.AccountOf(user);
            return new
            {
                id = user.id,
                firstName = user.firstName,
                lastName = user.lastName,
                email = user.email,
                company = new { id = account.id, name = account.name, companyURL = account.companyURL },
                profilePictureURL = account.companyURL + "/users/" + user.id + ".png",
                errCode = 0
            };
        }

        static object FileJson(FileData file)
        {
            return new
            {
                id = file.id,
                title = file.title,
                updatedBy = UserJson(Store.User(file.updatedBy)),
                updateDate = file.updateDate,
                workspace = file.workspace,
                labels = new object[0],
                likes = new object[0],
                inline = false,
                version = file.version,
                errCode = 0
            };
        }

        static object NotificationJson(NotificationData notification)
        {
            return new
            {
                id = notification.id,
                byWho = UserJson(Store.User(notification.byWho)),
                sentDate = notification.sentDate,
                read = notification.read,
                message = notification.message,
                targetId = notification.targetId,
                targetType = notification.targetType
            };
        }

        static Task Json(IOwinContext context, object value)
        {
            context.Response.ContentType = "application/json";
            return context.Response.WriteAsync(JsonConvert.SerializeObject(value));
        }

        static Task Error(IOwinContext context, int errCode, string errMsg, int status)
        {
            Console.WriteLine("{0} {1} -> {2} {3}", context.Request.Method, context.Request.Path, errCode, errMsg);
            context.Response.StatusCode = status;
            return Json(context, new { errCode = errCode, errMsg = errMsg });
        }

        static Task Bytes(IOwinContext context, byte[] bytes, string contentType)
        {
            context.Response.ContentType = contentType;
            context.Response.ContentLength = bytes.Length;
            return context.Response.WriteAsync(bytes);
        }

        #endregion
    }
}
