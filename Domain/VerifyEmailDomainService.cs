/*
 * Confirms an email address. It reads the user snapshot stored under the given key, reloads the
 * current user by its ItemId and marks it verified. The linked person is marked verified too, and
 * the key is deleted so the link works once.
 */
using System;
using Newtonsoft.Json;
using Dalsalix.AppSuite.DataDefination.Core.PrimaryEntities;
using Dalsalix.Zalvalor.Infrastructure;

namespace Dalsalix.Zalvalor.Security.Domain
{
    public class VerifyEmailDomainService : IDomainService<VerifyEmail>
    {
        private readonly IKeyStore keyStore;
        private readonly ISecurityCommandRepository securityCommandRepository;

        public VerifyEmailDomainService(ISecurityCommandRepository securityCommandRepository, IKeyStore keyStore)
        {
            this.keyStore = keyStore;
            this.securityCommandRepository = securityCommandRepository;
        }

        public void Process(VerifyEmail entity)
        {
            var userData = keyStore.GetValue(entity.AccountId);
            // Unlike the password reset, a missing or already used key throws here instead of
            // returning quietly.
            if (!string.IsNullOrEmpty(userData))
            {
                var user = JsonConvert.DeserializeObject<User>(userData);
                user = securityCommandRepository.GetUserById(user.ItemId);
                user.SetEmailVerified();
                securityCommandRepository.UpdateUser(user);
                // The user is saved before the person, so a failure at this point leaves the user
                // verified, the person unverified, and the key still present.
                Person person = securityCommandRepository.GetPersonByIdentifier(user.ItemId);
                person.IsVerified = true;
                securityCommandRepository.UpdatePerson(person);
                keyStore.RemoveKey(entity.AccountId);
            }
            else
            {
                throw new Exception(string.Format("No serilized user has been found for account Id {0}", entity.AccountId));
            }
        }
    }
}
