/*
 * Identifies an email verification by the key-store key from the verification link.
 */
using Dalsalix.AppSuite.DataDefination.Core;

namespace Dalsalix.Zalvalor.Security.Domain
{
    public class VerifyEmail : IEntity
    {
        public string AccountId { get; set; }
        
        public static VerifyEmail Create(string accountId)
        {

            return new VerifyEmail { AccountId = accountId };
        }
    }
}
