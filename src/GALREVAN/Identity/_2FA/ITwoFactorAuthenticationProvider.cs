/*
 * Contract for checking a user's one-time code; true means accepted.
 */
using GALREVAN.Identity.DB.Entities;

namespace GALREVAN.Identity._2FA
{
    public interface ITwoFactorAuthenticationProvider
    {
        bool IsValid(IdmUser user, string otp);
    }
}
