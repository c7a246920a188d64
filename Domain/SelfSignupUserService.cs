/*
 * Creates users who register themselves, by changing the shared steps in UserServiceBase.Create.
 * It capitalises the names, fills a missing display name, hashes the password with a per-user
 * salt, and marks the account active. Roles come from the tenant's self-signup defaults instead of
 * the base "anonymous" mapping. After creation, the user is serialised under a random key in the
 * key store, and a verification mail carrying that key is queued. A mail failure is logged but not
 * thrown.
 */
using FluentValidation;
using FluentValidation.Results;
using Newtonsoft.Json;
using Dalsalix.AppSuite.Common;
using Dalsalix.AppSuite.DataDefination.Core.PrimaryEntities;
using Dalsalix.AppSuite.DataDefination.Core.PrimaryEntities.PlatformSpecific;
using Dalsalix.AppSuite.Logger;
using Dalsalix.AppSuite.RowLevelSecurity.Contracts;
using Dalsalix.Zalvalor.Infrastructure;
using Dalsalix.Zalvalor.MailService.Driver;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Reflection;


namespace Dalsalix.Zalvalor.Security.Domain
{
    public class SelfSignupUserService : UserServiceBase
    {
        private readonly IECAPLogger zalvalorLogger;
        private readonly IPasswordUtility passwordUtil;
        private readonly IMailServiceClient mailServiceClient;
        private readonly ITenantRepository tenantRepository;
        private readonly IKeyStore keyStore;

        public override RegisteredBy RegisteredBy
        {
            get
            {
                return RegisteredBy.SelfSignUp;
            }
        }

        /// <summary>
        /// Receives two IPasswordUtility parameters. passwordUtil is kept here, and passwordUtility
        /// goes to the base class, which is the one CreateUser uses.
        /// </summary>
        public SelfSignupUserService(IKeyStore keyStore, ITenantRepository tenantRepository, IPasswordUtility passwordUtil,
            IMailServiceClient mailServiceClient, IUserRepository userRepository, ISecurityContextProvider securityContextProvider,
            IPasswordUtility passwordUtility, IECAPLogger zalvalorLogger, IRowLevelSecurityHandler rowLevelSecurityHandler,
            IRowLevelSecurityRepository rowLevelSecurityRepository)
            : base(userRepository, securityContextProvider, passwordUtility, rowLevelSecurityHandler, rowLevelSecurityRepository)
        {
            this.passwordUtil = passwordUtil;
            this.mailServiceClient = mailServiceClient;
            this.tenantRepository = tenantRepository;
            this.keyStore = keyStore;
            this.zalvalorLogger = zalvalorLogger;
        }

        public override void CreateUser(User user)
        {
            // Upper-cases only the first character and keeps the rest, so "anna" becomes "Anna". A
            // single character becomes just its upper-case form.
            if (string.IsNullOrWhiteSpace(user.FirstName) == false)
            {
                user.FirstName = user.FirstName.First().ToString().ToUpper() + (user.FirstName.Length > 1 ? user.FirstName.Substring(1) : string.Empty);
            }

            if (string.IsNullOrWhiteSpace(user.LastName) == false)
            {
                user.LastName = user.LastName.First().ToString().ToUpper() + (user.LastName.Length > 1 ? user.LastName.Substring(1) : string.Empty);
            }

            // A display name is built only when none is supplied. For example, "Anna" and "Lee"
            // give "Anna Lee".
            if (string.IsNullOrWhiteSpace(user.DisplayName))
            {
                user.DisplayName = string.Format("{0} {1}", user.FirstName, user.LastName);
                user.DisplayName = user.DisplayName.First().ToString().ToUpper() + (user.DisplayName.Length > 1 ? user.DisplayName.Substring(1) : string.Empty);
            }


            // user.ItemId must already be set. It forms part of the salt, which
            // ChangePasswordValidator rebuilds the same way to check the old password.
            string salt = passwordUtility.GetSalt("CommonSalt") + user.ItemId;
            user.Password = passwordUtility.Hash(user.Password, salt);

            user.Active = true;

            // The user's own id is the only id listed for read access on the user record.
            user.IdsAllowedToRead = new[] { user.ItemId };

            base.CreateUser(user);
        }

