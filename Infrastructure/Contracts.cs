/*
 * Declares the shared shapes of the query and command pipeline: query types tied to a result type,
 * sync and async handlers and domain services, specifications that return a FluentValidation
 * result, and the response objects written back to callers.
 */
using System.Net;
using System.Threading.Tasks;
using FluentValidation.Results;

namespace Dalsalix.Zalvalor.Infrastructure
{
    /// <summary>
    /// Carries no members; it only ties a query type to TResult so that the handler constraints can
    /// check that pair.
    /// </summary>
    public interface IQuery<TResult>
    {
    }

    public interface IQueryHandler<TQuery, TResult> where TQuery : IQuery<TResult>
    {
        TResult Handle(TQuery query);
    }

    public interface IAsyncQueryHandler<TQuery, TResult> where TQuery : IQuery<TResult>
    {
        Task<TResult> HandleAsync(TQuery query);
    }

    public class QueryResponse
    {
        public QueryResponse(long totalCount, string[] errorMessages)
        {
            TotalCount = totalCount;
            // A null list becomes an empty array, so ErrorMessages is not null right after
            // construction.
            ErrorMessages = errorMessages ?? new string[0];
        }

        public long TotalCount { get; set; }
        public string[] ErrorMessages { get; set; }
    }

    public enum SortOrder
    {
        Ascending,
        Descending
    }

    public interface IDomainService<T>
    {
        void Process(T entity);
    }

    public interface IAsyncDomainService<T>
    {
        Task ProcessAsync(T entity);
    }

    public interface ISpecification<T>
    {
        ValidationResult IsSatisfiedBy(T entity);
    }

    public class CommandResponse
    {
        public CommandResponse()
        {
            HttpStatusCode = HttpStatusCode.OK;
            ErrorMessages = new string[0];
        }

        public HttpStatusCode HttpStatusCode { get; set; }
        public string[] ErrorMessages { get; set; }
        public string ErrorMessage { get; set; }
    }
}
