/*
 * Obtains and renews bearer tokens for an AccountAuth and makes the other requests under the
 * /auth/ path. Each method builds a request model, turns it into a form-encoded POST body through
 * ObjectToDictionaryHelper, sends it on a new HttpClient, blocks on the result and deserializes
 * the JSON reply. GetToken hands off to Code when a code is given, and both fall back to
 * RefreshToken when the server returns an access token with no positive lifetime. Token, refresh
 * token and expiry are written back into the shared account object, which
 * BaseService.ValidateToken and Send read around every API call.
 */
using DesktopConnect.API.Exceptions;
using DesktopConnect.API.Helpers;
using DesktopConnect.API.Model;
using log4net;
using Newtonsoft.Json;
using System;
using System.Net;
using System.Net.Http;

namespace DesktopConnect.API
{
    public class Auth : BaseService
    {
        private static readonly ILog log = LogManager.GetLogger
                        (typeof(Auth));

        public Auth(AccountAuth account) : base(account)
        {
        }

        public string AuthBaseUrl
        {
            get
            {
                return BaseAddress + "/auth/";
            }
        }

        /// <summary>
        /// Signs in with username and password, or with a code when one is given, and stores the
        /// resulting tokens on the account. It returns true only when a token with a positive
        /// lifetime was stored or a follow-up refresh succeeded. A listed server error code throws
        /// AuthenticationException. Any other failure is logged and gives false.
        /// </summary>
        public bool GetToken(string password, string code, string deviceid, string devicedescription)
        {
            log.Debug("public bool GetToken(string password, string code, string deviceid, string devicedescription)");
            // A non-empty code takes precedence: the password is ignored and the code endpoint
            // decides the result.
            if (!string.IsNullOrEmpty(code))
            {
                return Code(code, deviceid, devicedescription);
            }
            var returnResult = false;
            try
            {
                var authRequest = new AuthRequest()
                {
                    client_id = ClientId,
                    client_secret = ClientSecret,
                    username = account.Username,
                    password = password,
                    deviceid = deviceid,
                    devicedescription = devicedescription
                };
                // The account id becomes an extra path segment when set, e.g. AccountId 42 gives
                // ".../auth/42/passwd"; with no id the URL is ".../auth/passwd".
                var url = AuthBaseUrl + (account.AccountId != null ? account.AccountId.ToString() + "/" : "") + "passwd";

                using (var client = new HttpClient())
                {
                    var request = new HttpRequestMessage(HttpMethod.Post, url);
                    request.Content = new FormUrlEncodedContent(ObjectToDictionaryHelper.ToDictionary<string>(authRequest));

                    // This setting is process-wide in ServicePointManager, so it also applies to
                    // every other connection the process opens after this point.
                    ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;

                    // Blocks the calling thread until the response and, below, its body are read;
                    // a network failure surfaces here as an AggregateException, which the general
                    // catch logs.
                    var response = client.SendAsync(request).Result;

                    var authResponse = JsonConvert.DeserializeObject<AuthResponse>(response.Content.ReadAsStringAsync().Result);

                    // Only these error codes are turned into an exception. Any other error code
                    // leaves access_token empty in the usual case and the method simply returns
                    // false.
                    if (authResponse.errCode == 107 || authResponse.errCode == 108 || authResponse.errCode == 112 || authResponse.errCode == 115 || authResponse.errCode == 119 || authResponse.errCode == 116 || authResponse.errCode == 109 || authResponse.errCode == 110 || authResponse.errCode == 111 || authResponse.errCode == 112 || authResponse.errCode == 100)
                    {
                        throw new Exceptions.AuthenticationException(authResponse.errMsg, authResponse.errCode, account);
                    }

                    if (!string.IsNullOrEmpty(authResponse.access_token))
                    {
                        // The expiry is counted from the local UTC clock, e.g. expiresIn 3600 sets
                        // ExpirationDate one hour from now.
                        if (authResponse.expiresIn > 0)
                        {
                            account.ExpirationDate = DateTime.UtcNow.AddSeconds(authResponse.expiresIn);
                            account.Token = authResponse.access_token;
                            account.RefreshToken = authResponse.refresh_token;
                            returnResult = true;
                        }
                        else
                        {
                            // With no positive lifetime the access token is discarded; only the
                            // refresh token is kept and a refresh is used to get a token with a
                            // known expiry.
                            account.RefreshToken = authResponse.refresh_token;
                            return RefreshToken();
                        }
                    }
                }
            }
            catch (Exceptions.AuthenticationException aex)
            {
                // The rethrown exception keeps the server's message and code and carries this
                // account, so callers can tell which account failed.
                throw new Exceptions.AuthenticationException(aex.Message, aex.ErrorCode, account);
            }
            catch (Exception ex)
            {
                // Any other failure, including an empty or non-JSON body that leaves authResponse
                // null, is logged and reported only as false.
                log.Error(ex);
            }
            return returnResult;
        }

