/*
 * Applies a partial user update and its side effects. ProcessAsync loads the stored user by ItemId
 * and copies over each name, phone, country or salutation field only when the incoming value is
 * non-blank and differs. Roles are compared as ordered sequences and remapped when a non-empty
 * list differs. Deactivation, an email change or a role change each revoke the user's refresh
 * tokens by deleting their keys from the key store. An email change also marks the user and the
 * linked person unverified, deactivates the user, and after saving sends an activation email whose
 * link key holds the serialized user.
 */
using Newtonsoft.Json;
using Dalsalix.AppSuite.DataDefination.Core.PrimaryEntities;
using Dalsalix.AppSuite.Logger;
using Dalsalix.Zalvalor.Infrastructure;
using Dalsalix.Zalvalor.MailService.Driver;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Threading.Tasks;

namespace Dalsalix.Zalvalor.Security.Domain
{
    public class UpdateUserDomainService : IAsyncDomainService<User>
    {
        private readonly IKeyStore keyStore;
        private readonly ITenantRepository tenantRepository;
        private readonly IECAPLogger zalvalorLogger;
        private readonly IUserRepository userRepository;
        private readonly ISecurityCommandRepository securityCommandRespository;
        private readonly IMailServiceClient mailServiceClient;
        private readonly ISecurityContextProvider securityContextProvider;
        private readonly ISessionRepository sessionRepository;

        public UpdateUserDomainService(IUserRepository userRepository, ISecurityCommandRepository securityCommandRespository
                    , ITenantRepository tenantRepository, IKeyStore keyStore, IECAPLogger zalvalorLogger, IMailServiceClient mailServiceClient
                    , ISecurityContextProvider securityContextProvider, ISessionRepository sessionRepository)
        {
            this.keyStore = keyStore;
            this.zalvalorLogger = zalvalorLogger;
            this.mailServiceClient = mailServiceClient;
            this.userRepository = userRepository;
            this.tenantRepository = tenantRepository;
            this.securityCommandRespository = securityCommandRespository;
            this.securityContextProvider = securityContextProvider;
            this.sessionRepository = sessionRepository;
        }

        public async Task ProcessAsync(User user)
        {
            User userToBeUpdated = userRepository.GetUserByItemId(user.ItemId);
            // Email is compared ignoring case, so a change in letter case alone is not a change; a
            // blank incoming email keeps the stored one.
            var emailChanged = !string.IsNullOrWhiteSpace(user.Email) && !userToBeUpdated.Email.Equals(user.Email, StringComparison.InvariantCultureIgnoreCase);
            var displayNameChanged = !string.IsNullOrWhiteSpace(user.DisplayName) && userToBeUpdated.DisplayName != user.DisplayName;
            var lastNameChanged = !string.IsNullOrWhiteSpace(user.LastName) && userToBeUpdated.LastName != user.LastName;
            var firstNameNameChanged = !string.IsNullOrWhiteSpace(user.FirstName) && userToBeUpdated.FirstName != user.FirstName;
            var salutationChanged = !string.IsNullOrWhiteSpace(user.Salutation) && userToBeUpdated.Salutation != user.Salutation;
            var phoneNumberChanged = !string.IsNullOrWhiteSpace(user.PhoneNumber) && userToBeUpdated.PhoneNumber != user.PhoneNumber;
            // The incoming Roles must be non-null; an empty array keeps the current roles.
            // SequenceEqual is order-sensitive, so the same roles in a different order count as a
            // change.
            var roleChanged = user.Roles.Length > 0 && !userToBeUpdated.Roles.SequenceEqual(user.Roles);
            var countryCodeChanged = !string.IsNullOrWhiteSpace(user.CountryCode) && userToBeUpdated.CountryCode != user.CountryCode;

            if (countryCodeChanged)
            {
                userToBeUpdated.CountryCode = user.CountryCode;
            }

            if (displayNameChanged)
            {
                userToBeUpdated.DisplayName = user.DisplayName;
            }

            if (lastNameChanged)
            {
                userToBeUpdated.LastName = user.LastName;
            }

            if (firstNameNameChanged)
            {
                userToBeUpdated.FirstName = user.FirstName;
            }

            if (salutationChanged)
            {
                userToBeUpdated.Salutation = user.Salutation;
            }

            if (phoneNumberChanged)
            {
                userToBeUpdated.PhoneNumber = user.PhoneNumber;
            }

            // Unlike the other fields, Active is always taken from the input, so an input left at
            // false deactivates the user; deactivation also revokes refresh tokens.
            if (!user.Active)
            {
                userToBeUpdated.Active = false;
                RemoveAllRefreshToken(userToBeUpdated);
            }
            else
            {
                userToBeUpdated.Active = true;
            }

            // This runs after the Active step, so an email change forces Active to false even when
            // the input asked for true.
            if (emailChanged)
            {
                userToBeUpdated.Email = user.Email;
                userToBeUpdated.EmailVarified = false;
                userToBeUpdated.Active = false;
                // The linked Person, found by the user's ItemId, also gets the new email and loses
                // its verified flag, and it is saved right away, before the user.
                Person person = securityCommandRespository.GetPersonByIdentifier(userToBeUpdated.ItemId);
                person.IsVerified = false;
                person.Email = user.Email;
                securityCommandRespository.UpdatePerson(person);
                RemoveAllRefreshToken(userToBeUpdated);
            }

            // ReMapUserRole runs before Roles is assigned, so the repository receives the user
            // object still holding its old roles alongside the new list.
            if (roleChanged)
            {
                securityCommandRespository.ReMapUserRole(userToBeUpdated, user.Roles);
                userToBeUpdated.Roles = user.Roles;
                RemoveAllRefreshToken(userToBeUpdated);
            }

            // TwoFactorEnabled is copied unconditionally, like Active, so the input must carry the
            // intended value.
            userToBeUpdated.TwoFactorEnabled = user.TwoFactorEnabled;

            securityCommandRespository.UpdateUser(userToBeUpdated);
            // The mail is sent only after the user is saved; a failed send is logged inside and
            // does not undo the update.
            if (emailChanged)
            {
                await SendEmailChangeEmail(userToBeUpdated);
            }
        }

