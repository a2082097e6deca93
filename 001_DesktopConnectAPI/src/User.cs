/*
 * Reads the signed-in user and account details under the /user path. Each call runs ValidateToken
 * first and parses the reply from Send into a response model. AuthenticationException is rethrown
 * with its message and code but without the account; other errors are logged and give null.
 */
using DesktopConnect.API.Exceptions;
using System;
using System.Net.Http;
using DesktopConnect.API.Model;
using Newtonsoft.Json;
using log4net;

namespace DesktopConnect.API
{
    public class User : BaseService
    {
        private static readonly ILog log = LogManager.GetLogger
                        (typeof(User));

        public User(AccountAuth account) : base(account)
        {
        }

        public string UserBaseUrl
        {
            get
            {
                return BaseAddress + "/user";
            }
        }

        /// <summary>
        /// The only call here that accepts credentials: they are passed to ValidateToken so the
        /// first call can sign in when the account has no token or refresh token yet.
        /// </summary>
        public UserResponse Get(string password="", string code="", Guid? deviceid = null, string devicedescription = "")
        {
            UserResponse response = null;

            try
            {
                if (ValidateToken(password, code, deviceid, devicedescription)) // Validate token for resource access
                {
                    var url = this.UserBaseUrl;
                    response = JsonConvert.DeserializeObject<UserResponse>(Send(HttpMethod.Get, url, null));
                }
            }
            catch (AuthenticationException aex)
            {
                // The new exception is built from message and error code alone, so the account
                // carried by the original exception is not passed on.
                throw new AuthenticationException(aex.Message, aex.ErrorCode);
            }
            catch (Exception ex)
            {
                log.Error(ex);
            }
            return response;
        }

        /// <summary>
        /// Relies on a stored token or refresh token; without either, ValidateToken attempts a
        /// sign-in with an empty password and no code.
        /// </summary>
        public AccountDetailsResponse GetAccountDetails()
        {
            AccountDetailsResponse response = null;

            try
            {
                if (ValidateToken()) // Validate token for resource access
                {
                    var url = this.UserBaseUrl + "/account/details";
                    response = JsonConvert.DeserializeObject<AccountDetailsResponse>(Send(HttpMethod.Get, url, null));
                }
            }
            catch (AuthenticationException aex)
            {
                throw new AuthenticationException(aex.Message, aex.ErrorCode);
            }
            catch (Exception ex)
            {
                log.Error(ex);
            }
            return response;
        }
    }
}
