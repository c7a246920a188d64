/*
 * Passes a user's id and new language to the user repository to change that user's language.
 */
namespace Dalsalix.Zalvalor.Security.Domain
{
    using global::Dalsalix.Zalvalor.Security.Oauth2;

    using Dalsalix.Zalvalor.Infrastructure;
    
    using System;
    using System.Threading.Tasks;

    public class ChangeLanguageDomainService : IAsyncDomainService<ChangeLanguage>
    {
        private readonly IUserRepository userRepository;
        private readonly IExternalLoginOauthService oauthService;
        public ChangeLanguageDomainService(IExternalLoginOauthService oauthService, IUserRepository userRepository)
        {
            this.oauthService = oauthService;
            this.userRepository = userRepository;
        }

        public async Task ProcessAsync(ChangeLanguage entity)
        {
            // The repository's return value is not inspected, so the task completes the same way
            // whether or not it reports a change.
            var changed = await this.userRepository.ChangeLanguageAsync(entity.UserId, entity.Language);

        }
    }
}
