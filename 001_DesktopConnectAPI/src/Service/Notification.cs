/*
 * Calls the service's notification endpoints for one signed-in account: it lists a page, fetches
 * one notification, marks one or all as read, and counts unread ones. Every call takes the same
 * path. It first checks the token through the base class, then builds a URL from BaseAddress and
 * sends the request. Where a body is expected, it deserializes the returned string with
 * Newtonsoft.Json. An AuthenticationException is logged and rethrown to the caller, while any
 * other exception is logged and swallowed, leaving the method's default result of null, false or
 * 0.
 */
using DesktopConnect.API.Exceptions;
using DesktopConnect.API.Model;
using Newtonsoft.Json;
using log4net;
using System;

namespace DesktopConnect.API.Service
{
    public class Notification : BaseService
    {
        private static readonly ILog log = log4net.LogManager.GetLogger(
        System.Reflection.MethodBase.GetCurrentMethod().DeclaringType
        );

        public Notification(AccountAuth account) : base(account)
        {

        }

        /// <summary>
        /// This singular path is used only by MarkAsRead; every other call builds on the plural
        /// path below.
        /// </summary>
        public string NotificationBaseUrl
        {
            get
            {
                return BaseAddress + "/user/notification";
            }
        }

        public string NotificationsBaseUrl
        {
            get
            {
                return BaseAddress + "/user/notifications";
            }
        }

        public NotificationResponse Get(int first, int count)
        {
            NotificationResponse ret = null;
            try
            {
                if (ValidateToken())
                {
                    // For example, first 0 and count 20 give BaseAddress +
                    // "/user/notifications/0/20".
                    string url = NotificationsBaseUrl + "/" + first + "/" + count;
                    ret = JsonConvert.DeserializeObject<NotificationResponse>(Send(System.Net.Http.HttpMethod.Get, url));
                }
            }
            catch (AuthenticationException ex)
            {
                log.Error(ex);
                throw ex;
            }
            catch (Exception ex)
            {
                log.Error(ex);
            }
            return ret;
        }

        /// <summary>
        /// Inside this class the simple name Notification means the service itself, so the model
        /// type has to be written as Model.Notification.
        /// </summary>
        public Model.Notification Get(long notificationId)
        {
            Model.Notification ret = null;
            try
            {
                if (ValidateToken())
                {
                    string url = NotificationsBaseUrl + "/" + notificationId;
                    ret = JsonConvert.DeserializeObject<Model.Notification>(Send(System.Net.Http.HttpMethod.Get, url));
                }
            }
            catch (AuthenticationException ex)
            {
                log.Error(ex);
                throw ex;
            }
            catch (Exception ex)
            {
                log.Error(ex);
            }
            return ret;
        }

        public bool MarkAsRead(long id)
        {
            bool ret = false;
            try
            {
                if (ValidateToken())
                {
                    string url = NotificationBaseUrl + "/" + id + "/read";
                    Send(System.Net.Http.HttpMethod.Post, url);
                    // Success means only that Send returned without throwing; the response body is
                    // not read.
                    ret = true;
                }
            }
            catch (AuthenticationException ex)
            {
                log.Error(ex);
                throw ex;
            }
            catch (Exception ex)
            {
                log.Error(ex);
            }
            return ret;
        }

        public bool MarkAllAsRead()
        {
            bool ret = false;
            try
            {
                if (ValidateToken())
                {
                    string url = NotificationsBaseUrl + "/read";
                    Send(System.Net.Http.HttpMethod.Post, url);
                    ret = true;
                }
            }
            catch (AuthenticationException ex)
            {
                log.Error(ex);
                throw ex;
            }
            catch (Exception ex)
            {
                log.Error(ex);
            }
            return ret;
        }

        /// <summary>
        /// Returns 0 both when nothing is unread and when the token check or the request fails, so
        /// the two cases look the same to the caller.
        /// </summary>
        public int Unread()
        {
            int ret = 0;
            try
            {
                if (ValidateToken())
                {
                    string url = NotificationsBaseUrl + "/count/unread";
                    // The body is read as a bare JSON number such as 5.
                    ret = JsonConvert.DeserializeObject<int>(Send(System.Net.Http.HttpMethod.Get, url));
                }
            }
            catch (AuthenticationException ex)
            {
                log.Error(ex);
                throw ex;
            }
            catch (Exception ex)
            {
                log.Error(ex);
            }
            return ret;
        }
    }
}
