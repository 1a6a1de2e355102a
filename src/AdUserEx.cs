/*
 * Adds account state to AdUser: expiry, lockout, password flags and a password value.
 */
namespace LANDETRO.Common.UserManagement.AD
{
    public class AdUserEx : AdUser
    {
        public bool IsExpired { get; set; }
        public bool IsLocked { get; set; }
        public string Password { get; set; }
        public bool PasswordNeverExpires { get; set; }
        public bool PasswordMustBeChanged { get; set; }
    }
}
