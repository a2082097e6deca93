/*
 * Runs the DesktopConnect API client classes (Auth, User, File, Notification and Version) against
 * the stub server that the "Stub" collection fixture starts. SignIn is the shared helper: it fills
 * an AccountAuth, gets a token through Auth.GetToken and returns that account, which each service
 * then reads and updates in place, so refreshed tokens show up on the caller's object. The tests
 * rely on the stub's seeded users, accounts, files 100 and 200 and notifications. Several of them
 * change that shared state (uploads, read flags), so expected versions and counts are taken
 * relative to values read first.
 */
using DesktopConnect.API;
using DesktopConnect.API.Exceptions;
using DesktopConnect.API.Model;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading;
using Xunit;

namespace DesktopConnect.Tests
{
    /// <summary>
    /// Shares the single StubFixture of the collection, so the server and its data live across
    /// every test of all three classes.
    /// </summary>
    [Collection("Stub")]
    public class ApiTests
    {
        /// <summary>
        /// Passes an empty second argument (the SSO code slot, as the SSO test shows) and a fresh
        /// GUID as device id, and asserts success so a refused sign-in fails the calling test at
        /// once; with no accountId alice reaches user 10, with account 2 user 20.
        /// </summary>
        public static AccountAuth SignIn(string username, string password, long? accountId = null)
        {
            var account = new AccountAuth { Username = username, AccountId = accountId };
            Assert.True(new Auth(account).GetToken(password, "", Guid.NewGuid().ToString(), "tests"));
            return account;
        }

        /// <summary>
        /// Keeps every TransferProgress it is given; the lock guards Add, since Report is called by
        /// whatever thread the transfer runs on.
        /// </summary>
        class Recorder : IProgress<TransferProgress>
        {
            public readonly List<TransferProgress> Reports = new List<TransferProgress>();

            public void Report(TransferProgress value)
            {
                lock (Reports)
                {
                    Reports.Add(value);
                }
            }
        }

        [Fact]
        public void GetTokenSignsInWithPasswordWithOrWithoutAccountId()
        {
            var account = SignIn("alice", "alice-pass");
            Assert.False(string.IsNullOrEmpty(account.Token));
            Assert.False(string.IsNullOrEmpty(account.RefreshToken));
            // ValidateToken compares the expiry with UtcNow, in whatever time zone the app runs.
            Assert.Equal(DateTimeKind.Utc, account.ExpirationDate.Value.Kind);
            // A fresh token must stay valid for more than 30 minutes after sign-in.
            Assert.True(account.ExpirationDate > DateTime.UtcNow.AddMinutes(30));
            Assert.Equal(10, new User(account).Get().id);

            // The same username with accountId 2 signs in with its own password and reaches a
            // different user, id 20.
            var contoso = SignIn("alice", "alice-contoso", 2);
            Assert.Equal(20, new User(contoso).Get().id);
        }

        [Fact]
        public void SignInFailuresCarryTheServicesErrorCode()
        {
            // A wrong password throws rather than returning false, and the exception carries the
            // service's code, 107 here.
            var wrongPassword = Assert.Throws<AuthenticationException>(() => new Auth(new AccountAuth { Username = "alice" }).GetToken("wrong", "", "device", "tests"));
            Assert.Equal(107, wrongPassword.ErrorCode);

            var auth = new Auth(new AccountAuth { Username = "alice", AccountId = 2 });
            // The stub answers a GET of the redirect URL with the SSO code as the response body,
            // so the test fetches the code directly.
            var code = new HttpClient().GetStringAsync(auth.GetRedirectUrl(2)).Result;
            Assert.True(auth.Code(code, "device", "tests"));
            // A code is accepted only once; exchanging it again throws with code 111.
            var usedCode = Assert.Throws<AuthenticationException>(() => auth.Code(code, "device", "tests"));
            Assert.Equal(111, usedCode.ErrorCode);
        }

        [Fact]
        public void GetTokenSignsInWithSsoCodeFromRedirectUrl()
        {
            var account = new AccountAuth { Username = "alice", AccountId = 2 };
            var auth = new Auth(account);
            var code = new HttpClient().GetStringAsync(auth.GetRedirectUrl(2)).Result;

            // An empty password with a code in the second argument makes GetToken sign in by SSO.
            Assert.True(auth.GetToken("", code, "device", "tests"));
            Assert.Equal(20, new User(account).Get().id);
        }

        [Fact]
        public void RefreshTokenSwapsTheTokens()
        {
            var account = SignIn("alice", "alice-pass");
            var token = account.Token;
            var refreshToken = account.RefreshToken;

            // RefreshToken writes both new tokens back onto the same AccountAuth, which is why the
            // saved copies differ afterwards.
            Assert.True(new Auth(account).RefreshToken());
            Assert.NotEqual(token, account.Token);
            Assert.NotEqual(refreshToken, account.RefreshToken);
        }

        [Fact]
        public void ExpiredTokenIsRefreshedBeforeTheCall()
        {
            var account = SignIn("alice", "alice-pass");
            var token = account.Token;
            // An expiry a minute in the past makes the client refresh before sending, so the call
            // succeeds and Token changes.
            account.ExpirationDate = DateTime.UtcNow.AddMinutes(-1);

            Assert.Equal("Northwind", new User(account).GetAccountDetails().accountName);
            Assert.NotEqual(token, account.Token);
        }

