// Stand-in for AppSuite's data definitions (Dalsalix.AppSuite.DataDefination.Core): the entity base and the primary entities.
using System;
using System.Collections.Generic;

namespace Dalsalix.AppSuite.DataDefination.Core
{
    public abstract class IEntity
    {
        public string ItemId { get; set; }
        public string[] Tags { get; set; }
        public virtual string Language { get; set; }
        public string TenantId { get; set; }
        public DateTime CreateDate { get; set; }
        public string CreatedBy { get; set; }
        public DateTime LastUpdateDate { get; set; }
        public string LastUpdatedBy { get; set; }
        public string[] IdsAllowedToRead { get; set; }
        public string[] IdsAllowedToWrite { get; set; }
        public string[] IdsAllowedToUpdate { get; set; }
        public string[] IdsAllowedToDelete { get; set; }
        public string[] RolesAllowedToRead { get; set; }
        public string[] RolesAllowedToWrite { get; set; }
        public string[] RolesAllowedToUpdate { get; set; }
        public string[] RolesAllowedToDelete { get; set; }
    }
}

namespace Dalsalix.AppSuite.DataDefination.Core.PrimaryEntities
{
    public class User : IEntity
    {
        public User()
        {
            Roles = new string[0];
        }

        public string UserName { get; set; }
        public string Password { get; set; }
        public string DefaultPassword { get; set; }
        public string Email { get; set; }
        public string Salutation { get; set; }
        public string FirstName { get; set; }
        public string LastName { get; set; }
        public string DisplayName { get; set; }
        public string PhoneNumber { get; set; }
        public string CountryCode { get; set; }
        public bool Active { get; set; }
        public bool EmailVarified { get; set; }
        public bool TwoFactorEnabled { get; set; }
        public string[] Roles { get; set; }
        public int RegisteredBy { get; set; }
        public string Platform { get; set; }
        public bool UserSignup { get; set; }
        public string HostDomain { get; set; }
        public string MailPurpose { get; set; }
        public string PersonIdentifier { get; set; }
        public string ExternalProviderUserId { get; set; }
        public string ProfileImageUrl { get; set; }
        public string ProfileImageId { get; set; }
        public bool EverLoggedIn { get; set; }
        public int LogInCount { get; set; }
        public DateTime LastLogInTime { get; set; }

        public void ChangePassword(string hashedPassword)
        {
            Password = hashedPassword;
        }

        public void SetEmailVerified()
        {
            EmailVarified = true;
        }

        public void SetActive()
        {
            Active = true;
        }
    }

    public class Tenant : IEntity
    {
        public string Name { get; set; }
        public string OwnerName { get; set; }
        public string LogInStrategy { get; set; }
        public string PasswordStrengthCheckerRegex { get; set; }
        public string[] SupportedUserRegistrationsStrategies { get; set; }
        public string[] SelfSignupUserDefaultRoles { get; set; }
        public bool CaptchaEnabled { get; set; }
        public bool TwoFactorEnabled { get; set; }
    }

    public class Site : IEntity
    {
        public string Name { get; set; }
        public string HostName { get; set; }
        public string AccountActivationUrl { get; set; }
        public string VerifyEmailUrl { get; set; }
        public string ResetPasswordUrl { get; set; }
    }

    public class Person : IEntity
    {
        public string UserId { get; set; }
        public string UserIdentifier { get; set; }
        public string DisplayName { get; set; }
        public string FirstName { get; set; }
        public string LastName { get; set; }
        public DateTime DateOfBirth { get; set; }
        public string Email { get; set; }
        public string PhoneNumber { get; set; }
        public string CountryCode { get; set; }
        public bool IsVerified { get; set; }

        public static Person Create(string userId, string language, string displayName, string tenantId, DateTime dateOfBirth,
            string[] tags, string firstName, string lastName, string itemId)
        {
            return new Person
            {
                UserId = userId,
                Language = language,
                DisplayName = displayName,
                TenantId = tenantId,
                DateOfBirth = dateOfBirth,
                Tags = tags,
                FirstName = firstName,
                LastName = lastName,
                ItemId = itemId
            };
        }
    }

    public class Connection : IEntity
    {
        public string ParentEntityName { get; set; }
        public string ChildEntityName { get; set; }
        public string ParentEntityId { get; set; }
        public string ChildEntityId { get; set; }

        public static Connection Create(string parentEntityName, string childEntityName, string parentEntityId, string childEntityId,
            string itemId, string tenantId, string[] tags)
        {
            return new Connection
            {
                ParentEntityName = parentEntityName,
                ChildEntityName = childEntityName,
                ParentEntityId = parentEntityId,
                ChildEntityId = childEntityId,
                ItemId = itemId,
                TenantId = tenantId,
                Tags = tags
            };
        }
    }

    public class Role : IEntity
    {
        public string RoleName { get; set; }
    }

    public class RoleFeatureMap : IEntity
    {
        public string RoleName { get; set; }
        public string[] FeatureIds { get; set; }

        public string RoleFeatureMapCaseIgnored
        {
            get { return RoleName == null ? null : RoleName.ToLowerInvariant(); }
        }
    }

    public class UserRoleMap : IEntity
    {
        public string UserId { get; set; }
        public string UserName { get; set; }
        public string RoleId { get; set; }
        public string RoleName { get; set; }
    }

    public class UserProfile : IEntity
    {
        public string UserId { get; set; }
        public string[] Roles { get; set; }
        public bool IsDefault { get; set; }
    }
}

namespace Dalsalix.AppSuite.DataDefination.Core.PrimaryEntities.PlatformSpecific
{
    public class PlatformUserIdentifier : IEntity
    {
        public string Platform { get; set; }
        public string ZalvalorUserId { get; set; }
        public string ExternalUserIdentifier { get; set; }
    }
}
