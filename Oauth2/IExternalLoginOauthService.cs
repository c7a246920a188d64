namespace Dalsalix.Zalvalor.Security.Oauth2
{
    /// <summary>
    /// Has no members. The class below implements it as empty.
    /// </summary>
    public interface IExternalLoginOauthService
    {
    }

    /// <summary>ChangeLanguageDomainService takes one; nothing calls a member of it yet.</summary>
    public class ExternalLoginOauthService : IExternalLoginOauthService
    {
    }
}
