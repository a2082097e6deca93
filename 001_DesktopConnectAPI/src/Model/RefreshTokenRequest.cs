/*
 * Asks for new tokens with a refresh_token plus the inherited client credentials.
 */
namespace DesktopConnect.API.Model
{
    public class RefreshTokenRequest : BaseAuthRequest
    {
        public string refresh_token { get; set; }
    }
}
