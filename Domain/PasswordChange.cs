/*
 * Pairs a new password with the old one for a password change.
 */
using Dalsalix.AppSuite.DataDefination.Core;

namespace Dalsalix.Zalvalor.Security.Domain
{
    public class PasswordChange : IEntity
    {
        public string NewPassword { get; set; }
        public string OldPassword { get; set; }

        /// <summary>
        /// Mind the argument order: the new password comes first and the old one second, so
        /// swapping them would invert the change.
        /// </summary>
        public static PasswordChange Create(string newPassword, string oldPassword)
        {
            return new PasswordChange
            {
                NewPassword = newPassword,
                OldPassword = oldPassword
            };
        }
    }
}