        [Fact]
        public void RefusedTokenIsRefreshedAndTheCallRetried()
        {
            var account = SignIn("alice", "alice-pass");
            // The stub rejects the token "refused"; the client has to refresh and resend the same
            // call, leaving a new token on the account.
            account.Token = "refused";
            Assert.Equal(10, new User(account).Get().id);
            Assert.NotEqual("refused", account.Token);

            var file = new API.File(account);
            var version = file.Get(100).version;
            account.Token = "refused";
            // The version rising by exactly one checks that the resent upload is stored once, and
            // the download checks it carried the full body.
            var uploaded = file.UploadAsync(100, "Budget.txt", Encoding.UTF8.GetBytes("Budget 2027: retried.")).Result;
            Assert.Equal(version + 1, uploaded.version);
            Assert.Equal("Budget 2027: retried.", Encoding.UTF8.GetString(file.Download(100)));

            account.Token = "refused";
            Assert.Equal(version + 2, file.Upload(100, "Budget.txt", Encoding.UTF8.GetBytes("Budget 2027: sent again.")).version);
            Assert.Equal("Budget 2027: sent again.", Encoding.UTF8.GetString(file.Download(100)));
        }

        [Fact]
        public void RefusedTokenThatCannotBeRefreshedThrows()
        {
            var account = SignIn("alice", "alice-pass");
            account.Token = "refused";
            // With the refresh token also rejected, the refresh fails and the call throws
            // AuthenticationException.
            account.RefreshToken = "spent";
            Assert.Throws<AuthenticationException>(() => new User(account).Get());
            account.ExpirationDate = DateTime.UtcNow.AddHours(1); // the refused call marked it expired
            // GetAwaiter().GetResult() rethrows the task's exception itself rather than an
            // AggregateException, so Assert.Throws sees AuthenticationException.
            Assert.Throws<AuthenticationException>(() => new API.File(account).UploadAsync(100, "Budget.txt", new byte[] { 1 }).GetAwaiter().GetResult());
        }

        [Fact]
        public void EachServiceKeepsItsOwnAccount()
        {
            // Two User instances hold different accounts, so each call answers for its own user:
            // alice 10, carol 21.
            var alice = new User(SignIn("alice", "alice-pass"));
            var carol = new User(SignIn("carol", "carol-pass"));
            Assert.Equal(10, alice.Get().id);
            Assert.Equal(21, carol.Get().id);
        }

        [Fact]
        public void AccountsListsTheUsernamesAccounts()
        {
            // Accounts needs only the username, no token; the stub lists Northwind before Contoso,
            // and Contoso (id 2) is the SSO account.
            var accounts = new Auth(new AccountAuth { Username = "alice" }).Accounts();
            Assert.Equal(new[] { "Northwind", "Contoso" }, accounts.Select(a => a.name));
            Assert.True(accounts.Single(a => a.id == 2).sso);
        }

        [Fact]
        public void ValidTellsIssuedTokensFromOthers()
        {
            var account = SignIn("alice", "alice-pass");
            var auth = new Auth(account);
            // Valid, given the client's own id and secret, is true for the token this sign-in
            // issued and false for any other string.
            Assert.True(auth.Valid(auth.ClientId, auth.ClientSecret, account.Token));
            Assert.False(auth.Valid(auth.ClientId, auth.ClientSecret, "unknown"));
        }

        [Fact]
        public void PasswordResetAnswersForTheAccountsUser()
        {
            // For account 2 the answer names alice's Contoso address.
            var answer = new Auth(new AccountAuth { Username = "alice", AccountId = 2 }).PasswordReset();
            Assert.Contains("alice@contoso.test", answer);
        }

        [Fact]
        public void UserGetSignsInWhenThereIsNoToken()
        {
            var account = new AccountAuth { Username = "bob" };
            // This overload signs in first when the account has no token, then returns the profile
            // and leaves the token on the account.
            var profile = new User(account).Get("bob-pass", "", Guid.NewGuid(), "tests");
            Assert.Equal("Bob Brown", profile.FullName);
            Assert.Equal("Northwind", profile.company.name);
            Assert.False(string.IsNullOrEmpty(account.Token));
        }

        [Fact]
        public void GetAccountDetailsDescribesTheAccount()
        {
            var details = new User(SignIn("carol", "carol-pass")).GetAccountDetails();
            Assert.Equal("Contoso", details.accountName);
            Assert.True(details.sso);
        }

        [Fact]
        public void FileGetDescribesTheFile()
        {
            var file = new API.File(SignIn("carol", "carol-pass")).Get(200);
            Assert.Equal("Roadmap.txt", file.title);
            Assert.Equal("Product", file.workspace.name);
        }

