/*
 * Answers the security queries from the document store: user lookups and paged user search, roles,
 * role-feature maps and access checks. For search and by-id results, users are turned into
 * UserResult by a JSON round trip. Search filters and ordering then reach UserResult properties by
 * name through reflection. Every method runs synchronously, and the Task-returning ones wrap a
 * finished result.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Dalsalix.AppSuite.Common;
using Dalsalix.AppSuite.DataDefination.Core.PrimaryEntities;
using Dalsalix.AppSuite.DataDefination.Core.PrimaryEntities.PlatformSpecific;
using Dalsalix.Zalvalor.Infrastructure;
using Dalsalix.Zalvalor.Security.QueryHandlers;

namespace Dalsalix.Zalvalor.Security.WebService
{
    public class SecurityQueryRepository : Repository, ISecurityQueryRepository
    {
        private readonly IPasswordUtility passwordUtility;

        public SecurityQueryRepository(DocumentStore store, IPasswordUtility passwordUtility)
            : base(store)
        {
            this.passwordUtility = passwordUtility;
        }

        public Task<List<RoleFeatureMap>> GetRoleFeatureMaps(string[] roles)
        {
            // Role names compare case-insensitively; an empty roles array gives an empty list.
            return Task.FromResult(FindAll<RoleFeatureMap>(RoleFeatureMaps, m => roles.Any(r => SameText(r, m.RoleName))));
        }

        /// <summary>The users whose properties contain each search filter's text, ordered, one page of them; TotalCount counts all matches.</summary>
        public GetUsersQueryResponse GetUsers(GetUsersQuery query)
        {
            var errorMessages = new List<string>();
            // Filtering, ordering and paging all run in memory over the whole Users collection.
            var users = FindAll<User>(Users, u => true).Select(ToUserResult);
            foreach (var filter in query.SearchFilters)
            {
                // Filter keys name UserResult properties, ignoring case. An unknown key is
                // reported in the response and skipped, so the query still runs.
                var property = UserResultProperty(filter.Key);
                if (property == null)
                {
                    errorMessages.Add(string.Format("Unknown search filter {0}", filter.Key));
                    continue;
                }
                // Case-insensitive substring match on the property's text; a null filter value
                // matches every user. Example: the filter adm on Roles Admin,User matches.
                users = users.Where(u => Text(property.GetValue(u)).IndexOf(filter.Value ?? string.Empty, StringComparison.OrdinalIgnoreCase) >= 0);
            }

            // A blank OrderBy sorts by CreateDate; an unknown one is reported and also falls back
            // to CreateDate.
            var orderBy = UserResultProperty(string.IsNullOrWhiteSpace(query.OrderBy) ? "CreateDate" : query.OrderBy);
            if (orderBy == null)
            {
                errorMessages.Add(string.Format("Unknown order by {0}", query.OrderBy));
                orderBy = UserResultProperty("CreateDate");
            }
            users = query.SortOrder == SortOrder.Ascending
                ? users.OrderBy(u => orderBy.GetValue(u))
                : users.OrderByDescending(u => orderBy.GetValue(u));

            var matches = users.ToList();
            // PageNumber counts from 0: page 2 with limit 10 skips 20 and takes users 21 to 30.
            // The count passed on covers all matches before paging.
            var page = matches.Skip(query.PageNumber * query.PageLimit).Take(query.PageLimit).ToList();
            return new GetUsersQueryResponse(page, matches.Count, errorMessages.ToArray());
        }

        public User ExternalLogIn(string userName, string password)
        {
            // Matches the user name across the whole Users collection, with no tenant condition.
            var user = GetUserByUserName(userName);
            return user != null && IsPasswordOf(user, password, passwordUtility) ? user : null;
        }

        public User GetUserByUserName(string userName)
        {
            return Find<User>(Users, u => SameText(u.UserName, userName));
        }

        public bool IsMailAvailable(string email)
        {
            // Returns true when some user already has this email, ignoring case.
            return GetUserByEmail(email) != null;
        }

        public bool UpdateFirstTimeLogin(User user)
        {
            user.EverLoggedIn = true;
            Replace(Users, user);
            return true;
        }

        public User GetExternalUserByExternalUserId(string externalUserId)
        {
            // Finds the user through the ZalvalorUserId of the matching PlatformUserIdentifiers
            // entry; returns null if either lookup fails.
            var identifier = Find<PlatformUserIdentifier>("PlatformUserIdentifiers", p => p.ExternalUserIdentifier == externalUserId);
            return identifier == null ? null : Find<User>(Users, u => u.ItemId == identifier.ZalvalorUserId);
        }

        public GetUserByIdQueryResponse GetUserById(string userId)
        {
            var user = Find<User>(Users, u => u.ItemId == userId);
            return user == null
                ? new GetUserByIdQueryResponse(null, 0, new[] { "User not found" })
                : new GetUserByIdQueryResponse(ToUserResult(user), 1, new string[0]);
        }

        public User GetUserByEmail(string email)
        {
            return Find<User>(Users, u => SameText(u.Email, email));
        }

        public bool RoleExists(string roleName)
        {
            return Find<Role>(Roles, r => SameText(r.RoleName, roleName)) != null;
        }

        public IEnumerable<Role> GetRoles()
        {
            return FindAll<Role>(Roles, r => true);
        }

        /// <summary>Whether a feature of one of the roles opens the resource, written Service/Controller/Action.</summary>
        public async Task<bool> HasAccess(string resource, string[] roles)
        {
            // The resource needs at least three slash-separated parts, or indexing parts throws.
            // Example: Sec/Users/Get gives service Sec, controller Users and action Get; any
            // further parts are ignored.
            var parts = resource.Split('/');
            var featureIds = (await GetRoleFeatureMaps(roles)).SelectMany(m => m.FeatureIds ?? new string[0]).ToList();
            // Reads the Features collection on every call instead of using FeatureServiceCache.
            // Feature ids match exactly, while names ignore case.
            return FindAll<Feature>("Features", f => featureIds.Contains(f.FeatureId)
                && SameText(f.ServiceName, parts[0])
                && (f.Controllers ?? new string[0]).Any(c => SameText(c, parts[1]))
                && (f.Actions ?? new string[0]).Any(a => SameText(a, parts[2]))).Any();
        }

        public Task<User> GetLoggedInUserAsync(string userId)
        {
            return Task.FromResult(Find<User>(Users, u => u.ItemId == userId));
        }

        private static UserResult ToUserResult(User user)
        {
            // Copies values by JSON property name; User properties with no UserResult counterpart
            // are dropped.
            return JObject.FromObject(user).ToObject<UserResult>();
        }

        private static PropertyInfo UserResultProperty(string name)
        {
            return typeof(UserResult).GetProperty(name, BindingFlags.Public | BindingFlags.Instance | BindingFlags.IgnoreCase);
        }

        private static string Text(object value)
        {
            var values = value as string[];
            // Arrays become comma-joined text and null becomes empty, so filters can search every
            // property as a string.
            return values != null ? string.Join(",", values) : Convert.ToString(value) ?? string.Empty;
        }
    }
}
