/*
 * Extends AdObject with the account and contact fields of a directory user; AdManagement returns
 * it for user entries, and GetGroupUsers collects only these.
 */
namespace LANDETRO.Common.UserManagement.AD
{
    public class AdUser : AdObject
    {
        public string UserName { get; set; }
        public string UserPrincipalName { get; set; }
        public string Title { get; set; }
        public string FirstName { get; set; }
        public string LastName { get; set; }
        public string Address { get; set; }
        public string Phone { get; set; }
        public string Fax { get; set; }
        public string Company { get; set; }
        public string Department { get; set; }
        public string Office { get; set; }
        public string Mobile { get; set; }
    }
}
