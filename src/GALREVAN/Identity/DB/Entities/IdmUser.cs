/*
 * User record with the name, phone and secret behind SMS codes.
 */
namespace GALREVAN.Identity.DB.Entities
{
    public class IdmUser
    {
        public string UserName { get; set; }
        public string PhoneNumber { get; set; }
        public string TwoFactorSecret { get; set; }
    }
}