        /// <summary>
        /// Exchanges the account's stored refresh token for a new access token and refresh token.
        /// It returns false without throwing when the server gives no access token or the call
        /// fails, leaving the old token and expiry on the account.
        /// </summary>
        public bool RefreshToken()
        {
            log.Debug("public bool RefreshToken(AccountAuth account)");
            var returnResult = false;
            // Locking the account instance means refreshes started from several services sharing
            // one account run one at a time instead of overlapping.
            lock (account)
            {
                try
                {
                    var refreshTokenRequest = new RefreshTokenRequest()
                    {
                        client_id = ClientId,
                        client_secret = ClientSecret,
                        refresh_token = account.RefreshToken
                    };

                    // Unlike the password and reset endpoints, the refresh URL carries no account
                    // id segment.
                    var url = AuthBaseUrl + "refresh";
                    using (var client = new HttpClient())
                    {
                        var request = new HttpRequestMessage(HttpMethod.Post, url);
                        request.Content = new FormUrlEncodedContent(ObjectToDictionaryHelper.ToDictionary<string>(refreshTokenRequest));

                        ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;

                        var response = client.SendAsync(request).Result;

                        var content = response.Content.ReadAsStringAsync().Result;
                        var authResponse = JsonConvert.DeserializeObject<AuthResponse>(content);
                        if (!string.IsNullOrEmpty(authResponse.access_token))
                        {
                            // Unlike GetToken, a zero or negative expiresIn is stored as is, which
                            // makes the new token count as expired on the next ValidateToken
                            // check.
                            account.ExpirationDate = DateTime.UtcNow.AddSeconds(authResponse.expiresIn);
                            account.Token = authResponse.access_token;
                            account.RefreshToken = authResponse.refresh_token;
                            returnResult = true;
                            // IsRefreshingToken is cleared only on success; a failed refresh
                            // leaves it as it was.
                            account.IsRefreshingToken = false;
                        }
                        else
                        {
                            log.Debug("No access token on RefreshToken call");
                            // The raw body is logged so the server's reason for refusing the
                            // refresh can be read in the debug log.
                            log.Debug(content);
                        }
                    }
                }
                catch (Exception ex)
                {
                    log.Error(ex);
                }
            }
            return returnResult;
        }

        /// <summary>
        /// Asks the sso/accounts endpoint which accounts belong to the account's username; no
        /// password or token is sent. Returns the deserialized reply, or null when the request or
        /// parsing fails.
        /// </summary>
        public AccountResponse Accounts()
        {
            AccountResponse response = null;

            try
            {
                var authRequest = new AuthRequest()
                {
                    client_id = ClientId,
                    client_secret = ClientSecret,
                    username = account.Username
                };

                var url = AuthBaseUrl + "sso/accounts";
                using (var client = new HttpClient())
                {
                    var request = new HttpRequestMessage(HttpMethod.Post, url);
                    request.Content = new FormUrlEncodedContent(ObjectToDictionaryHelper.ToDictionary<string>(authRequest));

                    ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;

                    var httpResponse = client.SendAsync(request).Result;

                    response = JsonConvert.DeserializeObject<AccountResponse>(httpResponse.Content.ReadAsStringAsync().Result);
                }
            }
            catch (Exception ex)
            {
                log.Error(ex);
            }
            return response;
        }

        /// <summary>
        /// Asks the server whether a token is valid, using the client id and secret passed in
        /// rather than the ClientId and ClientSecret properties. Any failure, including an empty
        /// reply that deserializes to null, yields false.
        /// </summary>
        public bool Valid(string clientid, string secret, string token)
        {
            bool valid = false;

            try
            {
                var validRequest = new AuthValidRequest
                {
                    client_id = clientid,
                    client_secret = secret,
                    oauth_token = token
                };

                var url = AuthBaseUrl + "valid";
                using (var client = new HttpClient())
                {
                    var request = new HttpRequestMessage(HttpMethod.Post, url);
                    request.Content = new FormUrlEncodedContent(ObjectToDictionaryHelper.ToDictionary<string>(validRequest));

                    ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;

                    var httpResponse = client.SendAsync(request).Result;

                    valid = JsonConvert.DeserializeObject<AuthValidResponse>(httpResponse.Content.ReadAsStringAsync().Result).valid;
                }
            }
            catch (Exception ex)
            {
                log.Error(ex);
            }
            return valid;
        }

