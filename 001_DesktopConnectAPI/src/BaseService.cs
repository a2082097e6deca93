/*
 * Shared base for the API service classes: holds the account whose token authorises every request,
 * and sends requests with that token as a Bearer header. Callers run ValidateToken first, which
 * gets or refreshes a token through Auth when the stored one is missing or past its expiry. Send
 * and UploadAsync check the reply for the auth error codes 114 and 115, mark the token expired,
 * refresh it and resend the same request. Download and DownloadAsync send the token but do no such
 * check, and ReportProgress turns byte counts into TransferProgress reports for the upload and
 * download paths.
 */
using DesktopConnect.API.Exceptions;
using DesktopConnect.API.Helpers;
using DesktopConnect.API.Model;
using log4net;
using Newtonsoft.Json;
using System;
using System.Configuration;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;

namespace DesktopConnect.API
{
    public class BaseService
    {
        private static readonly ILog log = LogManager.GetLogger
                        (typeof(BaseService));
        /// <summary>
        /// One account object is shared by reference with every Auth created here, so a refresh
        /// updates the token that the next Send reads.
        /// </summary>
        protected AccountAuth account;

        public const string AUTHORIZATIONHEADER = "Authorization";
        public const string AUTHORIZATIONHEADERFORMAT = "Bearer ";

        public BaseService(AccountAuth _account)
        {
            account = _account;
        }

        /// <summary>
        /// Read from the application configuration on every access, so each URL is built from the
        /// current "ApiEndpoint" setting; a missing key yields null, and the concatenated URLs then
        /// start with the path alone.
        /// </summary>
        public string BaseAddress
        {
            get
            {
                return ConfigurationManager.AppSettings["ApiEndpoint"];
            }
        }

        /// <summary>
        /// A fixed value sent as client_id in every token, refresh and account request made by
        /// Auth.
        /// </summary>
        public string ClientId
        {
            get
            {
                return "YOUR_CLIENT_ID";
            }
        }

        public string ClientSecret
        {
            get
            {
                return "YOUR_CLIENT_SECRET";
            }
        }

        /// <summary>
        /// Makes sure the account holds a usable token before a request. With an empty or expired
        /// token it refreshes when a refresh token exists, and otherwise signs in with the password
        /// or code given here. It returns true or throws AuthenticationException, so callers' if
        /// checks always pass when it returns.
        /// </summary>
        public bool ValidateToken(string password = "", string code = "", Guid? deviceid = null, string devicedescription = "")
        {
            if (account == null)
            {
                log.Error("Account is null");
                throw new AuthenticationException("Authentication failed", account);
            }

            // ExpirationDate is compared against UTC because Auth stores it as UtcNow plus the
            // token lifetime.
            if (string.IsNullOrEmpty(account.Token) || account.ExpirationDate < DateTime.UtcNow)
            {
                log.Debug("Token expired or empty, getting new token");
                var auth = new Auth(account);
                if (!string.IsNullOrEmpty(account.RefreshToken))
                {
                    // When a refresh token exists but the refresh fails, there is no fallback to
                    // password or code sign-in; the call throws.
                    if (!auth.RefreshToken())
                    {
                        log.Error("Authentication failed");
                        throw new AuthenticationException("Authentication failed", account);
                    }
                }
                else
                {
                    // A null deviceid becomes an empty string here, because a Nullable Guid with
                    // no value prints as "".
                    if (!auth.GetToken(password, code, deviceid.ToString(), devicedescription))
                    {
                        log.Error("Authentication failed");
                        throw new AuthenticationException("Authentication failed", account);
                    }
                }
            }
            else
            {
                log.DebugFormat("Token still valid. Token expires {0}", account.ExpirationDate);
            }
            return true;
        }

