/*
 * Stand-in for the document-sharing service: the one in-memory state, seeded from data.json, that
 * every REST answer and hub push of the stub server is computed from. Tokens are issued here,
 * refreshed, expire and are checked; SSO codes work once.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace DesktopConnect.StubServer
{
    public class StubData
    {
        public string clientId { get; set; }
        public string clientSecret { get; set; }
        public int tokenLifetimeSeconds { get; set; }
        public string newestVersion { get; set; }
        public string updateFile { get; set; }
        public List<AccountData> accounts { get; set; }
        public List<UserData> users { get; set; }
        public List<FileData> files { get; set; }
        public List<NotificationData> notifications { get; set; }
    }

    public class AccountData
    {
        public long id { get; set; }
        public string name { get; set; }
        public string companyURL { get; set; }
        public string companyLogo { get; set; }
        public bool sso { get; set; }
    }

    public class UserData
    {
        public long id { get; set; }
        public long accountId { get; set; }
        public string username { get; set; }
        public string password { get; set; }
        public string firstName { get; set; }
        public string lastName { get; set; }
        public string email { get; set; }
    }

    public class FileData
    {
        public long id { get; set; }
        public long accountId { get; set; }
        public string title { get; set; }
        public string content { get; set; }
        public byte[] bytes { get; set; }
        public long version { get; set; }
        public long updatedBy { get; set; }
        public string updateDate { get; set; }
        public object workspace { get; set; }
    }

    public class NotificationData
    {
        public long id { get; set; }
        public long userId { get; set; }
        public long byWho { get; set; }
        public string message { get; set; }
        public bool read { get; set; }
        public long? targetId { get; set; }
        public string targetType { get; set; }
        public string sentDate { get; set; }
    }

    public class Store
    {
        public static Store Instance { get; set; }

        public readonly object Sync = new object();
        public StubData Data { get; private set; }
        public string UpdatesFolder { get; private set; }

        readonly Dictionary<string, KeyValuePair<long, DateTime>> accessTokens = new Dictionary<string, KeyValuePair<long, DateTime>>();
        readonly Dictionary<string, long> refreshTokens = new Dictionary<string, long>();
        readonly Dictionary<string, long> codes = new Dictionary<string, long>();

        public static Store Load(string dataFile, string updatesFolder)
        {
            var data = JsonConvert.DeserializeObject<StubData>(System.IO.File.ReadAllText(dataFile));
            foreach (var file in data.files)
            {
                file.bytes = System.Text.Encoding.UTF8.GetBytes(file.content);
            }
            return new Store { Data = data, UpdatesFolder = updatesFolder };
        }

        public bool IsClient(string clientId, string clientSecret)
        {
            return clientId == Data.clientId && clientSecret == Data.clientSecret;
        }

        public UserData User(long id)
        {
            return Data.users.FirstOrDefault(u => u.id == id);
        }

        public AccountData AccountOf(UserData user)
        {
            return Data.accounts.First(a => a.id == user.accountId);
        }

        public static string Timestamp()
        {
            return DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ");
        }

        public object Issue(UserData user)
        {
            lock (Sync)
            {
                var access = Guid.NewGuid().ToString("N");
                var refresh = Guid.NewGuid().ToString("N");
                accessTokens[access] = new KeyValuePair<long, DateTime>(user.id, DateTime.UtcNow.AddSeconds(Data.tokenLifetimeSeconds));
                refreshTokens[refresh] = user.id;
                return new { access_token = access, refresh_token = refresh, expiresIn = Data.tokenLifetimeSeconds, errCode = 0 };
            }
        }

        /// <summary>The user that a token was issued to, or null when it is unknown or has expired.</summary>
        public UserData UserForToken(string token)
        {
            lock (Sync)
            {
                KeyValuePair<long, DateTime> session;
                if (token != null && accessTokens.TryGetValue(token, out session) && session.Value > DateTime.UtcNow)
                {
                    return User(session.Key);
                }
                return null;
            }
        }

        /// <summary>A refresh token is used once: it is swapped for a new pair.</summary>
        public UserData TakeRefreshToken(string refreshToken)
        {
            return Take(refreshTokens, refreshToken);
        }

        public string NewCode(UserData user)
        {
            lock (Sync)
            {
                var code = Guid.NewGuid().ToString("N").Substring(0, 12);
                codes[code] = user.id;
                return code;
            }
        }

        public UserData TakeCode(string code)
        {
            return Take(codes, code);
        }

        UserData Take(Dictionary<string, long> from, string key)
        {
            lock (Sync)
            {
                long userId;
                if (key == null || !from.TryGetValue(key, out userId))
                {
                    return null;
                }
                from.Remove(key);
                return User(userId);
            }
        }

        public NotificationData AddNotification(long userId, long byWho, string message, long? targetId, string targetType)
        {
            lock (Sync)
            {
                var notification = new NotificationData
                {
                    id = Data.notifications.Count == 0 ? 1 : Data.notifications.Max(n => n.id) + 1,
                    userId = userId,
                    byWho = byWho,
                    message = message,
                    targetId = targetId,
                    targetType = targetType,
                    sentDate = Timestamp()
                };
                Data.notifications.Add(notification);
                return notification;
            }
        }

        public List<NotificationData> NotificationsOf(long userId)
        {
            lock (Sync)
            {
                return Data.notifications.Where(n => n.userId == userId).OrderByDescending(n => n.sentDate).ThenByDescending(n => n.id).ToList();
            }
        }
    }
}
