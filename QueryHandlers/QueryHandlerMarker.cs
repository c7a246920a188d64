/*
 * An empty class in the query handler namespace that declares no members.
 */
namespace Dalsalix.Zalvalor.Security.QueryHandlers
{
    public class QueryHandlerMarker
    {
    }
}
