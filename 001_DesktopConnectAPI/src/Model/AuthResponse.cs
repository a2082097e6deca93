/*
 * Tokens returned by sign-in together with expiresIn, plus errCode and errMsg inherited from
 * BaseResponse.
 */
namespace DesktopConnect.API.Model
{
    public class AuthResponse : BaseResponse
    {
        public string access_token { get; set; }
        public string refresh_token { get; set; }
        public int expiresIn { get; set; }
    }
}
