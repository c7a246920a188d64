/*
 * Completes account activation: the activation code is looked up in the key store, and the user it
 * names is reloaded. That user is given a hashed password, marked email-verified and active,
 * optionally given a phone number, and saved, and then the code is deleted. An "AccountActivated"
 * mail is then queued and its result logged. An unknown code is only logged instead of raising an
 * exception, so callers see no error for it.
 */
namespace Dalsalix.Zalvalor.Security.Domain
{
    using Dalsalix.AppSuite.Common;
    using Dalsalix.AppSuite.DataDefination.Core.PrimaryEntities;
    using Dalsalix.AppSuite.Logger;
    using Dalsalix.Zalvalor.Infrastructure;
    using global::Dalsalix.Zalvalor.MailService.Driver;
    using global::Dalsalix.Zalvalor.Security.Domain;
    using Newtonsoft.Json;
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Net;
    using System.Reflection;
    using System.Threading.Tasks;
    public class ActivateAccountDomainService : IAsyncDomainService<ActivateAccount>
    {
        private readonly IMailServiceClient mailServiceClient;


        private readonly ITenantRepository tenantRepository;
        private readonly IECAPLogger zalvalorLogger;

        /// <summary>
        /// Maps activation codes to the JSON-serialized user they were issued for; an entry is
        /// removed once the activated user has been saved.
        /// </summary>
        private readonly IKeyStore keyStore;

        private readonly ISecurityCommandRepository securityCommandRepository;

        private readonly IPasswordUtility passwordUtility;
        private readonly ISecurityContextProvider securityContextProvider;

        public ActivateAccountDomainService(ISecurityCommandRepository securityCommandRepository,
            IKeyStore keyStore, IPasswordUtility passwordUtility, IECAPLogger zalvalorLogger,
            ITenantRepository tenantRepository, IMailServiceClient mailServiceClient, ISecurityContextProvider securityContextProvider)
        {
            this.zalvalorLogger = zalvalorLogger;
            this.keyStore = keyStore;
            this.tenantRepository = tenantRepository;
            this.passwordUtility = passwordUtility;
            this.securityCommandRepository = securityCommandRepository;
            this.mailServiceClient = mailServiceClient;
            this.securityContextProvider = securityContextProvider;
        }

        public async Task ProcessAsync(ActivateAccount activateAccount)
        {

            // A null or empty value means the code is unknown or no longer present, which sends
            // control to the logging branch below.
            var serilizedUser = keyStore.GetValue(activateAccount.AccountActivationCode);

            if (!string.IsNullOrEmpty(serilizedUser))
            {
                // Only ItemId is taken from the stored JSON; the user is then reloaded from the
                // repository, so the saved record, not the snapshot held in the key store, is what
                // gets updated.
                var user = JsonConvert.DeserializeObject<User>(serilizedUser);

                 user = securityCommandRepository.GetUserById(user.ItemId);
                user.Password = activateAccount.NewPassword;

                // The salt is the shared "CommonSalt" value with the user's ItemId appended; for
                // example, a common salt "abc" and ItemId "42" give "abc42".
                var salt = passwordUtility.GetSalt("CommonSalt") + user.ItemId;
                var hashedPassword = passwordUtility.Hash(user.Password, salt);

                user.ChangePassword(hashedPassword);
                user.SetEmailVerified();
                user.SetActive();

                var tenant = tenantRepository.GetTenantByID(user.TenantId);


                // Phone details are kept only when the tenant exists and has two-factor enabled;
                // they are set on the user object and also written through a separate repository
                // call.
                if (tenant != null && tenant.TwoFactorEnabled)
                {
                    user.CountryCode = activateAccount.CountryCode;
                    user.PhoneNumber = activateAccount.PhoneNumber;

                    securityCommandRepository.UpdatePersonsPhoneNumberAndCountryCode(user.ItemId, activateAccount.PhoneNumber, activateAccount.CountryCode);
                }

                // Saving happens before the code is removed, so if UpdateUser throws, the code
                // stays in the key store and the same activation can be attempted again.
                securityCommandRepository.UpdateUser(user);

                keyStore.RemoveKey(activateAccount.AccountActivationCode);
                // The code is already removed by this point, so a failure while queuing the mail
                // does not make the code usable again.
                await HandlePostUserActivationEvents(user);
            }
            else
            {
                var exceptionMessage = string.Format("The activation key {0} has expired during processing",
                    activateAccount.AccountActivationCode);

                zalvalorLogger.CreateExceptionLog(GetType(), MethodBase.GetCurrentMethod(), new Dictionary<string, object> { }, new Exception(exceptionMessage));
            }
        }

        private async Task HandlePostUserActivationEvents(User user)
        {
            // The fresh GUID only appears in the mailed link, which has the form
            // "{AccountActivationUrl}/{guid}/{Language}"; a null Language leaves a trailing slash
            // because string.Format renders null as empty.
            var keyForTheUserBeingActivated = Guid.NewGuid().ToString();
            var securityContext = this.securityContextProvider.GetSecurityContext();
            // The site is found by the user's HostDomain, falling back to the request origin from
            // the current security context when HostDomain is null.
            var site = this.tenantRepository.GetSiteByHostName(user.HostDomain ?? securityContext.RequestOrigin);
            var tenant = this.tenantRepository.GetTenantByID(user.TenantId);

            var accountActivationUri = string.Format("{0}/{1}/{2}",
                site.AccountActivationUrl,
                keyForTheUserBeingActivated,
                user.Language);

            string emailPurpose = "AccountActivated";

            // The creator's details fill the CreatorUser.* template entries; GetCreatorUser
            // returns an empty User when none is found, so reading those properties does not
            // dereference null.
            User creatorUser = GetCreatorUser(user.CreatedBy);
            SendMailCommand sendMailCommand;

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
                                        {"CreatorUser.Salutation" , creatorUser.Salutation},
                                        {"CreatorUser.FirstName", creatorUser.FirstName},
                                        {"CreatorUser.LastName" , creatorUser.LastName},
                                        {"CreatorUser.Email" ,  creatorUser.Email}},

                Language = user.Language ?? "EN",

                Purpose = emailPurpose,

                To = new[] { user.Email.ToLower() },
            };




            var response = await this.mailServiceClient.EnqueueMail(sendMailCommand).ConfigureAwait(false);
            // Success needs both an OK status and an empty ErrorMessages array; otherwise the
            // first listed error, or ErrorMessage when the array is empty, goes into the exception
            // log.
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

        private User GetCreatorUser(string userId)
        {

            var creatorUser = securityCommandRepository.GetUserById(userId);

            return creatorUser ?? new User();
        }
    }
}
