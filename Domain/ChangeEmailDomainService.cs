namespace Dalsalix.Zalvalor.Security.Domain
{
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
    /// <summary>
    /// Starts an email change. The whole ChangeEmail request is stored under a new GUID, and a link
    /// with that GUID is mailed to the new address.
    /// </summary>
    public class ChangeEmailDomainService : IAsyncDomainService<ChangeEmail>
    {
        private readonly IKeyStore keyStore;
        private readonly IECAPLogger zalvalorLogger;


        private readonly ITenantRepository tenantRepository;
        private readonly IMailServiceClient mailServiceClient;
        private readonly ISecurityContextProvider securityContextProvider;
        private readonly ISecurityCommandRepository securityCommandRepository;

        public ChangeEmailDomainService(ISecurityCommandRepository securityCommandRepository, ITenantRepository tenantRepository, ISecurityContextProvider securityContextProvider,
            IKeyStore keyStore, IMailServiceClient mailServiceClient, IECAPLogger zalvalorLogger)
        {
            this.keyStore = keyStore;
            this.zalvalorLogger = zalvalorLogger;
            this.tenantRepository = tenantRepository;
            this.mailServiceClient = mailServiceClient;
            this.securityContextProvider = securityContextProvider;
            this.securityCommandRepository = securityCommandRepository;
        }

        public async Task ProcessAsync(ChangeEmail changeEmail)
        {
            // The loaded user becomes UserInformation. It is part of the stored JSON and the
            // source of every mail field below.
            var user = securityCommandRepository.GetUserById(changeEmail.UserId);
            changeEmail.UserInformation = user;
            await SendEmailChangeEmail(changeEmail);
        }

        /// <summary>
        /// Callers must set UserInformation first, because the site, tenant, link and mail data are
        /// all read from it.
        /// </summary>
        public async Task SendEmailChangeEmail(ChangeEmail changeEmail)
        {
            var keyForTheUserBeingActivated = Guid.NewGuid().ToString();
            var securityContext = this.securityContextProvider.GetSecurityContext();
            var site = this.tenantRepository.GetSiteByHostName(changeEmail.UserInformation.HostDomain ?? securityContext.RequestOrigin);
            var tenant = this.tenantRepository.GetTenantByID(changeEmail.UserInformation.TenantId);

            var accountActivationUri = string.Format("{0}/{1}/{2}",
                site.AccountActivationUrl,
                keyForTheUserBeingActivated,
                changeEmail.UserInformation.Language);
            // The request is serialized, not the user, so the stored value holds NewEmail together
            // with UserInformation.
            var serilizedUser = JsonConvert.SerializeObject(changeEmail);
            // This key is stored without an expiry argument.
            this.keyStore.AddKey(keyForTheUserBeingActivated, serilizedUser);

            User creatorUser = GetCreatorUser(securityContext.UserId);
            SendMailCommand sendMailCommand;

            // The mail goes to NewEmail, lower-cased, with the "AccountActivation" purpose. The
            // data context still carries the current Email.
            sendMailCommand = new SendMailCommand
            {
                Bcc = new string[] { },
                Cc = new string[] { },
                DataContext = new Dictionary<string, string>
                                    {
                                        {"AccountActivationUrl", accountActivationUri},
                                        {"UserName", changeEmail.UserInformation.UserName},
                                        {"DisplayName", changeEmail.UserInformation.DisplayName},
                                        {"CreatedUser.Salutation" , changeEmail.UserInformation.Salutation},
                                        {"CreatedUser.FirstName", changeEmail.UserInformation.FirstName},
                                        {"CreatedUser.LastName", changeEmail.UserInformation.LastName},
                                        {"CreatedUser.Email" , changeEmail.UserInformation.Email},
                                        {"CreatorUser.Salutation" , creatorUser.Salutation},
                                        {"CreatorUser.FirstName", creatorUser.FirstName},
                                        {"CreatorUser.LastName" , creatorUser.LastName},
                                        {"CreatorUser.Email" ,  creatorUser.Email}},

                Language = changeEmail.UserInformation.Language ?? "EN",

                Purpose = "AccountActivation",

                To = new[] { changeEmail.NewEmail.ToLower() },
            };




            var response = await this.mailServiceClient.EnqueueMail(sendMailCommand).ConfigureAwait(false);
            // The mail counts as sent only with HTTP 200 and an empty ErrorMessages array.
            var mailSent = response.HttpStatusCode == HttpStatusCode.OK && response.ErrorMessages.Length.Equals(0);

            if (mailSent)
            {
                var infoMessage = string.Format("Mail sent to {0} for user creation on AdminCommandUserService",
                    changeEmail.NewEmail);

                this.zalvalorLogger.CreateInfoLog(GetType(), MethodBase.GetCurrentMethod(), infoMessage);
            }
            else
            {
                // The log uses the first entry of ErrorMessages, falling back to the single
                // ErrorMessage field.
                var httpErrorMessage = response.ErrorMessages.Any() ? response.ErrorMessages.First() : response.ErrorMessage;

                var errorMessage = string.Format(
                    "Fail to sent mail to {0} for user creation on AdminCommandUserService due to {1}",
                    changeEmail.NewEmail, httpErrorMessage);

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
