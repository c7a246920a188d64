/*
 * Asks whether an email address is available and returns the answer with a numeric status.
 */
using Dalsalix.Zalvalor.Infrastructure;

namespace Dalsalix.Zalvalor.Security.QueryHandlers
{
    public class EmailAvailableQuery : IQuery<EmailAvailableQueryResponse>
    {
        public string Email { get; set; }
    }
    public class EmailAvailableQueryResponse
    {
        public bool IsAvailable { get; set; }
        public int StatusCode
        {
            get
            {
                // This is 0 when available and 1 otherwise, always derived from IsAvailable.
                return IsAvailable ? 0 : 1;
            }
        }
    }
}
