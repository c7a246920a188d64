/*
 * Pairs the recover-account key from a reset link with the new password to set.
 */
using Dalsalix.AppSuite.DataDefination.Core;

namespace Dalsalix.Zalvalor.Security.Domain
{
    public class ResetPassword : IEntity
    {
        public string RecoverAccountCode { get; set; }
        public string NewPassword { get; set; }

        /// <summary>
        /// CreateNew takes the key first and the password second, and only copies them.
        /// </summary>
        public static ResetPassword CreateNew(string recoverAccountCode, string newPassword)
        {
            return new ResetPassword
            {
                NewPassword = newPassword,
                RecoverAccountCode = recoverAccountCode
            };
        }
    }
}
