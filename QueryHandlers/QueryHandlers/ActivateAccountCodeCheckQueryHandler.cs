using Newtonsoft.Json;
using Dalsalix.AppSuite.DataDefination.Core.PrimaryEntities;
using Dalsalix.Zalvalor.Infrastructure;
using Dalsalix.Zalvalor.Security.Domain;

namespace Dalsalix.Zalvalor.Security.QueryHandlers.QueryHandlers
{
    /// <summary>
    /// Tells whether an activation code is still in the key store and, if so, whether its user's
    /// tenant asks for a phone number.
    /// </summary>
    public class ActivateAccountCodeCheckQueryHandler : IQueryHandler<ActivateAccountCodeCheckQuery, ActivateAccountCodeCheckQueryResponse>
    {
        private readonly IKeyStore keyStore;
        private readonly IUserRepository userRepository;
        private readonly ITenantRepository tenantRepository;

        public ActivateAccountCodeCheckQueryHandler(IKeyStore keyStore, IUserRepository userRepository, ITenantRepository tenantRepository)
        {
            this.keyStore = keyStore;
            this.userRepository = userRepository;
            this.tenantRepository = tenantRepository;
        }

        public ActivateAccountCodeCheckQueryResponse Handle(ActivateAccountCodeCheckQuery query)
        {
            var exist = keyStore.KeyExists(query.ActivateAccountCode);

            if (!exist)
            {
                return new ActivateAccountCodeCheckQueryResponse
                {
                    CodeValid = false,
                    PhoneNumberRequire = false,
                    CurrentCountryCode = string.Empty,
                    CurrentPhoneNumber = string.Empty,
                    RecoverAccountCode = query.ActivateAccountCode
                };
            }

            var queryResponse = new ActivateAccountCodeCheckQueryResponse
            {
                CodeValid = true
            };

            var userData = keyStore.GetValue(query.ActivateAccountCode);
            User userInstance = JsonConvert.DeserializeObject<User>(userData);
            // The JSON stored with the code is used only for its ItemId. The user is read again,
            // so the phone data comes from the repository, not from the stored copy.
            userInstance = this.userRepository.GetUserByItemId(userInstance.ItemId);
            if (userInstance == null)
            {
                // A code whose user no longer exists is answered as invalid, like an unknown code.
                return new ActivateAccountCodeCheckQueryResponse { CodeValid = false, CurrentCountryCode = string.Empty, CurrentPhoneNumber = string.Empty, RecoverAccountCode = query.ActivateAccountCode };
            }

            Tenant tenant = this.tenantRepository.GetTenantByID(userInstance.TenantId);
            // A missing tenant counts as two-factor off, so no phone number is asked for.
            queryResponse.PhoneNumberRequire = tenant != null && tenant.TwoFactorEnabled;
            queryResponse.CurrentCountryCode = userInstance.CountryCode;
            queryResponse.CurrentPhoneNumber = userInstance.PhoneNumber;
            queryResponse.RecoverAccountCode = query.ActivateAccountCode;
            return queryResponse;
        }
    }
}
