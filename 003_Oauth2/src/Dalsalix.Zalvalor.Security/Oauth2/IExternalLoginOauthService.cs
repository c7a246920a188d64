namespace Dalsalix.Zalvalor.Security.Oauth2
{
    public interface IExternalLoginOauthService
    {
    }

    public class ExternalLoginOauthService : IExternalLoginOauthService
    {
    }
}