        /// <summary>
        /// Removes, one by one, each refresh token key that the session repository lists for the
        /// user.
        /// </summary>
        private void RemoveAllRefreshToken(User userToBeUpdated)
        {
            var refreshTokenExpireKeys = sessionRepository.GetAllRefreshTokens(userToBeUpdated.ItemId);

            foreach (var refershTokenExpireKey in refreshTokenExpireKeys)
            {
                bool status = keyStore.RemoveKey(refershTokenExpireKey);
            }
        }

        /// <summary>
        /// Stores the serialized user under a new GUID and emails a link built from the site's
        /// activation URL, that GUID and the user's language; for example, base A, key K and
        /// language en give A/K/en.
        /// </summary>
        public async Task SendEmailChangeEmail(User user)
        {
            var keyForTheUserBeingActivated = Guid.NewGuid().ToString();
            var securityContext = securityContextProvider.GetSecurityContext();
            // The site comes from the user's HostDomain when set, otherwise from the request
            // origin; the tenant is loaded by the user's TenantId.
            Site site = tenantRepository.GetSiteByHostName(user.HostDomain ?? securityContext.RequestOrigin);
            Tenant tenant = tenantRepository.GetTenantByID(user.TenantId);

            var accountActivationUri = $"{ site.AccountActivationUrl }/{ keyForTheUserBeingActivated }/{ user.Language }";
            var serilizedUser = JsonConvert.SerializeObject(user);
            keyStore.AddKey(keyForTheUserBeingActivated, serilizedUser);

            // The creator is the user making the current request; if none is found, a blank User
            // supplies the creator values instead of a null reference.
            var creatorUser = GetCreatorUser(securityContext.UserId);
            var sendMailCommand = new SendMailCommand
            {
                Bcc = new string[0],
                Cc = new string[0],
                DataContext = new Dictionary<string, string>
                {
                    {"AccountActivationUrl",accountActivationUri},
                    {"UserName", user.UserName},
                    {"DisplayName", user.DisplayName},
                    {"CreatedUser.Salutation",user.Salutation},
                    {"CreatedUser.FirstName",user.FirstName},
                    {"CreatedUser.LastName",user.LastName},
                    {"CreatedUser.Email",user.Email},
                    {"CreatorUser.Salutation",creatorUser.Salutation},
                    {"CreatorUser.FirstName",creatorUser.FirstName},
                    {"CreatorUser.LastName",creatorUser.LastName},
                    {"CreatorUser.Email",creatorUser.Email}
                },
                Language = user.Language ?? "EN",
                Purpose = "AccountActivation",
                To = new string[] { user.Email.ToLower() }
            };

            CommandResponse response = await this.mailServiceClient.EnqueueMail(sendMailCommand).ConfigureAwait(continueOnCapturedContext: false);

            var mailSent = response.HttpStatusCode == HttpStatusCode.OK && response.ErrorMessages.Length.Equals(0);

            if (mailSent)
            {
                var infoMessage = $"Mail sent to { user.Email } for user creation on AdminCommandUserService";
                zalvalorLogger.CreateInfoLog(this.GetType(), MethodInfo.GetCurrentMethod(), infoMessage);
            }
            else
            {
                // For the log, the first listed error message is preferred, with the single
                // ErrorMessage field as fallback.
                var httpErrorMessage = response.ErrorMessages.Any() ? response.ErrorMessages.First() : response.ErrorMessage;
                var errorMessage = $"Fail to sent mail to { user.Email } for user creation on AdminCommandUserService due to { httpErrorMessage }";
                zalvalorLogger.CreateExceptionLog(this.GetType(), MethodInfo.GetCurrentMethod(), new Dictionary<string, object>(), new Exception(errorMessage));
            }
        }


        private User GetCreatorUser(string userId)
        {
            var creatorUser = securityCommandRespository.GetUserById(userId);
            return creatorUser == null ? new User() : creatorUser;
        }
    }
}
