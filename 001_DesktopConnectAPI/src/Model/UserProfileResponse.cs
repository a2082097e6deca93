/*
 * Describes a user and their company as the service returns them, with a display name built from
 * the two name parts.
 */
namespace DesktopConnect.API.Model
{
    public class UserResponse : BaseResponse
    {
        public long id { get; set; }
        public string firstName { get; set; }
        public string lastName { get; set; }
        public string FullName
        {
            get
            {
                // For example, firstName "A" and lastName "B" give "A B". A null part counts as
                // empty, which leaves a leading or trailing space.
                return firstName + " " + lastName;
            }
        }
        public string email { get; set; }
        public Company company { get; set; }

        public string profilePictureURL { get; set; }
    }

    public class Company {
        public long id { get; set; }
        public string name { get; set; }
        public string companyURL { get; set; }
    }
}
