/*
 * Username-and-password sign-in request with device details; the client credentials come from
 * BaseAuthRequest.
 */
namespace DesktopConnect.API.Model
{
    public class AuthRequest : BaseAuthRequest
    {
        public string username { get; set; }
        public string password { get; set; }
        public string deviceid { get; set; }
        public string devicedescription { get; set; }
    }
}
