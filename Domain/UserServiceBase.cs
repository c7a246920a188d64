/*
 * Defines the fixed sequence of steps that creates a user and leaves each step overridable by
 * subclasses. Create records a platform identifier and a person, links the user to the person,
 * maps roles and writes a default profile. It then persists the user and runs the subclass's
 * post-creation hook. The steps pass data through the mutable User object, so their order decides
 * what each step sees. Row-level permissions for the person and the connection come from
 * per-entity default settings, with owner placeholders replaced by the new user's id or custom
 * roles.
 */
using FluentValidation;
using FluentValidation.Results;
using Dalsalix.AppSuite.Common;
using Dalsalix.AppSuite.DataDefination.Core.PrimaryEntities;
using Dalsalix.AppSuite.DataDefination.Core.PrimaryEntities.PlatformSpecific;
using Dalsalix.AppSuite.RowLevelSecurity.Contracts;
using Dalsalix.Zalvalor.Infrastructure;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Dalsalix.Zalvalor.Security.Domain
{
    public abstract class UserServiceBase
    {
        public readonly IUserRepository userRepository;
        public readonly SecurityContext securityContext;
        public readonly IPasswordUtility passwordUtility;
        public readonly IRowLevelSecurityHandler rowLevelSecurityHandler;
        public readonly IRowLevelSecurityRepository rowLevelSecurityRepository;
        
        public UserServiceBase(IUserRepository userRepository,
            ISecurityContextProvider securityContextProvider, IPasswordUtility passwordUtility
            , IRowLevelSecurityHandler rowLevelSecurityHandler, IRowLevelSecurityRepository rowLevelSecurityRepository)
        {
            this.userRepository = userRepository;
            this.passwordUtility = passwordUtility;
            this.securityContext = securityContextProvider.GetSecurityContext();
            this.rowLevelSecurityHandler = rowLevelSecurityHandler;
            this.rowLevelSecurityRepository = rowLevelSecurityRepository;
        }


        public abstract RegisteredBy RegisteredBy { get; }

        /// <summary>
        /// CreatePerson reads user.Roles before CreateUserRoleMap adds to it, so roles added in
        /// that step are not in the person's permissions. CreateUserProfile runs afterwards and
        /// sees the extended list.
        /// </summary>
        public void Create(User user)
        {
            CreatePlatformUserIdentifier(user);
            Person person = CreatePerson(user);
            CreateUserPersonConnection(user, person);
            CreateUserRoleMap(user);
            CreateUserProfile(user);
            CreateUser(user);
            // The null check allows a hook that returns no task. GetResult blocks the caller and
            // rethrows the hook's exception directly rather than wrapped.
            HandlePostUserCreationEvents(user)?.GetAwaiter().GetResult();
        }

        public virtual void CreateUser(User user)
        {
            userRepository.CreateUser(user);
        }

        /// <summary>
        /// Stores one map per existing role, then always an "anonymous" map, and adds "anonymous"
        /// to user.Roles.
        /// </summary>
        public virtual void CreateUserRoleMap(User user)
        {
            foreach (string role in user.Roles)
            {
                UserRoleMap userRoleMap = new UserRoleMap()
                {
                    UserName = user.UserName,
                    RoleName = role,
                    ItemId = Guid.NewGuid().ToString(),
                    UserId = user.ItemId
                };
                userRepository.CreateUserRoleMap(userRoleMap);
            }
            UserRoleMap defaultUserRoleMap = new UserRoleMap()
            {
                UserName = user.UserName,
                RoleName = "anonymous",
                ItemId = Guid.NewGuid().ToString(),
                UserId = user.ItemId
            };
            userRepository.CreateUserRoleMap(defaultUserRoleMap);
            AddCustomRolesToUserRoleArray(user, new string[] { "anonymous" });
        }

        /// <summary>
        /// Existing entries keep their casing, and new roles are added in lower case only if no
        /// case-insensitive match exists. For example, ["Admin"] merged with ["admin","Editor"]
        /// gives ["Admin","editor"]. A null Roles list is treated as empty.
        /// </summary>
        public static void AddCustomRolesToUserRoleArray(User user, string[] customRoles)
        {
            if (user.Roles == null)
            {
                user.Roles = new string[]{};
            }
            List<string> roles = user.Roles.ToList();
            foreach (string role in customRoles)
            {
                if ((roles.Any(rl => rl.Equals(role, StringComparison.InvariantCultureIgnoreCase))) == false)
                {
                    roles.Add(role.ToLower());
                }
            }
            user.Roles = roles.ToArray();
        }
        /// <summary>
        /// The external identifier is the user's own ItemId. The audit fields name the caller from
        /// the security context, not the new user.
        /// </summary>
        public virtual void CreatePlatformUserIdentifier(User user)
        {
            PlatformUserIdentifier platformUserIdentifier = new PlatformUserIdentifier
            {
                Platform = "Zalvalor",
                ZalvalorUserId = user.ItemId,
                ExternalUserIdentifier = user.ItemId,
                ItemId = Guid.NewGuid().ToString(),
                TenantId = user.TenantId,

                CreateDate = DateTime.UtcNow,
                CreatedBy = securityContext.UserId,
                LastUpdateDate = DateTime.UtcNow,
                LastUpdatedBy = securityContext.UserId,
            };
            userRepository.CreatePlatformUserIdentifier(platformUserIdentifier);
        }

        public virtual Person CreatePerson(User user)
        {
            string languageSuffix = Guid.NewGuid().ToString();
            Person person = Person.Create(user.ItemId, user.Language, string.Empty, user.TenantId,
                System.DateTime.MinValue, new string[] { }, string.Empty, string.Empty, Guid.NewGuid().ToString());

            person.Tags = new[] { "Person" };
            person.UserIdentifier = user.PersonIdentifier;
            person.IsVerified = false;
            // user.Email must be non-null here, because it is lower-cased directly.
            person.Email = user.Email.ToLower();
            person.CreatedBy = user.ItemId;
            person.DisplayName = user.DisplayName;
            
            // Permissions are set before the person is persisted, so they are stored with it.
            AddPersonsRowLevelSecurity(user, person);

            userRepository.CreatePerson(person);
            return person;
        }

        /// <summary>
        /// Built-in role names are filtered out, so only the user's custom roles replace the
        /// OWNERROLE placeholder. The OWNER placeholder in the id lists is replaced by the user's
        /// ItemId.
        /// </summary>
        private void AddPersonsRowLevelSecurity(User user, Person person)
        {
            EntityDefaultPermissionSettings settings = rowLevelSecurityRepository.GetSettings("Person");
            string[] builtInRoles = new string[] { "appuser", "anonymous", "admin",
                "manager", "nwp_user", "customer_user", "nwp_manager"};

            string[] userRoles = user.Roles.Select(r => r.ToLower()).Where(r => builtInRoles.Contains(r) == false).ToArray();

            string[] userIds = new[] { user.ItemId };
            string ownerString = "OWNERROLE";
            person.RolesAllowedToDelete = ResolveOwner(settings.RolesAllowedToDelete, userRoles, ownerString);
            person.RolesAllowedToRead = ResolveOwner(settings.RolesAllowedToRead, userRoles, ownerString);
            person.RolesAllowedToUpdate = ResolveOwner(settings.RolesAllowedToUpdate, userRoles, ownerString);
            person.RolesAllowedToWrite = ResolveOwner(settings.RolesAllowedToWrite, userRoles, ownerString);

            ownerString = "OWNER";
            person.IdsAllowedToDelete = ResolveOwner(settings.IdsAllowedToDelete, userIds, ownerString);
            person.IdsAllowedToRead = ResolveOwner(settings.IdsAllowedToRead, userIds, ownerString);
            person.IdsAllowedToUpdate = ResolveOwner(settings.IdsAllowedToUpdate, userIds, ownerString);
            person.IdsAllowedToWrite = ResolveOwner(settings.IdsAllowedToWrite, userIds, ownerString);

        }

        /// <summary>
        /// Removes every case-insensitive match of ownerType and appends ownerRoles once if any
        /// match was found. Otherwise it returns an unchanged copy. For example,
        /// ["admin","OwnerRole"] with ["sales"] and "OWNERROLE" gives ["admin","sales"].
        /// </summary>
        public string[] ResolveOwner(string[] settingsRoleArray, string[] ownerRoles, string ownerType)
        {
            List<string> roleList = settingsRoleArray.ToList();
            bool ownerFound = roleList.RemoveAll(r => r.Equals(ownerType, StringComparison.InvariantCultureIgnoreCase)) > 0;
            if (ownerFound)
            {
                roleList.AddRange(ownerRoles);
            }

            return roleList.ToArray();
        }

        public virtual void CreateUserPersonConnection(User user, Person person)
        {
            EntityDefaultPermissionSettings settings = rowLevelSecurityRepository.GetSettings("Connection");
            // Links the user to the person under the "Person-For-User" tag, using the connection
            // defaults from the "Connection" settings.
            Connection connection = Connection.Create("User", "Person", user.ItemId, person.ItemId, Guid.NewGuid().ToString(), user.TenantId, new[] { "Person-For-User" });
            connection.CreateDate = DateTime.UtcNow;
            connection.CreatedBy = user.ItemId;
            connection.Language = "EN";
            // All three id lists receive the same array from the settings' IdsAllowedToRead, with
            // no owner placeholder resolution.
            connection.IdsAllowedToDelete = connection.IdsAllowedToUpdate = connection.IdsAllowedToRead = settings.IdsAllowedToRead;
            connection.RolesAllowedToRead = settings.RolesAllowedToRead;
            connection.RolesAllowedToUpdate = connection.RolesAllowedToDelete = new string[] { };
            userRepository.CreateUserPersonConnection(connection);
        }

        /// <summary>
        /// Roles holds user.Roles as it stands after CreateUserRoleMap, so it includes any roles
        /// that step added.
        /// </summary>
        public virtual void CreateUserProfile(User user)
        {
            UserProfile profile = new UserProfile
            {
                IsDefault = true,
                ItemId = Guid.NewGuid().ToString(),
                Roles = user.Roles,
                UserId = user.ItemId,
            };
            userRepository.CreateProfile(profile);
        }

        /// <summary>
        /// Runs last in Create, after the user is persisted; Create blocks until the returned task
        /// completes.
        /// </summary>
        public abstract Task HandlePostUserCreationEvents(User user);

    }
}
