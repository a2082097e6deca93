/*
 * Client credentials shared by the sign-in, code and refresh-token requests.
 */
namespace DesktopConnect.API.Model
{
    public class BaseAuthRequest
    {
        public string client_id { get; set; }
        public string client_secret { get; set; }
    }
}
