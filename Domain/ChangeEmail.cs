/*
 * Carries an email change request for one user: the current and new addresses, the user's id, and
 * an optionally loaded User record.
 */
using Dalsalix.AppSuite.DataDefination.Core;
using Dalsalix.AppSuite.DataDefination.Core.PrimaryEntities;

namespace Dalsalix.Zalvalor.Security.Domain
{
    public class ChangeEmail : IEntity
    {
        public string UserId { get; set; }
        public string NewEmail { get; set; }
        public string CurrentEmail { get; set; }
      
        public User UserInformation { get; set; }
    }
}
