/*
 * Runs as OWIN middleware that matches POST paths against query and command names found by
 * reflection at startup. For each request it opens a DI scope, binds the request's OWIN context
 * into it, and writes results and errors as JSON. Queries go to handlers found by their query
 * type. Commands go to domain services and optional validators found by type name in the domain
 * assembly. Handlers, validators and services are built fresh for each request from that scope.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Threading.Tasks;
using FluentValidation.Results;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Owin;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;
using Dalsalix.Zalvalor.Infrastructure;
using Dalsalix.Zalvalor.Security.Domain;
using Dalsalix.Zalvalor.Security.QueryHandlers;

namespace Dalsalix.Zalvalor.Security.WebService
{
    /// <summary>
    /// POST /SecurityQuery/{Name}: the JSON body as {Name}Query, answered by its handler.
    /// POST /SecurityCommand/{Name}: the JSON body as the entity of {Name}DomainService, checked by {Name}Validator where one exists.
    /// </summary>
    public class SecurityEndpoints
    {
        /// <summary>
        /// Used only to read request bodies; responses are written with default serializer
        /// settings.
        /// </summary>
        private static readonly JsonSerializerSettings BodySettings = new JsonSerializerSettings { ContractResolver = new PrivateSetterContractResolver() };
        private readonly IServiceProvider serviceProvider;
        private readonly Dictionary<string, Type> queries = new Dictionary<string, Type>();
        private readonly Dictionary<Type, Type> queryHandlers = new Dictionary<Type, Type>();
        /// <summary>
        /// All types of the domain assembly, read once; command and validator types are looked up
        /// here by name.
        /// </summary>
        private readonly Type[] domainTypes = typeof(UserServiceBase).Assembly.GetTypes();

        public SecurityEndpoints(IServiceProvider serviceProvider)
        {
            this.serviceProvider = serviceProvider;
            foreach (var type in typeof(QueryHandlerMarker).Assembly.GetTypes().Where(t => t.IsClass && !t.IsAbstract))
            {
                foreach (var contract in type.GetInterfaces().Where(i => i.IsGenericType))
                {
                    var definition = contract.GetGenericTypeDefinition();
                    if (definition == typeof(IQuery<>))
                    {
                        // Replace strips every "Query" in the name, so GetUserQuery is served as
                        // GetUser. When two classes map to the same name, the one scanned last
                        // wins.
                        queries[type.Name.Replace("Query", string.Empty)] = type;
                    }
                    else if (definition == typeof(IQueryHandler<,>) || definition == typeof(IAsyncQueryHandler<,>))
                    {
                        // Keyed by the handler's query type, its first generic argument; a later
                        // handler for the same query replaces an earlier one.
                        queryHandlers[contract.GetGenericArguments()[0]] = type;
                    }
                }
            }
        }

        public async Task Invoke(IOwinContext context, Func<Task> next)
        {
            // "/SecurityQuery/GetUser" splits into SecurityQuery and GetUser. Any other method,
            // segment count or prefix (matched case-sensitively) passes to the next middleware
            // untouched.
            var segments = context.Request.Path.Trim('/').Split('/');
            if (context.Request.Method != "POST" || segments.Length != 2 || (segments[0] != "SecurityQuery" && segments[0] != "SecurityCommand"))
            {
                await next();
                return;
            }
            // Rejected with 401 before the body is read or a scope is created.
            if (context.Request.User == null)
            {
                Write(context, HttpStatusCode.Unauthorized, new { Message = "Authorization has been denied for this request." });
                return;
            }

            var body = await new StreamReader(context.Request.Body).ReadToEndAsync();
            using (var scope = serviceProvider.CreateScope())
            {
                // Must come before anything in the scope resolves ISecurityContextProvider, which
                // reads its OWIN context from this RequestContext.
                scope.ServiceProvider.GetRequiredService<RequestContext>().OwinContext = context;
                if (segments[0] == "SecurityQuery")
                {
                    await Query(context, scope.ServiceProvider, segments[1], body);
                }
                else
                {
                    await Command(context, scope.ServiceProvider, segments[1], body);
                }
            }
        }

        private async Task Query(IOwinContext context, IServiceProvider services, string name, string body)
        {
            Type queryType;
            // A query type without a registered handler is treated as unknown, the same as a
            // missing name.
            if (!queries.TryGetValue(name, out queryType) || !queryHandlers.ContainsKey(queryType))
            {
                Write(context, HttpStatusCode.NotFound, new { Message = string.Format("No query named {0}", name) });
                return;
            }
            var query = Deserialize(body, queryType);
            // Built by ActivatorUtilities, so constructor dependencies come from the request
            // scope.
            var handler = ActivatorUtilities.CreateInstance(services, queryHandlers[queryType]);
            // A public Handle method taking this exact query type wins. Only when there is none is
            // HandleAsync used, and its result is read from the awaited task's Result property.
            var handle = handler.GetType().GetMethod("Handle", new[] { queryType });
            object result;
            if (handle != null)
            {
                result = Invoke(handle, handler, query);
            }
            else
            {
                var task = (Task)Invoke(handler.GetType().GetMethod("HandleAsync", new[] { queryType }), handler, query);
                await task;
                result = task.GetType().GetProperty("Result").GetValue(task);
            }
            // A null result is still sent with status 200, as the JSON literal null.
            Write(context, HttpStatusCode.OK, result);
        }

        private async Task Command(IOwinContext context, IServiceProvider services, string name, string body)
        {
            var domainServiceType = domainTypes.FirstOrDefault(t => t.Name == name + "DomainService");
            // Types are matched by exact name, first match only. If a service implements both
            // service interfaces, the first one GetInterfaces returns decides between sync and
            // async.
            var contract = domainServiceType == null ? null : domainServiceType.GetInterfaces().FirstOrDefault(i => i.IsGenericType
                && (i.GetGenericTypeDefinition() == typeof(IDomainService<>) || i.GetGenericTypeDefinition() == typeof(IAsyncDomainService<>)));
            if (contract == null)
            {
                Write(context, HttpStatusCode.NotFound, new CommandResponse { HttpStatusCode = HttpStatusCode.NotFound, ErrorMessage = string.Format("No command named {0}", name) });
                return;
            }
            var entityType = contract.GetGenericArguments()[0];
            var entity = Deserialize(body, entityType);

            var validatorType = domainTypes.FirstOrDefault(t => t.Name == name + "Validator");
            if (validatorType != null)
            {
                var validator = ActivatorUtilities.CreateInstance(services, validatorType);
                // Invoked through ISpecification of the entity type, so a validator found by name
                // must implement that interface for this entity, or the reflective call throws.
                var isSatisfiedBy = typeof(ISpecification<>).MakeGenericType(entityType).GetMethod("IsSatisfiedBy");
                var validationResult = (ValidationResult)Invoke(isSatisfiedBy, validator, entity);
                if (!validationResult.IsValid)
                {
                    // FluentValidation reports invalid only when Errors is non-empty, so First
                    // below always finds a message. All messages are returned, and the first is
                    // also set as ErrorMessage.
                    var errorMessages = validationResult.Errors.Select(e => e.ErrorMessage).ToArray();
                    Write(context, HttpStatusCode.BadRequest, new CommandResponse
                    {
                        HttpStatusCode = HttpStatusCode.BadRequest,
                        ErrorMessages = errorMessages,
                        ErrorMessage = errorMessages.First()
                    });
                    return;
                }
            }

            var domainService = ActivatorUtilities.CreateInstance(services, domainServiceType);
            if (contract.GetGenericTypeDefinition() == typeof(IDomainService<>))
            {
                Invoke(contract.GetMethod("Process"), domainService, entity);
            }
            else
            {
                await (Task)Invoke(contract.GetMethod("ProcessAsync"), domainService, entity);
            }
            // Exceptions from validators or services propagate out of this middleware; only a
            // normal return reaches this 200 response.
            Write(context, HttpStatusCode.OK, new CommandResponse());
        }

        private static object Deserialize(string body, Type type)
        {
            // A blank body or the JSON literal null becomes a new instance from the type's
            // parameterless constructor, which throws if the type has none.
            return (string.IsNullOrWhiteSpace(body) ? null : JsonConvert.DeserializeObject(body, type, BodySettings)) ?? Activator.CreateInstance(type);
        }

        private static object Invoke(MethodInfo method, object target, object argument)
        {
            try
            {
                return method.Invoke(target, new[] { argument });
            }
            catch (TargetInvocationException exception)
            {
                // Rethrows the inner exception with its original stack trace, so callers see the
                // handler's exception rather than a reflection wrapper.
                ExceptionDispatchInfo.Capture(exception.InnerException).Throw();
                throw;
            }
        }

        private static void Write(IOwinContext context, HttpStatusCode statusCode, object body)
        {
            context.Response.StatusCode = (int)statusCode;
            context.Response.ContentType = "application/json; charset=utf-8";
            context.Response.Write(JsonConvert.SerializeObject(body));
        }

        /// <summary>Fills properties whose setters are private, as RecoverAccount's are.</summary>
        private class PrivateSetterContractResolver : DefaultContractResolver
        {
            protected override JsonProperty CreateProperty(MemberInfo member, MemberSerialization memberSerialization)
            {
                var property = base.CreateProperty(member, memberSerialization);
                var propertyInfo = member as PropertyInfo;
                // GetSetMethod(true) also returns non-public setters; properties with no setter at
                // all stay read-only.
                if (!property.Writable && propertyInfo != null && propertyInfo.GetSetMethod(true) != null)
                {
                    property.Writable = true;
                }
                return property;
            }
        }
    }
}
