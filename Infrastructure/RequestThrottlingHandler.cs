/*
 * Counts repeated attempts per purpose and user. Each count is kept as a JSON lock record in the
 * key store, under a key scoped by tenant, site, purpose and user, with a reverse entry that leads
 * from the record's lock id back to that key. Lock and Retry write the record, IsLocked and
 * GetRetryCount read it, and UnLock deletes both entries. The interface members act on the
 * requester captured at construction: the session id, or the user name given to CreateInline.
 */
using System;
using Newtonsoft.Json;

namespace Dalsalix.Zalvalor.Infrastructure
{
    /// <summary>
    /// Each purpose goes into the lock key by its name, so one user name has a separate record for
    /// each purpose.
    /// </summary>
    public enum ThrottlingPurposes
    {
        LogIn,
        ResetPassword,
        TwoFactorAuthentication,
        PrimaryLogin
    }

    /// <summary>Locks of the requester (its session), and locks addressed by their id.</summary>
    public interface IRequestThrottlingHandler
    {
        void Lock(ThrottlingPurposes purpose, string additionalValue);
        string GetAdditionalValue(ThrottlingPurposes purpose);
        bool IsLocked(string lockId);
        bool UpdateLock(string lockId, string additionalValue);
    }

    /// <summary>Locks, retry counts and an additional value (a captcha text) per purpose and user name, kept in the key store.</summary>
    public class RequestThrottlingHandler : IRequestThrottlingHandler
    {
        private const int LockExpireSeconds = 3600;
        /// <summary>
        /// Static, so Retry's read, increment and write run one at a time across all handler
        /// instances in this process.
        /// </summary>
        private static readonly object RetrySync = new object();
        private readonly string tenantId;
        private readonly string siteId;
        private readonly string requester;
        private readonly IKeyStore keyStore;

        public RequestThrottlingHandler(ISecurityContextProvider securityContextProvider, IKeyStore keyStore)
        {
            var securityContext = securityContextProvider.GetSecurityContext();
            tenantId = securityContext.TenantId;
            siteId = securityContext.SiteId;
            requester = securityContext.SessionId;
            this.keyStore = keyStore;
        }

        private RequestThrottlingHandler(string tenantId, string siteId, string userName, IKeyStore keyStore)
        {
            this.tenantId = tenantId;
            this.siteId = siteId;
            requester = userName;
            this.keyStore = keyStore;
        }

        /// <summary>
        /// Builds a handler without a security context, so the interface members act on the given
        /// user name.
        /// </summary>
        public static RequestThrottlingHandler CreateInline(string tenantId, string siteId, string userName, IKeyStore keyStore)
        {
            return new RequestThrottlingHandler(tenantId, siteId, userName, keyStore);
        }

        /// <summary>
        /// Any stored record counts as locked, whatever its retry count, until UnLock removes it or
        /// the key store drops it at expiry.
        /// </summary>
        public bool IsLocked(ThrottlingPurposes purpose, string userName)
        {
            return keyStore.KeyExists(LockKey(purpose, userName));
        }

        /// <summary>
        /// Overwrites any existing record with a fresh lock id and a retry count of 1.
        /// </summary>
        public void Lock(ThrottlingPurposes purpose, string userName, string additionalValue)
        {
            Save(LockKey(purpose, userName), new ThrottlingLock { LockId = Guid.NewGuid().ToString("n"), RetryCount = 1, AdditionalValue = additionalValue });
        }

        /// <summary>
        /// Counts one more attempt and returns the lock id. With no record it starts one at 0, so
        /// the first call yields 1; a Retry after Lock yields 2.
        /// </summary>
        public string Retry(ThrottlingPurposes purpose, string userName, string additionalValue)
        {
            var key = LockKey(purpose, userName);
            lock (RetrySync)
            {
                var throttlingLock = Read(key) ?? new ThrottlingLock { LockId = Guid.NewGuid().ToString("n") };
                throttlingLock.RetryCount++;
                // Only the latest additional value is kept.
                throttlingLock.AdditionalValue = additionalValue;
                Save(key, throttlingLock);
                return throttlingLock.LockId;
            }
        }

        public int GetRetryCount(ThrottlingPurposes purpose, string userName)
        {
            var throttlingLock = Read(LockKey(purpose, userName));
            // Returns 0 when no record exists, for example after UnLock or before the first Retry.
            return throttlingLock == null ? 0 : throttlingLock.RetryCount;
        }

        public bool UnLock(ThrottlingPurposes purpose, string userName)
        {
            var key = LockKey(purpose, userName);
            var throttlingLock = Read(key);
            if (throttlingLock == null)
            {
                return false;
            }
            // The lock-id entry is removed first, while the record can still supply the id. The
            // result reports only whether the main key was removed.
            keyStore.RemoveKey(LockIdKey(throttlingLock.LockId));
            return keyStore.RemoveKey(key);
        }

        public string GetAdditionalValue(ThrottlingPurposes purpose, string userName)
        {
            var throttlingLock = Read(LockKey(purpose, userName));
            return throttlingLock == null ? null : throttlingLock.AdditionalValue;
        }

        public void Lock(ThrottlingPurposes purpose, string additionalValue)
        {
            Lock(purpose, requester, additionalValue);
        }

        public string GetAdditionalValue(ThrottlingPurposes purpose)
        {
            return GetAdditionalValue(purpose, requester);
        }

        /// <summary>
        /// Resolves the id to a lock key through the reverse entry, then checks that the record
        /// itself still exists. An unknown id gives false.
        /// </summary>
        public bool IsLocked(string lockId)
        {
            var key = keyStore.GetValue(LockIdKey(lockId));
            return key != null && keyStore.KeyExists(key);
        }

        /// <summary>
        /// Changes only the additional value and leaves the count and lock id alone. Returns false
        /// when the id or the record is missing; the save writes both entries again with a new
        /// expiry.
        /// </summary>
        public bool UpdateLock(string lockId, string additionalValue)
        {
            var key = keyStore.GetValue(LockIdKey(lockId));
            var throttlingLock = key == null ? null : Read(key);
            if (throttlingLock == null)
            {
                return false;
            }
            throttlingLock.AdditionalValue = additionalValue;
            Save(key, throttlingLock);
            return true;
        }

        private string LockKey(ThrottlingPurposes purpose, string userName)
        {
            // Example: tenant t1, site s1, purpose LogIn and user user1 give
            // throttling:t1:s1:LogIn:user1.
            return string.Format("throttling:{0}:{1}:{2}:{3}", tenantId, siteId, purpose, userName);
        }

        private static string LockIdKey(string lockId)
        {
            return "throttling-lock:" + lockId;
        }

        private ThrottlingLock Read(string key)
        {
            var value = keyStore.GetValue(key);
            return value == null ? null : JsonConvert.DeserializeObject<ThrottlingLock>(value);
        }

        /// <summary>
        /// Writes the record under its key and the reverse entry from lock id to key, each with
        /// LockExpireSeconds (one hour), so every save passes the full hour again.
        /// </summary>
        private void Save(string key, ThrottlingLock throttlingLock)
        {
            keyStore.AddKeyWithExprity(key, JsonConvert.SerializeObject(throttlingLock), LockExpireSeconds);
            keyStore.AddKeyWithExprity(LockIdKey(throttlingLock.LockId), key, LockExpireSeconds);
        }

        private class ThrottlingLock
        {
            public string LockId { get; set; }
            public int RetryCount { get; set; }
            public string AdditionalValue { get; set; }
        }
    }
}
