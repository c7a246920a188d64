/*
 * Creates users on behalf of an administrator and then mails them an activation link. CreateUser
 * marks the user as not self-signed-up and uses DefaultPassword when one is given. It limits read,
 * update and delete rights to the user's own id with no roles, hashes the password, and hands the
 * user to the base class. HandlePostUserCreationEvents stores the serialized user in the key store
 * under a new GUID with an expiry, which is the form ActivateAccountValidator reads under an
 * activation code. It then builds a link from the site's activation URL, that GUID and the
 * language, enqueues a mail describing both the created and the creating user, and logs the
 * outcome.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Dalsalix.AppSuite.Common;
using Dalsalix.AppSuite.DataDefination.Core.PrimaryEntities;
using Dalsalix.AppSuite.Logger;
using Dalsalix.AppSuite.RowLevelSecurity.Contracts;
using Dalsalix.Zalvalor.Infrastructure;
using Dalsalix.Zalvalor.MailService.Driver;

namespace Dalsalix.Zalvalor.Security.Domain
{
    public class AdminCommandUserService : UserServiceBase
    {
        private readonly IPasswordUtility passwordUtil;
        private readonly IMailServiceClient mailServiceClient;
        private readonly ITenantRepository tenantRepository;
        private readonly IKeyStore keyStore;
        private readonly ISecurityContextProvider securityContextProvider;
        private readonly IECAPLogger zalvalorLogger;

        public override RegisteredBy RegisteredBy
        {
            get { return RegisteredBy.AdminCommand; }
        }

        public AdminCommandUserService(IKeyStore keyStore, ITenantRepository tenantRepository, IPasswordUtility passwordUtil,
            IMailServiceClient mailServiceClient, IUserRepository userRepository, ISecurityContextProvider securityContextProvider,
            IPasswordUtility passwordUtility, IECAPLogger zalvalorLogger, IRowLevelSecurityHandler rowLevelSecurityHandler, IRowLevelSecurityRepository rowLevelSecurityRepository)
            : base(userRepository, securityContextProvider, passwordUtility, rowLevelSecurityHandler, rowLevelSecurityRepository)
        {
            this.passwordUtil = passwordUtil;
            this.mailServiceClient = mailServiceClient;
            this.tenantRepository = tenantRepository;
            this.keyStore = keyStore;
            this.zalvalorLogger = zalvalorLogger;
            this.securityContextProvider = securityContextProvider;
        }

        public override void CreateUser(User user)
        {
            user.Platform = "Zalvalor";
            user.UserSignup = false;
            // A non-blank DefaultPassword replaces the supplied Password. Either value is
            // overwritten by its hash a few lines later, before base.CreateUser runs.
            user.Password = !string.IsNullOrWhiteSpace(user.DefaultPassword) ? user.DefaultPassword : user.Password;

            // The chained assignment leaves all three properties referring to one shared array
            // instance, and the same holds for the role arrays below.
            user.IdsAllowedToRead = user.IdsAllowedToDelete = user.IdsAllowedToUpdate = new[] {user.ItemId};
            user.RolesAllowedToRead = user.RolesAllowedToDelete = user.RolesAllowedToUpdate = new string[0];

            // The salt is the common salt followed by ItemId, so the hash depends on ItemId, and
            // ItemId must already be set at this point.
            var salt = passwordUtility.GetSalt("CommonSalt") + user.ItemId;
            user.Password = passwordUtility.Hash(user.Password, salt);

            base.CreateUser(user);
        }

        public override async Task HandlePostUserCreationEvents(User user)
        {
            var securityContext = securityContextProvider.GetSecurityContext();

            // This GUID serves both as the key store key and as a path segment of the activation
            // link.
            var keyForTheUserBeingActivated = Guid.NewGuid().ToString();

            // HostDomain is used when set; otherwise the caller's RequestOrigin picks the site.
            var site = tenantRepository.GetSiteByHostName(user.HostDomain ?? securityContext.RequestOrigin);
            var tenant = tenantRepository.GetTenantByID(user.TenantId);
            // Example: key "abc" and language "EN" give "{AccountActivationUrl}/abc/EN". A null
            // Language leaves an empty last segment, although the mail itself falls back to "EN".
            var accountActivationUri = string.Format("{0}/{1}/{2}", site.AccountActivationUrl, keyForTheUserBeingActivated, user.Language);
            var serilizedUser = JsonConvert.SerializeObject(user);

            keyStore.AddKeyWithExprity(keyForTheUserBeingActivated, serilizedUser, 300);

            const string activationMailPurpose = "AccountActivation";

            // A non-blank MailPurpose on the user overrides the default "AccountActivation"
            // template purpose.
            var emailPurpose = string.IsNullOrWhiteSpace(user.MailPurpose)
                ? activationMailPurpose
                : user.MailPurpose;

            // The creator is the caller in the security context. If that user is not found, an
            // empty User is returned, so the Creator template values are null.
            var creatorUser = GetCreatorUser(securityContext.UserId);

            // The recipient address is lower-cased. Cc and Bcc are empty arrays rather than null.
            var sendMailCommand = new SendMailCommand()
            {
                Bcc = new string[0],
                Cc = new string[0],
                DataContext = new Dictionary<string, string>
                {
                    {"AccountActivationUrl", accountActivationUri},
                    {"UserName", user.UserName},
                    {"DisplayName", user.DisplayName},
                    {"CreatedUser.Salutation", user.Salutation},
                    {"CreatedUser.FirstName", user.FirstName},
                    {"CreatedUser.LastName", user.LastName},
                    {"CreatedUser.Email", user.Email},
                    {"CreatorUser.Salutation", creatorUser.Salutation},
                    {"CreatorUser.FirstName", creatorUser.FirstName},
                    {"CreatorUser.LastName", creatorUser.LastName},
                    {"CreatorUser.Email", creatorUser.Email},

                },
                Language = user.Language ?? "EN",
                Purpose = emailPurpose,
                To = new string[] { user.Email.ToLower() }
            };

            var response = await mailServiceClient.EnqueueMail(sendMailCommand).ConfigureAwait(false);
            // Success needs both an OK status and no error messages. Any other result is only
            // logged, and the method still completes normally.
            var mailSent = response.HttpStatusCode == System.Net.HttpStatusCode.OK && response.ErrorMessages.Length.Equals(0);

            if (mailSent)
            {
                var infoMessage = string.Format("Mail sent to {0} for user creation on AdminCommandUserService", user.Email);
                zalvalorLogger.CreateInfoLog(GetType(), MethodBase.GetCurrentMethod(), infoMessage);
            }
            else
            {
                // Reports the first entry of ErrorMessages when there is one, and falls back to
                // the single ErrorMessage otherwise.
                var httpErrorMessage = response.ErrorMessages.Any() ? response.ErrorMessages.First() : response.ErrorMessage;
                var errorMessage = string.Format("Fail to sent mail to {0} for user creation on AdminCommandUserService due to {1}", user.Email, httpErrorMessage);
                zalvalorLogger.CreateExceptionLog(GetType(), MethodBase.GetCurrentMethod(), new Dictionary<string, object>(), new Exception(errorMessage));
            }
        }

        /// <summary>
        /// Never returns null, which lets the caller read the creator's fields without a check.
        /// </summary>
        private User GetCreatorUser(string userId)
        {
            var user = userRepository.GetUserByItemId(userId);
            return (user == null) ? new User() : user;
        }
    }
}