        /// <summary>
        /// Replaces the base mapping, so self-signup users get no "anonymous" role map here. Each
        /// tenant default role is stored in lower case. A null default list creates no maps and
        /// leaves user.Roles as it was.
        /// </summary>
        public override void CreateUserRoleMap(User user)
        {
            Tenant tenant = tenantRepository.GetTenantByID(user.TenantId);
            string[] customRoles = tenant.SelfSignupUserDefaultRoles;
            if (customRoles != null)
            {
                foreach (string role in customRoles)
                {
                    UserRoleMap userRoleMap = new UserRoleMap()
                    {
                        UserName = user.UserName,
                        RoleName = role.ToLower(),
                        ItemId = Guid.NewGuid().ToString(),
                        UserId = user.ItemId
                    };
                    userRepository.CreateUserRoleMap(userRoleMap);
                }
                // Merges the defaults into user.Roles, skipping any role already present in a
                // case-insensitive comparison.
                AddCustomRolesToUserRoleArray(user, customRoles);
            }

        }

        public override async Task HandlePostUserCreationEvents(User user)
        {
            // The site is resolved from the request origin in the security context; its
            // VerifyEmailUrl is the base of the link.
            Site site = tenantRepository.GetSiteByHostName(securityContext.RequestOrigin);
            Tenant tenant = tenantRepository.GetTenantByID(user.TenantId);

            string userKeyForWhichTheEmailIsBeingVerified = Guid.NewGuid().ToString();
            string serilizedUser = JsonConvert.SerializeObject(user);
            // With base URL U, key K and language L, the link is "U/K/L". A null language leaves
            // the link ending in "/", while the mail itself falls back to "EN".
            string emailVerificationUri = string.Format("{0}/{1}/{2}", site.VerifyEmailUrl, userKeyForWhichTheEmailIsBeingVerified, user.Language);
            // Stores the whole serialised user under the random key, so the verification link can
            // later be matched back to this user.
            keyStore.AddKey(userKeyForWhichTheEmailIsBeingVerified, serilizedUser);

            SendMailCommand sendMailCommand = new SendMailCommand
            {
                Bcc = new string[] { },
                Cc = new string[] { },
                DataContext = new Dictionary<string, string>
                    {
                        { "User.DisplayName", user.DisplayName },
                        { "Sender.Name", securityContext.SiteName },
                        { "EmailVerification.PageUrl", emailVerificationUri },
                        { "AccountActivationUrl", emailVerificationUri }
                    },
                Language = user.Language ?? "EN",
                Purpose = "VerifyEmail",
                To = new[] { user.Email.ToLower() }
            };

            // Base Create waits on this task by blocking, so ConfigureAwait(false) keeps the
            // continuation off the captured synchronisation context.
            CommandResponse response = await mailServiceClient.EnqueueMail(sendMailCommand).ConfigureAwait(continueOnCapturedContext: false);

            // The mail counts as sent only on HTTP 200 with an empty ErrorMessages array.
            bool mailSent = (response.HttpStatusCode.Equals(System.Net.HttpStatusCode.OK) && response.ErrorMessages.Length.Equals(0));
            if (mailSent)
            {
                string infoMessage = string.Format("Mail sent to {0} for user creation on SelfSignupUserService", user.Email);
                zalvalorLogger.CreateInfoLog(GetType(), MethodBase.GetCurrentMethod(), infoMessage);
            }
            else
            {
                // Prefers the first entry of the error list and falls back to the single
                // ErrorMessage field.
                string httpErrorMessage = response.ErrorMessages.Any() ? response.ErrorMessages.First() : response.ErrorMessage;
                string errorMessage = string.Format("Fail to sent mail to {0} for user creation on SelfSignupUserService due to {1}", user.Email, httpErrorMessage);
                // The failure is logged and not rethrown, so user creation still completes.
                zalvalorLogger.CreateExceptionLog(GetType(), MethodBase.GetCurrentMethod(), new Dictionary<string, object>(), new Exception(errorMessage));
            }
        }
    }
}
