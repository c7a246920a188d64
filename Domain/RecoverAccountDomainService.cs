/*
 * Starts account recovery by emailing a password reset link. ProcessAsync finds the site from the
 * request origin and the user by lowercased email. It then stores the serialized user in the key
 * store under a fresh GUID and builds a link from the site's reset URL, that GUID and the user's
 * language. The mail is queued through the mail service with template values for the user and
 * site, and the outcome is logged rather than thrown. ResetPasswordDomainService reads a
 * serialized User back from the key store under its recover code.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Reflection;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Dalsalix.AppSuite.DataDefination.Core;
using Dalsalix.AppSuite.DataDefination.Core.PrimaryEntities;
using Dalsalix.AppSuite.Logger;
using Dalsalix.Zalvalor.Infrastructure;
using Dalsalix.Zalvalor.MailService.Driver;

namespace Dalsalix.Zalvalor.Security.Domain
{
    public class RecoverAccountDomainService : IAsyncDomainService<RecoverAccount>
    {
        private readonly IECAPLogger zalvalorLogger;
        private readonly IKeyStore keyStore;
        private readonly IMailServiceClient mailServiceClient;
        private readonly ITenantRepository tenantRepository;
        private readonly ISecurityCommandRepository securityCommandRepository;
        private readonly SecurityContext securityContext;

        public RecoverAccountDomainService(
            ISecurityCommandRepository securityCommandRepository,
            IKeyStore keyStore, IMailServiceClient mailServiceClient,
            ITenantRepository tenantRepository, IECAPLogger zalvalorLogger,
            ISecurityContextProvider securityContextProvider)
        {
            this.zalvalorLogger = zalvalorLogger;
            this.keyStore = keyStore;
            this.mailServiceClient = mailServiceClient;
            this.tenantRepository = tenantRepository;
            this.securityCommandRepository = securityCommandRepository;
            // The security context is captured once at construction, so every call on this
            // instance uses the origin, tenant and site name of the request it was built for.
            securityContext = securityContextProvider.GetSecurityContext();
        }

        public async Task ProcessAsync(RecoverAccount recoverAccount)
        {
            Site site = tenantRepository.GetSiteByHostName(securityContext.RequestOrigin);
            Tenant tenant = tenantRepository.GetTenantByID(securityContext.TenantId);
            // This GUID is the one-time key: it appears in the emailed link and is the key-store
            // key that holds the user.
            string userKeyForWhichTheEmailIsBeingVerified = Guid.NewGuid().ToString();
            // If the repository returns null for an unknown email, the targetUser.Language access
            // below throws a NullReferenceException.
            User targetUser = securityCommandRepository.GetUserByEmail(recoverAccount.Email.ToLower());
            string serilizedUser = JsonConvert.SerializeObject(targetUser);
            // For example, a reset URL R, key K and language de give R/K/de.
            string emailVerificationUri = string.Format("{0}/{1}/{2}", site.ResetPasswordUrl, userKeyForWhichTheEmailIsBeingVerified, targetUser.Language);
            // The user is stored before the mail is queued, so the link already resolves when it
            // arrives.
            keyStore.AddKey(userKeyForWhichTheEmailIsBeingVerified, serilizedUser);

            // The DataContext keys are template placeholders; the language falls back to EN when
            // the user has none.
            var sendMailCommand = new SendMailCommand
            {
                Bcc = new string[0],
                Cc = new string[0],
                DataContext = new Dictionary<string, string>
                {
                    {"User.DisplayName",targetUser.DisplayName},
                    {"Sender.Name",securityContext.SiteName},
                    {"EmailVerification.PageUrl",emailVerificationUri},
                    {"CreatedUser.Salutation",targetUser.Salutation},
                    {"CreatedUser.FirstName",targetUser.FirstName},
                    {"CreatedUser.LastName",targetUser.LastName},
                    {"CreatedUser.Email",targetUser.Email}
                },
                Language = targetUser.Language ?? "EN",
                Purpose = "RecoverAccount",
                To = new string[] { recoverAccount.Email.ToLower() }
            };

            // ConfigureAwait(false) lets the rest of the method run without the captured
            // synchronization context.
            CommandResponse response = await this.mailServiceClient.EnqueueMail(sendMailCommand).ConfigureAwait(continueOnCapturedContext: false);

            // Success needs both HTTP 200 and an empty ErrorMessages array; otherwise an exception
            // is logged, but the method still completes normally and the stored key remains.
            var mailSent = response.HttpStatusCode == HttpStatusCode.OK && response.ErrorMessages.Length.Equals(0);

            if (mailSent)
            {
                var infoMessage = $"Mail sent to { recoverAccount.Email } for user creation on AdminCommandUserService";
                zalvalorLogger.CreateInfoLog(GetType(), MethodInfo.GetCurrentMethod(), infoMessage);
            }
            else
            {
                var httpErrorMessage = response.ErrorMessage;
                var errorMessage = $"Fail to sent mail to { recoverAccount.Email } for user creation on AdminCommandUserService due to { httpErrorMessage }";
                zalvalorLogger.CreateExceptionLog(GetType(), MethodInfo.GetCurrentMethod(), new Dictionary<string, object>(), new Exception(errorMessage));
            }
        }
    }
}
