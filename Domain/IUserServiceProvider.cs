/*
 * Returns a UserServiceBase chosen by an integer registeredBy value.
 */
namespace Dalsalix.Zalvalor.Security.Domain
{
    public interface IUserServiceProvider
    {
        UserServiceBase GetUserService(int registeredBy);
    }
}
