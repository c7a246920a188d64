/*
 * Finds the default permission settings of an entity by name in the RowLevelSecuritySettings
 * collection, using the Find and SameText helpers of the Repository base class.
 */
using Dalsalix.AppSuite.RowLevelSecurity.Contracts;
using Dalsalix.Zalvalor.Infrastructure;

namespace Dalsalix.Zalvalor.Security.WebService
{
    public class RowLevelSecurityRepository : Repository, IRowLevelSecurityRepository
    {
        public RowLevelSecurityRepository(DocumentStore store)
            : base(store)
        {
        }

        public EntityDefaultPermissionSettings GetSettings(string entityName)
        {
            return Find<EntityDefaultPermissionSettings>("RowLevelSecuritySettings", s => SameText(s.EntityName, entityName));
        }
    }
}
