/*
 * Names a service, controller and action, and the current user's roles are checked against them
 * for access.
 */
using Dalsalix.Zalvalor.Infrastructure;

namespace Dalsalix.Zalvalor.Security.QueryHandlers
{
    public class HasAccessQuery : IQuery<HasAccessQueryResponse>
    {
        public string ServiceName { get; set; }
        public string ActionName { get; set; }
        public string ControllerName { get; set; }
    }
}
