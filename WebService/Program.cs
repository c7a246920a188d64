/*
 * Wires the security service together and hosts it. Settings are read, one document store is
 * shared by every repository, and services are registered in a DI container. An OWIN pipeline then
 * puts the OAuth loader in front of the reflection-based query and command endpoints. Per-request
 * services live in a scope that SecurityEndpoints opens for each request and fills with its OWIN
 * context.
 */
using System;
using System.Collections.Specialized;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Threading;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Owin;
using Microsoft.Owin.Hosting;
using Microsoft.Owin.Security;
using Dalsalix.AppSuite.Common;
using Dalsalix.AppSuite.Logger;
using Dalsalix.AppSuite.RowLevelSecurity.Contracts;
using Dalsalix.Zalvalor.Infrastructure;
using Dalsalix.Zalvalor.MailService.Driver;
using Dalsalix.Zalvalor.Security.Domain;
using Dalsalix.Zalvalor.Security.Oauth2;
using Dalsalix.Zalvalor.Security.QueryHandlers;
using Dalsalix.Zalvalor.Services;
using Dalsalix.Zalvalor.ShortMessageServices;

namespace Dalsalix.Zalvalor.Security.WebService
{
    public class Program
    {
        public static void Main(string[] args)
        {
            var settings = ConfigurationManager.AppSettings;
            using (Start(settings))
            {
                Console.WriteLine("Security service listening on {0}", settings["Url"]);
                // Blocks the main thread indefinitely, so the host keeps serving until the process
                // ends.
                Thread.Sleep(Timeout.Infinite);
            }
        }

        /// <summary>Starts the OWIN pipeline: the token endpoint, bearer authentication, then the service's own endpoints.</summary>
        public static IDisposable Start(NameValueCollection settings)
        {
            // Built before the container so that the same instance serves both the registrations
            // and the feature loader below.
            var store = new DocumentStore(settings["DataFolder"], Path.Combine(AppContext.BaseDirectory, "Seed"));
            var appSettings = new AppSettings(settings);
            var services = new ServiceCollection();
            services.AddSingleton(store);
            services.AddSingleton<IAppSettings>(appSettings);
            services.AddSingleton<IKeyStore, KeyStore>();
            // Built here rather than by the container; constructing it also sets the static
            // TenantRepository.Current to this instance.
            services.AddSingleton<ITenantRepository>(new TenantRepository(store));
            services.AddSingleton<IPasswordUtility>(new PasswordUtility(settings));
            services.AddSingleton<IECAPLogger, ConsoleLogger>();
            services.AddSingleton<IMailServiceClient>(new MailServiceClient(settings["MailServiceBaseUrl"]));
            services.AddSingleton<IMailClient, MailClient>();
            services.AddSingleton<ISmsService, SmsService>();
            services.AddSingleton<ICaptchaService, CaptchaService>();
            services.AddSingleton<IRowLevelSecurityHandler, RowLevelSecurityHandler>();
            services.AddSingleton<IRowLevelSecurityRepository, RowLevelSecurityRepository>();
            services.AddSingleton<IUserRepository, UserRepository>();
            services.AddSingleton<ISecurityCommandRepository, SecurityCommandRepository>();
            services.AddSingleton<ISecurityQueryRepository, SecurityQueryRepository>();
            services.AddSingleton<IOAuthRepository, OAuthRepository>();
            services.AddSingleton<ISessionRepository, SessionRepository>();
            services.AddSingleton<IOauthAccessTokenGenerator, OauthAccessTokenGenerator>();
            services.AddSingleton<IExternalLoginOauthService, ExternalLoginOauthService>();
            services.AddScoped<RequestContext>();
            // Reads the OWIN context from the scope's RequestContext, so it must be resolved only
            // after SecurityEndpoints has set that context, or it wraps a null context.
            services.AddScoped<ISecurityContextProvider>(sp => new SecurityContextProvider(sp.GetRequiredService<RequestContext>().OwinContext));
            services.AddScoped<IRequestThrottlingHandler, RequestThrottlingHandler>();
            services.AddScoped<IUserServiceProvider, UserServiceProvider>();
            var serviceProvider = services.BuildServiceProvider();

            // Features are read from the Features collection under the store's lock and returned
            // as a copied array, not as the cached list.
            FeatureServiceCache.LoadFeatures = () => store.Read<Feature, Feature[]>("Features", features => features.ToArray());
            // The provider and the refresh-token provider are created once from the root
            // container, not per request scope, and they live as long as the host.
            var provider = ActivatorUtilities.CreateInstance<Oauth2AuthorizationServerProvider>(serviceProvider);
            var refreshTokenProvider = ActivatorUtilities.CreateInstance<RefreshTokenProvider>(serviceProvider);
            var endpoints = new SecurityEndpoints(serviceProvider);

            return WebApp.Start(settings["Url"], app =>
            {
                OAuthAuthorizationServerLoader.Load(app, provider, refreshTokenProvider, new TicketDataFormat(settings["KeysFolder"]), appSettings);
                // Added after the OAuth loader, so a request reaches the endpoints only after
                // passing the middleware the loader adds.
                app.Use(endpoints.Invoke);
            });
        }
    }

    /// <summary>The OWIN context of the request that a service scope serves.</summary>
    public class RequestContext
    {
        /// <summary>
        /// Null until SecurityEndpoints.Invoke assigns it, right after creating the request's
        /// scope.
        /// </summary>
        public IOwinContext OwinContext { get; set; }
    }
}
