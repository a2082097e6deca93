/*
 * One entry of an AccountResponse list: an account's id, name, company URL, logo and sso flag.
 */
namespace DesktopConnect.API.Model
{
    public class Account
    {
        public long id { get; set; }
        public string name { get; set; }
        public string companyURL { get; set; }
        public string companyLogo { get; set; }
        public bool sso { get; set; }
    }
}