        [Fact]
        public void DownloadGivesTheBytesAndReportsProgress()
        {
            var file = new API.File(SignIn("carol", "carol-pass"));
            // Download returns the whole body; DownloadAsync must write exactly those bytes to the
            // stream, with every report's TotalBytes equal to the file length and a peak of 1.
            var bytes = file.Download(200);
            Assert.NotEmpty(bytes);

            var destination = new MemoryStream();
            var progress = new Recorder();
            file.DownloadAsync(200, destination, progress).Wait();
            Assert.Equal(bytes, destination.ToArray());
            Assert.Equal(1f, progress.Reports.Max(p => p.Percentage));
            Assert.All(progress.Reports, p => Assert.Equal(bytes.Length, p.TotalBytes));

            // An already cancelled token must stop the download; ThrowsAny also accepts
            // TaskCanceledException, a subclass.
            Assert.ThrowsAny<OperationCanceledException>(() => file.DownloadAsync(200, new MemoryStream(), new Recorder(), new CancellationToken(true)).GetAwaiter().GetResult());

            // An empty file is done at once.
            file.Upload(200, "Roadmap.txt", new byte[0]);
            // With zero bytes there is exactly one report, already at 1.
            progress = new Recorder();
            file.DownloadAsync(200, new MemoryStream(), progress).Wait();
            Assert.Equal(1f, progress.Reports.Single().Percentage);
            // Puts the original content back so later tests read file 200 as seeded.
            file.Upload(200, "Roadmap.txt", bytes);
        }

        [Fact]
        public void UploadStoresANewVersionAndReportsProgress()
        {
            var file = new API.File(SignIn("carol", "carol-pass"));
            // Versions are compared with the current one, since earlier tests may already have
            // uploaded to file 200.
            var version = file.Get(200).version;

            Assert.Equal(version + 1, file.Upload(200, "Roadmap.txt", Encoding.UTF8.GetBytes("Roadmap: one")).version);
            Assert.Equal("Roadmap: one", Encoding.UTF8.GetString(file.Download(200)));

            var bytes = Encoding.UTF8.GetBytes(new string('r', 10000));
            var progress = new Recorder();
            var uploaded = file.UploadAsync(200, "Roadmap.txt", bytes, progress).Result;
            Assert.Equal(version + 2, uploaded.version);
            // The returned metadata names the signed-in user as the one who stored the new
            // version.
            Assert.Equal("Carol Clark", uploaded.updatedBy.FullName);
            Assert.Equal(bytes, file.Download(200));
            // Chunks count the bytes of the whole multipart body; the last report says done.
            Assert.Contains(progress.Reports, p => p.Percentage == 1f && p.TotalBytes > bytes.Length);
            Assert.Equal(1f, progress.Reports.Last().Percentage);
        }

        [Fact]
        public void NotificationsComeAPageAtATimeAndOneById()
        {
            var notifications = new API.Service.Notification(SignIn("bob", "bob-pass"));
            // The first argument is an offset in items and the second a count: Get(1, 2) must
            // equal items 1 and 2 of the full list, which is ordered newest sentDate first.
            var all = notifications.Get(0, 100);
            Assert.NotEmpty(all);
            Assert.Equal(all.OrderByDescending(n => n.sentDate).Select(n => n.id), all.Select(n => n.id));
            Assert.Equal(all.Skip(1).Take(2).Select(n => n.id), notifications.Get(1, 2).Select(n => n.id));

            var one = notifications.Get(all[0].id);
            Assert.Equal(all[0].message, one.message);
            // The long argument selects the by-id overload; notification 4 was sent by alice.
            Assert.Equal("Alice Adams", notifications.Get(4L).byWho.FullName);
        }

        [Fact]
        public void MarkAsReadAndMarkAllAsReadLowerTheUnreadCount()
        {
            var notifications = new API.Service.Notification(SignIn("carol", "carol-pass"));
            // Reads carol's unread notifications; marking them read changes the stub for every
            // later test.
            var unread = notifications.Get(0, 100).Where(n => !n.read).ToList();
            Assert.NotEmpty(unread);

            Assert.True(notifications.MarkAsRead(unread[0].id));
            Assert.True(notifications.Get(unread[0].id).read);
            // Marking one read lowers Unread by exactly one, here to unread.Count - 1.
            Assert.Equal(unread.Count - 1, notifications.Unread());

            Assert.True(notifications.MarkAllAsRead());
            Assert.Equal(0, notifications.Unread());
        }

        [Fact]
        public void UnreadCountsTheUnreadNotifications()
        {
            var notifications = new API.Service.Notification(SignIn("bob", "bob-pass"));
            var unread = notifications.Unread();
            Assert.True(unread > 0);
            // Unread must agree with the unread items among the first 100 listed.
            Assert.Equal(notifications.Get(0, 100).Count(n => !n.read), unread);
        }

        [Fact]
        public void VersionGetGivesTheLatestVersionAndItsUrl()
        {
            var latest = new API.Service.Version(SignIn("alice", "alice-pass")).Get();
            Assert.Equal(new System.Version(2, 1, 0), latest.Version);
            // The update URL is built on the configured ApiEndpoint, so the updater tests can
            // download from it.
            Assert.Equal(StubFixture.ApiEndpoint + "/updates/DesktopConnect_Update.zip", latest.url);
        }
    }
}
