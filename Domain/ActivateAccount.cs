/*
 * Holds the input for activating an account: the activation code, a new password, and optional
 * phone and country fields.
 */
using Dalsalix.AppSuite.DataDefination.Core;

namespace Dalsalix.Zalvalor.Security.Domain
{
    public class ActivateAccount : IEntity
    {
        public string NewPassword { get; set; }
        public string PhoneNumber { get; set; }
        public string CountryCode { get; set; }
        public string AccountActivationCode { get; set; }

        /// <summary>
        /// CreateNew fills only the code and password; PhoneNumber and CountryCode stay null unless
        /// set afterwards.
        /// </summary>
        public static ActivateAccount CreateNew(string accountActivationCode, string newPassword)
        {
            return new ActivateAccount
            {
                NewPassword = newPassword,
                AccountActivationCode = accountActivationCode
            };
        }
    }
}
