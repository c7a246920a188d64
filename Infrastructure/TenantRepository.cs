/*
 * Looks up tenants and sites in the document store, and declares the contract for refresh tokens
 * kept per user session.
 */
using System;
using System.Linq;
using Dalsalix.AppSuite.DataDefination.Core.PrimaryEntities;

namespace Dalsalix.Zalvalor.Infrastructure
{
    public interface ITenantRepository
    {
        Tenant GetTenantByID(string tenantId);
        Site GetSiteByHostName(string hostName);
    }

    public class TenantRepository : ITenantRepository
    {
        private readonly DocumentStore store;

        public TenantRepository(DocumentStore store)
        {
            this.store = store;
            // Current is replaced by whichever instance was built last, and it stays null until
            // one is constructed.
            Current = this;
        }

        public static ITenantRepository Current { get; private set; }

        public Tenant GetTenantByID(string tenantId)
        {
            return store.Read<Tenant, Tenant>("Tenants", tenants => tenants.FirstOrDefault(t => t.ItemId == tenantId));
        }

        public Site GetSiteByHostName(string hostName)
        {
            // Host names match ignoring case; both lookups give null when nothing matches.
            return store.Read<Site, Site>("Sites", sites => sites.FirstOrDefault(s => string.Equals(s.HostName, hostName, StringComparison.OrdinalIgnoreCase)));
        }
    }

    public interface ISessionRepository
    {
        void AddRefreshToken(string userId, string sessionId, string refreshToken);
        string[] GetAllRefreshTokens(string userId);
        string[] GetAllRefreshTokensForTheUserExcept(string userId, string sessionId);
    }
}
