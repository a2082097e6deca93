/*
 * Password-reset request with client credentials, a username and an optional cid.
 */
namespace DesktopConnect.API.Model
{
    public class PasswordResetRequest
    {
        public string client_id { get; set; }
        public string client_secret { get; set; }
        public long? cid { get; set; }
        public string username { get; set; }
    }
}
