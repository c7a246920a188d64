/*
 * Completes a password reset. It reads the user stored in the key store under the recover code and
 * reloads that user from the repository. It then saves a salted hash of the new password and
 * deletes the key, so each code works once.
 */
using Newtonsoft.Json;
using Dalsalix.AppSuite.Common;
using Dalsalix.AppSuite.DataDefination.Core.PrimaryEntities;
using Dalsalix.Zalvalor.Infrastructure;

namespace Dalsalix.Zalvalor.Security.Domain
{
    public class ResetPasswordDomainService : IDomainService<ResetPassword>
    {
        private readonly IKeyStore keyStore;
        private readonly ISecurityCommandRepository securityCommandRepository;
        private readonly IPasswordUtility passwordUtility;

        public ResetPasswordDomainService(ISecurityCommandRepository securityCommandRepository, IKeyStore keyStore,
            IPasswordUtility passwordUtility)
        {
            this.keyStore = keyStore;
            this.passwordUtility = passwordUtility;
            this.securityCommandRepository = securityCommandRepository;
        }

        public void Process(ResetPassword resetPassword)
        {
            var userData = keyStore.GetValue(resetPassword.RecoverAccountCode);
            // An unknown or already used code leaves everything unchanged and raises no error.
            if (!string.IsNullOrEmpty(userData))
            {
                var user = JsonConvert.DeserializeObject<User>(userData);
                // Only ItemId is taken from the stored snapshot; the current record is reloaded so
                // the update starts from present data rather than the snapshot.
                user = securityCommandRepository.GetUserById(user.ItemId);
                // The salt is the common salt followed by the user's ItemId, so checking a
                // password must rebuild the same salt.
                var salt = passwordUtility.GetSalt("CommonSalt") + user.ItemId;
                var newPassword = passwordUtility.Hash(resetPassword.NewPassword, salt);
                user.ChangePassword(newPassword);
                securityCommandRepository.UpdateUser(user);
                keyStore.RemoveKey(resetPassword.RecoverAccountCode);
            }
        }
    }
}