        /// <summary>
        /// Sends one request with the current token and returns the response body as a string
        /// whatever the HTTP status. On auth error code 114 or 115 it refreshes the token and calls
        /// itself again with the same arguments, so the caller gets the body of the retried
        /// request.
        /// </summary>
        public string Send(HttpMethod method, string url, HttpContent content = null)
        {
            log.DebugFormat("Sending data to API. Url: {0}", url);
            using (var client = new HttpClient())
            {
                // No timeout, so a large upload or a stalled server keeps the calling thread
                // blocked until the connection ends.
                client.Timeout = System.Threading.Timeout.InfiniteTimeSpan;

                var request = new HttpRequestMessage(method, url);
                // The header is built from account.Token at the moment of sending, so the
                // recursive retry below picks up the refreshed token.
                request.Headers.Add(AUTHORIZATIONHEADER, AUTHORIZATIONHEADERFORMAT + account.Token);
                if (content != null)
                {
                    // HttpClient disposes the content it sends; the wrapper keeps it whole for a retry.
                    request.Content = new ProgressableStreamContent(content, 4096, delegate { });
                }

                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;
                var response = client.SendAsync(request).Result;

                log.DebugFormat("Response: {0}", response);
                // The body is read before any check, so it can be returned unchanged from every
                // branch below.
                var responseContent = response.Content.ReadAsStringAsync().Result;
                log.DebugFormat("Response Content:{0}", responseContent);

                try
                {
                    var responseJson = JsonConvert.DeserializeObject<BaseResponse>(responseContent);

                    // Only these two codes trigger a refresh and retry; every other error code is
                    // returned to the caller inside the body.
                    if (responseJson.errCode == 114 || responseJson.errCode == 115)
                    {
                        log.Debug("API has returned an authorisation error");
                        // Marking the token expired makes any later ValidateToken on this account
                        // refresh again if the retry below fails.
                        account.ExpirationDate = DateTime.UtcNow;
                        var auth = new Auth(account);
                        if (!auth.RefreshToken())
                        {
                            log.Error("Authentication error");
                            throw new AuthenticationException("Authentication failed", account);
                        }
                        else
                        {
                            log.Debug("Got new token, retrying send");
                            return Send(method, url, content);
                        }
                    }

                    return responseContent;
                }
                catch (JsonSerializationException)
                {
                    // A body that does not fit BaseResponse is handed back as raw text for the
                    // caller to parse.
                    return responseContent;
                }
                catch (AuthenticationException)
                {
                    // Rethrown so a failed refresh reaches the caller instead of being swallowed
                    // by the general catch below.
                    throw;
                }
                catch (Exception ex)
                {
                    // Any other error, such as a body that is not JSON or is empty, is logged and
                    // the raw body is still returned.
                    log.Error(ex);
                    return responseContent;
                }
            }
        }

        /// <summary>
        /// Asynchronous PUT of a multipart form with progress reporting, following the same
        /// auth-error refresh and retry rule as Send. Progress goes to ReportProgress with the time
        /// the upload started, and a successful reply is followed by a final full report.
        /// </summary>
        protected async Task<string> UploadAsync(string url, MultipartFormDataContent multiForm, IProgress<TransferProgress> progress = null, System.Threading.CancellationToken cancellationToken = default)
        {
            var started = DateTime.Now;
            using (var client = new HttpClient())
            {
                using (var request = new HttpRequestMessage(HttpMethod.Put, url))
                {
                    client.Timeout = System.Threading.Timeout.InfiniteTimeSpan;
                    request.Headers.Add(AUTHORIZATIONHEADER, AUTHORIZATIONHEADERFORMAT + account.Token);

                    // The wrapper reports bytes sent against the total; each report becomes a
                    // TransferProgress with a time estimate measured from started.
                    request.Content = new ProgressableStreamContent(multiForm, 4096, (sent, total) =>
                    {
                        ReportProgress(sent, total, started, progress);
                    });

                    var response = await client.SendAsync(request, cancellationToken);

                    log.DebugFormat("Response: {0}", response);
                    var responseContent = await response.Content.ReadAsStringAsync();
                    log.DebugFormat("Response Content:{0}", responseContent);

                    try
                    {
                        var responseJson = JsonConvert.DeserializeObject<BaseResponse>(responseContent);

                        if (responseJson.errCode == 114 || responseJson.errCode == 115)
                        {
                            log.Debug("API has returned an authorisation error");
                            account.ExpirationDate = DateTime.UtcNow;
                            var auth = new Auth(account);
                            if (!auth.RefreshToken())
                            {
                                log.Error("Authentication error");
                                throw new AuthenticationException("Authentication failed", account);
                            }
                            else
                            {
                                log.Debug("Got new token, retrying send");
                                // The retry sends the same multiForm object again and keeps the
                                // same cancellation token and progress reporter.
                                return await UploadAsync(url, multiForm, progress, cancellationToken);
                            }
                        }
                        else
                        {
                            // Reporting 1 of 1 bytes gives Percentage 1, so the caller sees
                            // completion even if the last stream callback fell short of the total.
                            ReportProgress(1, 1, started, progress);
                            return responseContent;
                        }
                    }
                    catch (JsonSerializationException)
                    {
                        return responseContent;
                    }
                    catch (AuthenticationException)
                    {
                        throw;
                    }
                    catch (Exception ex)
                    {
                        log.Error(ex);
                        return responseContent;
                    }
                }
            }
            return "";
        }

