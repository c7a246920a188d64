/*
 * Holds two groups of tests. RuleTests drives KeyStore and RequestThrottlingHandler directly over
 * a DocumentStore in a private temporary folder, with no running service. UserServiceRuleTests
 * checks the records that creating a user writes into the shared service's data folder. The
 * throttling test shares one KeyStore among many handler instances, so lock state and retry counts
 * live in the store, not in the handler.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Xunit;
using Dalsalix.Zalvalor.Infrastructure;

namespace Dalsalix.Zalvalor.Security.Tests
{
    public class RuleTests : IDisposable
    {
        /// <summary>
        /// xUnit builds a new instance for each test, so each test gets its own folder; Dispose
        /// deletes it recursively.
        /// </summary>
        private readonly string folder = Path.Combine(Path.GetTempPath(), "security-rules-" + Guid.NewGuid().ToString("n"));
        private readonly KeyStore keyStore;

        public RuleTests()
        {
            Directory.CreateDirectory(folder);
            // The same folder is passed for both DocumentStore arguments.
            keyStore = new KeyStore(new DocumentStore(folder, folder));
        }

        public void Dispose()
        {
            Directory.Delete(folder, true);
        }

        [Fact]
        public void KeyStoreKeepsKeysUntilTheyExpireOrAreRemoved()
        {
            keyStore.AddKey("kept", "one");
            // Adding an existing key overwrites its value, so "two" is read back.
            keyStore.AddKey("kept", "two");
            keyStore.AddKeyWithExprity("live", "value", 60);
            // A negative expiry makes the key already expired. KeyExists and GetValue then treat
            // it as absent, and RemoveKey reports false for it.
            keyStore.AddKeyWithExprity("expired", "value", -1);

            Assert.Equal("two", keyStore.GetValue("kept"));
            Assert.True(keyStore.KeyExists("live"));
            Assert.False(keyStore.KeyExists("expired"));
            Assert.Null(keyStore.GetValue("expired"));
            Assert.False(keyStore.RemoveKey("expired"));
            Assert.True(keyStore.RemoveKey("kept"));
            Assert.False(keyStore.KeyExists("kept"));
            // A new KeyStore over the same folder still reads "live", so keys are kept on disk,
            // not only in memory.
            Assert.Equal("value", new KeyStore(new DocumentStore(folder, folder)).GetValue("live"));
        }

        [Fact]
        public void ThrottlingLocksCountsRetriesAndUnlocksPerPurposeAndUser()
        {
            var handler = RequestThrottlingHandler.CreateInline("tenant", "site", "ada", keyStore);

            Assert.False(handler.IsLocked(ThrottlingPurposes.LogIn, "ada"));
            handler.Lock(ThrottlingPurposes.LogIn, "ada", string.Empty);
            // Retry returns the lock id and stores the additional value. After one Lock and one
            // Retry the count is 2.
            var lockId = handler.Retry(ThrottlingPurposes.LogIn, "ada", "CAPTCH");

            Assert.True(handler.IsLocked(ThrottlingPurposes.LogIn, "ada"));
            // Locks are keyed by purpose and user: another user, or the same user with another
            // purpose, stays unlocked.
            Assert.False(handler.IsLocked(ThrottlingPurposes.LogIn, "bob"));
            Assert.False(handler.IsLocked(ThrottlingPurposes.ResetPassword, "ada"));
            Assert.Equal(2, handler.GetRetryCount(ThrottlingPurposes.LogIn, "ada"));
            Assert.Equal("CAPTCH", handler.GetAdditionalValue(ThrottlingPurposes.LogIn, "ada"));
            // A retry on an existing lock keeps the same lock id.
            Assert.Equal(lockId, handler.Retry(ThrottlingPurposes.LogIn, "ada", "AGAIN1"));
            // Fifty concurrent retries go through separate handlers over the same store. The count
            // becomes 2 + 1 + 50 = 53 only if no increment is lost.
            Parallel.For(0, 50, i => RequestThrottlingHandler.CreateInline("tenant", "site", "ada", keyStore).Retry(ThrottlingPurposes.LogIn, "ada", "AGAIN1"));
            Assert.Equal(53, handler.GetRetryCount(ThrottlingPurposes.LogIn, "ada"));

            Assert.True(handler.IsLocked(lockId));
            // UpdateLock finds the lock by id and replaces its additional value.
            Assert.True(handler.UpdateLock(lockId, "NEWONE"));
            Assert.Equal("NEWONE", handler.GetAdditionalValue(ThrottlingPurposes.LogIn, "ada"));

            // Unlocking by purpose and user removes the lock id and resets the retry count to 0.
            // Afterwards UpdateLock on the old id reports false.
            Assert.True(handler.UnLock(ThrottlingPurposes.LogIn, "ada"));
            Assert.False(handler.IsLocked(lockId));
            Assert.False(handler.UpdateLock(lockId, "LATE01"));
            Assert.Equal(0, handler.GetRetryCount(ThrottlingPurposes.LogIn, "ada"));
        }
    }

    [Collection("Service")]
    public class UserServiceRuleTests
    {
        private readonly ServiceFixture service;

        public UserServiceRuleTests(ServiceFixture service)
        {
            this.service = service;
        }

        [Fact]
        public void CreatedUserGetsRoleMapsAndAPersonOwnedByTheUserAndItsCustomRoles()
        {
            // The array in the extra object replaces the default Roles, so the user is created
            // with appuser and Auditor2.
            service.CreateActiveUser("owner", new { Roles = new[] { "appuser", "Auditor2" } });
            var userId = service.UserId("owner");

            var person = service.Stored("Persons").Single(p => (string)p["UserId"] == userId);
            var roleMaps = service.Stored("UserRoleMaps").Where(m => (string)m["UserId"] == userId).Select(m => (string)m["RoleName"]);

            // Read access goes to admin plus the custom role, lower-cased; appuser is not
            // included.
            Assert.Equal(new[] { "admin", "auditor2" }, person["RolesAllowedToRead"].ToObject<string[]>());
            Assert.Equal(new[] { userId }, person["IdsAllowedToRead"].ToObject<string[]>());
            Assert.Equal(new[] { "admin" }, person["RolesAllowedToWrite"].ToObject<string[]>());
            // Role maps keep the role names as given, with anonymous added last.
            Assert.Equal(new[] { "appuser", "Auditor2", "anonymous" }, roleMaps);
            // Exactly one connection links the user as parent to its person record as child.
            Assert.Single(service.Stored("Connections"), c => (string)c["ParentEntityId"] == userId && (string)c["ChildEntityId"] == (string)person["ItemId"]);
        }
    }
}
