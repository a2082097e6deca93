/*
 * Code-based sign-in request with device details; the client credentials come from
 * BaseAuthRequest.
 */
namespace DesktopConnect.API.Model
{
    public class CodeRequest : BaseAuthRequest
    {
        public string deviceid { get; set; }
        public string devicedescription { get; set; }
        public string code { get; set; }
    }
}
