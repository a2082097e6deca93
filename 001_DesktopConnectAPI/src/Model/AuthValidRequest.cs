/*
 * A request asking whether an oauth_token is valid, and the response that holds the answer in
 * valid.
 */
namespace DesktopConnect.API.Model
{
    public class AuthValidRequest
    {
        public string client_id { get; set; }
        public string client_secret { get; set; }
        public string oauth_token { get; set; }
    }

    public class AuthValidResponse
    {
        public bool valid { get; set; }
    }
}