        /// <summary>
        /// Requests a password reset for the account's username and returns the raw response body
        /// unparsed, or an empty string when the request fails.
        /// </summary>
        public string PasswordReset()
        {
            var returnResult = "";
            try
            {
                var passwordResetRequest = new PasswordResetRequest()
                {
                    client_id = ClientId,
                    client_secret = ClientSecret,
                    username = account.Username,
                    cid = account.AccountId
                };

                // Same path rule as GetToken: AccountId 42 gives ".../auth/42/passwd/reset". The
                // id is also sent in the body as cid.
                var url = AuthBaseUrl + (account.AccountId != null ? account.AccountId.ToString() + "/" : "") + "passwd/reset";
                using (var client = new HttpClient())
                {
                    var request = new HttpRequestMessage(HttpMethod.Post, url);
                    request.Content = new FormUrlEncodedContent(ObjectToDictionaryHelper.ToDictionary<string>(passwordResetRequest));

                    ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;

                    var response = client.SendAsync(request).Result;

                    returnResult = response.Content.ReadAsStringAsync().Result;
                }
            }
            catch (Exception ex)
            {
                log.Error(ex);
            }
            return returnResult;
        }

        /// <summary>
        /// Signs in with a one-time code instead of a password. Error-code handling, token storage
        /// and the refresh fallback are the same as in GetToken, so the two methods must be changed
        /// together.
        /// </summary>
        public bool Code(string code, string deviceid, string devicedescription)
        { 
            log.Debug("public bool Code(string code, string deviceid, string devicedescription)");
            var returnResult = false;
            try
            {
                var authRequest = new CodeRequest()
                {
                    client_id = ClientId,
                    client_secret = ClientSecret,
                    code = code,
                    deviceid = deviceid,
                    devicedescription = devicedescription
                };
                var url = AuthBaseUrl + "code";

                using (var client = new HttpClient())
                {
                    var request = new HttpRequestMessage(HttpMethod.Post, url);
                    request.Content = new FormUrlEncodedContent(ObjectToDictionaryHelper.ToDictionary<string>(authRequest));

                    ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;

                    var response = client.SendAsync(request).Result;

                    var authResponse = JsonConvert.DeserializeObject<AuthResponse>(response.Content.ReadAsStringAsync().Result);

                    if (authResponse.errCode == 107 || authResponse.errCode == 108 || authResponse.errCode == 112 || authResponse.errCode == 115 || authResponse.errCode == 119 || authResponse.errCode == 116 || authResponse.errCode == 109 || authResponse.errCode == 110 || authResponse.errCode == 111 || authResponse.errCode == 112 || authResponse.errCode == 100)
                    {
                        throw new Exceptions.AuthenticationException(authResponse.errMsg, authResponse.errCode, account);
                    }

                    if (!string.IsNullOrEmpty(authResponse.access_token))
                    {
                        if (authResponse.expiresIn > 0)
                        {
                            account.ExpirationDate = DateTime.UtcNow.AddSeconds(authResponse.expiresIn);
                            account.Token = authResponse.access_token;
                            account.RefreshToken = authResponse.refresh_token;
                            returnResult = true;
                        }
                        else
                        {
                            account.RefreshToken = authResponse.refresh_token;
                            return RefreshToken();
                        }
                    }
                }
            }
            catch (Exceptions.AuthenticationException aex)
            {
                throw new Exceptions.AuthenticationException(aex.Message, aex.ErrorCode, account);
            }
            catch (Exception ex)
            {
                log.Error(ex);
            }
            return returnResult;
        }

        /// <summary>
        /// Builds the URL only, without any request; e.g. id 7 gives AuthBaseUrl +
        /// "sso/redirect/2/idp?cid=7".
        /// </summary>
        public string GetRedirectUrl(long id)
        {
            return $"{AuthBaseUrl}sso/redirect/2/idp?cid={id}";
        }
    }
}
