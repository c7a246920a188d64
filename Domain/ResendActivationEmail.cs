/*
 * Names, by user id, the user whose activation email should be resent.
 */
using Dalsalix.AppSuite.DataDefination.Core;

namespace Dalsalix.Zalvalor.Security.Domain
{
    public class ResendActivationEmail : IEntity
    {
        public string UserId { get; set; }
    }
}
