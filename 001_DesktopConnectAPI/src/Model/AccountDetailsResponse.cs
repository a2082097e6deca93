/*
 * Describes one account as the service returns it: its id, name, URLs, logo and the sso and
 * whitelabeled flags.
 */
namespace DesktopConnect.API.Model
{
    public class AccountDetailsResponse
    {
        public long id { get; set; }
        public string accountName { get; set; }
        public string defaultURL { get; set; }
        public string customURL { get; set; }
        public string accountLogo { get; set; }
        public bool sso { get; set; }
        public bool whitelabeled { get; set; }
    }
}
