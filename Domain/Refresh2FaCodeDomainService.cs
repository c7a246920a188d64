/*
 * Issues a fresh two-factor code for a pending login and texts it to the user. ProcessAsync reads
 * the base64 two-factor state from the key store by token, replaces its code with a new random
 * one, and writes it back under the same token with an expiry. SendRefreshedTwoFactorCodeAsync
 * then builds an access token from the stored user and the current security context and uses it to
 * call the short message service. An unknown or expired token is only logged, while a failed send
 * raises an exception.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Threading.Tasks;
using Dalsalix.Zalvalor.Infrastructure;
using Dalsalix.Zalvalor.ShortMessageService.Driver;
using Dalsalix.AppSuite.Logger;
using System.Net;
using Dalsalix.AppSuite.DataDefination.Core.PrimaryEntities;

namespace Dalsalix.Zalvalor.Security.Domain
{
    public class Refresh2FaCodeDomainService : IAsyncDomainService<Refresh2Fa>
    {
        /// <summary>
        /// Expiry passed to AddKeyWithExprity for the rewritten two-factor entry; the name gives
        /// the unit as seconds.
        /// </summary>
        private const int CodeExpireSeconds = 10000;

        private readonly IAppSettings appSettings;
        private readonly IKeyStore keyStore;
        private readonly IECAPLogger zalvalorLogger;
        private readonly IOauthAccessTokenGenerator oauthTokenGenerator;
        private readonly ISecurityContextProvider securityContextProvider;


        public Refresh2FaCodeDomainService(IKeyStore keyStore, IECAPLogger zalvalorLogger, IAppSettings appSettings,
            IOauthAccessTokenGenerator oauthTokenGenerator, ISecurityContextProvider securityContextProvider)
        {
            this.keyStore = keyStore;
            this.appSettings = appSettings;
            this.zalvalorLogger = zalvalorLogger;
            this.oauthTokenGenerator = oauthTokenGenerator;
            this.securityContextProvider = securityContextProvider;
        }
        public async Task ProcessAsync(Refresh2Fa refresh2Fa)
        {
            var twoFactorAuthenticationInfoBase64String = keyStore.GetValue(refresh2Fa.TwoFactorAuthToken);
            // An empty value means the token is unknown or its entry has expired; this is logged
            // and the call returns without sending anything.
            if (string.IsNullOrWhiteSpace(twoFactorAuthenticationInfoBase64String))
            {
                var exceptionMessage = $"The two factor token { refresh2Fa.TwoFactorAuthToken } has been expire";
                zalvalorLogger.CreateExceptionLog(this.GetType(), MethodInfo.GetCurrentMethod(), new Dictionary<string, object>(), new Exception(exceptionMessage));
                return;
            }

            var twoFactorAuthenticationInfo = TwoFactorAuthenticationInfo.GetFromBase64String(twoFactorAuthenticationInfoBase64String);
            var newTwoFactorCode = TwoFactorAuthenticationInfo.GenerateRandomAccessCode();
            twoFactorAuthenticationInfo.SetTwoFactorCode(newTwoFactorCode);
            twoFactorAuthenticationInfoBase64String = twoFactorAuthenticationInfo.Serilize();
            // The old entry is removed before the new one is added under the same token, so the
            // stored code is replaced and the expiry starts again.
            keyStore.RemoveKey(twoFactorAuthenticationInfo.TwoFactorToken);
            var status = keyStore.AddKeyWithExprity(twoFactorAuthenticationInfo.TwoFactorToken, twoFactorAuthenticationInfoBase64String, CodeExpireSeconds);

            // Only the send result decides whether the exception below is thrown.
            status = await SendRefreshedTwoFactorCodeAsync(twoFactorAuthenticationInfo);
            if (!status)
            {
                throw new Exception("Error in sending two factor authentication code");
            }
        }

        private async Task<bool> SendRefreshedTwoFactorCodeAsync(TwoFactorAuthenticationInfo twoFactorAuthenticationInfo)
        {
            var securityContext = securityContextProvider.GetSecurityContext();
            // Token claims combine the user saved in the two-factor state with the current site
            // and tenant; the roles are fixed as appuser and admin.
            var tokenInfo = new TokenInfo
            {
                DisplayName = twoFactorAuthenticationInfo.UserInfo.DisplayName,
                Origin = securityContext.RequestOrigin,
                Roles = new string[] { "appuser", "admin" },
                SiteId = securityContext.SiteId,
                SiteName = securityContext.SiteName,
                TenantId = securityContext.TenantId,
                UserId = twoFactorAuthenticationInfo.UserInfo.ItemId,
                UserName = twoFactorAuthenticationInfo.UserInfo.UserName,
                Email = twoFactorAuthenticationInfo.UserInfo.Email
            };
            var accessToken = oauthTokenGenerator.GenerateAccessToken(tokenInfo);

            var sendShortMessageCommand = new SendShortMessageCommand
            {
                MessageText = $"{ twoFactorAuthenticationInfo.TwoFactorCode } is your Contoso verification code.",
                DestinationNumber = twoFactorAuthenticationInfo.UserInfo.PhoneNumber
            };

            // A new client is created for each send, using the configured base URL and the freshly
            // generated access token.
            var shortMessageServiceClient = new ShortMessageServiceClient(appSettings.ShortMessageServiceBaseUrl, accessToken);
            var commandResponse = await shortMessageServiceClient.SendShortMessage(sendShortMessageCommand);

            // Only the HTTP status is checked here, not an error-message list as in the mail
            // flows; a failure is logged and reported as false.
            if (commandResponse.HttpStatusCode != HttpStatusCode.OK)
            {
                var exceptionMessage = $"Error in sending two factor authentication code. Detail { commandResponse.ErrorMessage }";
                zalvalorLogger.CreateExceptionLog(this.GetType(), MethodInfo.GetCurrentMethod(), new Dictionary<string, object>(), new Exception(exceptionMessage));
                return false;
            }

            return true;
        }
    }
}
