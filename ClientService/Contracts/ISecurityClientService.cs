/*
 * Declares an asynchronous call that sends a users query and yields the raw HTTP response.
 */
namespace Dalsalix.Zalvalor.Security.ClientService.Contracts
{
    public interface ISecurityClientService
    {
        System.Threading.Tasks.Task<System.Net.Http.HttpResponseMessage> GetUsers(Dalsalix.Zalvalor.Security.QueryHandlers.GetUsersQuery query);
    }
}