        /// <summary>
        /// Blocking download of the whole body into memory. The HTTP status and auth error codes
        /// are not checked, so an error reply comes back as its body bytes.
        /// </summary>
        public byte[] Download(HttpMethod method, string url)
        {
            using (var client = new HttpClient())
            {
                log.DebugFormat("Sending data to API. Url: {0}", url);

                client.Timeout = System.Threading.Timeout.InfiniteTimeSpan;

                var request = new HttpRequestMessage(method, url);
                request.Headers.Add(AUTHORIZATIONHEADER, AUTHORIZATIONHEADERFORMAT + account.Token);

                var response = client.SendAsync(request).Result;

                log.DebugFormat("Response: {0}", response);
                return response.Content.ReadAsByteArrayAsync().Result;
            }
        }

        /// <summary>
        /// Streams a response body into destination. Headers are read first so the body is not
        /// buffered in memory. Progress is reported only when both a reporter and a Content-Length
        /// exist; the auth error codes are not checked here either.
        /// </summary>
        public async System.Threading.Tasks.Task DownloadAsync(HttpMethod method, string url, System.IO.Stream destination, IProgress<TransferProgress> progress = null, System.Threading.CancellationToken cancellationToken = default)
        {
            using (var client = new HttpClient())
            {
                log.DebugFormat("Sending data to API. Url: {0}", url);

                client.Timeout = System.Threading.Timeout.InfiniteTimeSpan;

                var request = new HttpRequestMessage(method, url);
                request.Headers.Add(AUTHORIZATIONHEADER, AUTHORIZATIONHEADERFORMAT + account.Token);

                // Get the http headers first to examine the content length
                using (var response = await client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancellationToken))
                {
                    // Null when the server sends no Content-Length, e.g. with chunked transfer
                    // encoding; that case takes the plain copy below.
                    var contentLength = response.Content.Headers.ContentLength;
                    var started = DateTime.Now;

                    using (var download = await response.Content.ReadAsStreamAsync())
                    {
                        // Ignore progress reporting when no progress reporter was 
                        // passed or when the content length is unkown
                        if (progress == null || !contentLength.HasValue)
                        {
                            await download.CopyToAsync(destination, 81920, cancellationToken);
                            return;
                        }

                        // Convert absolute progress (bytes downloaded) into relative progress (0% - 100%)
                        var relativeProgress = new Progress<long>(bytesSoFar => {
                            ReportProgress(bytesSoFar, contentLength.Value, started, progress);
                        });

                        await download.CopyToAsync(destination, 81920, relativeProgress, cancellationToken);

                        // A last report at full length gives Percentage 1 once the copy completes.
                        ReportProgress(contentLength.Value, contentLength.Value, started, progress);
                    }
                }
            }
        }

        /// <summary>
        /// Turns a byte count into a TransferProgress with Percentage as a fraction from 0 to 1 and
        /// a time estimate based on the average rate since started. A null reporter makes it a
        /// no-op.
        /// </summary>
        private void ReportProgress(long bytesSoFar, long totalBytes, DateTime started, IProgress<TransferProgress> progress)
        {
            if (progress == null)
            {
                return;
            }
            var timeSoFar = DateTime.Now - started;
            // Nothing sent yet gives no rate to estimate from; an empty transfer is done at once.
            var estimate = bytesSoFar > 0 ? TimeSpan.FromSeconds((totalBytes - bytesSoFar) / (bytesSoFar / timeSoFar.TotalSeconds)) : TimeSpan.Zero;
            // Example: 1000 of 4000 bytes after 2 seconds is 500 bytes per second, so the estimate
            // is 3000 / 500 = 6 seconds and Percentage is 0.25. A total of 0 reports Percentage 1.
            progress.Report(new TransferProgress() { Percentage = totalBytes > 0 ? (float)bytesSoFar / totalBytes : 1, TotalBytes = totalBytes, EstimatedTimeRemaining = estimate });
        }
    }
}
