/*
 * Base class for the service's repositories. It wraps DocumentStore reads and writes in small
 * query helpers over named collections, and supplies the password check and case-insensitive
 * comparison that the derived repositories share.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Dalsalix.AppSuite.Common;
using Dalsalix.AppSuite.DataDefination.Core;
using Dalsalix.AppSuite.DataDefination.Core.PrimaryEntities;
using Dalsalix.Zalvalor.Infrastructure;

namespace Dalsalix.Zalvalor.Security.WebService
{
    /// <summary>Reads and writes the service's documents, one collection a JSON file in the document store.</summary>
    public abstract class Repository
    {
        /// <summary>
        /// Collection names passed to the store. Derived classes also pass literal names such as
        /// Features and PlatformUserIdentifiers.
        /// </summary>
        protected const string Users = "Users";
        protected const string UserRoleMaps = "UserRoleMaps";
        protected const string Roles = "Roles";
        protected const string RoleFeatureMaps = "RoleFeatureMaps";
        protected const string Persons = "Persons";
        private readonly DocumentStore store;

        protected Repository(DocumentStore store)
        {
            this.store = store;
        }

        protected T Find<T>(string collection, Func<T, bool> match)
        {
            // Only the first match is returned; when nothing matches the result is default(T),
            // which is null for reference types.
            return store.Read<T, T>(collection, documents => documents.FirstOrDefault(match));
        }

        protected List<T> FindAll<T>(string collection, Func<T, bool> match)
        {
            return store.Read<T, List<T>>(collection, documents => documents.Where(match).ToList());
        }

        protected void Insert<T>(string collection, T document)
        {
            store.Write<T, bool>(collection, documents =>
            {
                documents.Add(document);
                return true;
            });
        }

        /// <summary>Writes the document in place of the stored one with its ItemId.</summary>
        protected void Replace<T>(string collection, T document) where T : IEntity
        {
            store.Write<T, bool>(collection, documents =>
            {
                // Matches by ItemId only. With no such document nothing is written or inserted,
                // and the false result is discarded.
                var index = documents.FindIndex(d => d.ItemId == document.ItemId);
                if (index < 0)
                {
                    return false;
                }
                documents[index] = document;
                return true;
            });
        }

        protected int Remove<T>(string collection, Func<T, bool> match)
        {
            // Returns how many documents were removed, 0 when none matched.
            return store.Write<T, int>(collection, documents => documents.RemoveAll(d => match(d)));
        }

        /// <summary>Whether the password hashes to the user's stored one: salted per user, or, stored before that, with the common salt alone.</summary>
        protected static bool IsPasswordOf(User user, string password, IPasswordUtility passwordUtility)
        {
            var salt = passwordUtility.GetSalt("CommonSalt");
            // Example: common salt S and ItemId 42 try Hash(password, S42) first, then
            // Hash(password, S).
            return user.Password == passwordUtility.Hash(password, salt + user.ItemId) || user.Password == passwordUtility.Hash(password, salt);
        }

        protected static bool SameText(string left, string right)
        {
            // Ordinal and case-insensitive. Two nulls count as equal, so a null search value
            // matches documents whose field is null.
            return string.Equals(left, right, StringComparison.OrdinalIgnoreCase);
        }
    }
}
