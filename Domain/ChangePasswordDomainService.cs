/*
 * Changes the signed-in user's password: the user is loaded from the security context captured at
 * construction, and the new password is hashed and saved. Refresh tokens of the user's other
 * sessions are then deleted from the key store, and a "PasswordChanged" mail is queued with its
 * outcome logged. The steps run in that order, so a failed save leaves the tokens and the mail
 * untouched, while mail failures are only logged.
 */
namespace Dalsalix.Zalvalor.Security.Domain
{
    using Dalsalix.AppSuite.Common;
    using Dalsalix.AppSuite.DataDefination.Core.PrimaryEntities;
    using Dalsalix.AppSuite.Logger;
    using Dalsalix.Zalvalor.Infrastructure;
    using global::Dalsalix.Zalvalor.MailService.Driver;
    using Newtonsoft.Json;
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Net;
    using System.Reflection;
    using System.Threading.Tasks;
    public class ChangePasswordDomainService : IAsyncDomainService<PasswordChange>
    {
        private readonly ITenantRepository tenantRepository;
        private readonly IKeyStore keyStore;
        private readonly IPasswordUtility passwordUtil;
        /// <summary>
        /// Read once in the constructor, so every call on an instance acts for the user and session
        /// that were current when it was built.
        /// </summary>
        private readonly SecurityContext securityContext;

        private readonly ISecurityCommandRepository _securityRepository;
        private readonly ISessionRepository sessionRepository;
        private readonly IMailServiceClient mailServiceClient;
        private readonly IECAPLogger zalvalorLogger;
        public ChangePasswordDomainService(ISecurityCommandRepository securityRepository, IPasswordUtility passwordUtil
            , ISecurityContextProvider securityContextProvider, ISessionRepository sessionRepository, IKeyStore keyStore, IMailServiceClient mailServiceClient
             , ITenantRepository tenantRepository, IECAPLogger zalvalorLogger)
        {
            this.passwordUtil = passwordUtil;
            _securityRepository = securityRepository;
            this.securityContext = securityContextProvider.GetSecurityContext();
            this.sessionRepository = sessionRepository;
            this.keyStore = keyStore;
            this.mailServiceClient = mailServiceClient;
            this.tenantRepository = tenantRepository;
            this.zalvalorLogger = zalvalorLogger;
        }

        public async Task ProcessAsync(Security.Domain.PasswordChange passwordChange)
        {
            // The target user comes from the security context, not from the PasswordChange input,
            // of which only NewPassword is read.
            var user = _securityRepository.GetUserById(securityContext.UserId);
            // Uses the same salt rule as ActivateAccountDomainService: the "CommonSalt" value
            // followed by the user's ItemId.
            var salt = passwordUtil.GetSalt("CommonSalt") + user.ItemId;
            var hashedPassword = passwordUtil.Hash(passwordChange.NewPassword, salt);

            user.ChangePassword(hashedPassword);
            _securityRepository.UpdateUser(user);
            RemoveAllRefreshTokensExceptCurrent();
            await HandlePostChangePasswordEvents(user);
        }

        /// <summary>
        /// Deletes the refresh tokens of the user's other sessions from the key store while the
        /// current session keeps its own; an empty list removes nothing.
        /// </summary>
        private void RemoveAllRefreshTokensExceptCurrent()
        {
            var tokens = sessionRepository.GetAllRefreshTokensForTheUserExcept(securityContext.UserId, securityContext.SessionId);

            foreach (var token in tokens)
            {
                // Each token string is used directly as a key-store key.
                keyStore.RemoveKey(token);
            }

        }

        /// <summary>
        /// Builds and queues the "PasswordChanged" mail and logs whether the mail service accepted
        /// it, with the same success and error rules as the activation mail.
        /// </summary>
        private async Task HandlePostChangePasswordEvents(User user)
        {
            var keyForTheUserBeingActivated = Guid.NewGuid().ToString();
            var site = this.tenantRepository.GetSiteByHostName(user.HostDomain ?? securityContext.RequestOrigin);
            var tenant = this.tenantRepository.GetTenantByID(user.TenantId);

            // The link is "{AccountActivationUrl}/{guid}/{Language}", built from a fresh GUID; the
            // site comes from HostDomain or, when that is null, from the request origin.
            var accountActivationUri = string.Format("{0}/{1}/{2}",
                site.AccountActivationUrl,
                keyForTheUserBeingActivated,
                user.Language);

            string emailPurpose = "PasswordChanged";

            SendMailCommand sendMailCommand;

            // The CreatorUser.* entries here are fixed literals, not looked up from a user record;
            // Language falls back to "EN" and the recipient address is lowercased.
            sendMailCommand = new SendMailCommand
            {
                Bcc = new string[] { },
                Cc = new string[] { },
                DataContext = new Dictionary<string, string>
                                    {
                                        {"AccountActivationUrl", accountActivationUri},
                                        {"UserName", user.UserName},
                                        {"DisplayName", user.DisplayName},
                                        {"CreatedUser.Salutation" , user.Salutation},
                                        {"CreatedUser.FirstName", user.FirstName},
                                        {"CreatedUser.LastName", user.LastName},
                                        {"CreatedUser.Email" , user.Email},
                                        {"CreatorUser.Salutation" , "Mr"},
                                        {"CreatorUser.FirstName", "Alex"},
                                        {"CreatorUser.LastName" , "Sample"},
                                        {"CreatorUser.Email" ,  "alex.sample@mail.example"}},

                Language = user.Language ?? "EN",

                Purpose = emailPurpose,

                To = new[] { user.Email.ToLower() },
            };


            var response = await this.mailServiceClient.EnqueueMail(sendMailCommand).ConfigureAwait(false);
            // Counts as sent only for an OK status with no error messages; otherwise the first
            // listed error, or ErrorMessage when none are listed, is logged.
            var mailSent = response.HttpStatusCode == HttpStatusCode.OK && response.ErrorMessages.Length.Equals(0);

            if (mailSent)
            {
                var infoMessage = string.Format("Mail sent to {0} for user creation on AdminCommandUserService",
                    user.Email);

                this.zalvalorLogger.CreateInfoLog(GetType(), MethodBase.GetCurrentMethod(), infoMessage);
            }
            else
            {
                var httpErrorMessage = response.ErrorMessages.Any() ? response.ErrorMessages.First() : response.ErrorMessage;

                var errorMessage = string.Format(
                    "Fail to sent mail to {0} for user creation on AdminCommandUserService due to {1}",
                    user.Email, httpErrorMessage);

                this.zalvalorLogger.CreateExceptionLog(GetType(), MethodBase.GetCurrentMethod(), new Dictionary<string, object>(), new Exception(errorMessage));
            }
        }
    }
}
