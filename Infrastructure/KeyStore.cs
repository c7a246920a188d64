/*
 * Stores string values under string keys in the Keys collection of the document store, each with
 * an optional absolute UTC expiry. Lookups and removals see only live entries. Expired entries
 * stay in the file until the next add clears them.
 */
using System;
using System.Linq;

namespace Dalsalix.Zalvalor.Infrastructure
{
    public interface IKeyStore
    {
        bool AddKey(string key, string value);
        bool AddKeyWithExprity(string key, string value, int expireInSeconds);
        bool KeyExists(string key);
        string GetValue(string key);
        bool RemoveKey(string key);
    }

    public class KeyStore : IKeyStore
    {
        private const string Collection = "Keys";
        private readonly DocumentStore store;

        public KeyStore(DocumentStore store)
        {
            this.store = store;
        }

        public bool AddKey(string key, string value)
        {
            return Add(key, value, null);
        }

        public bool AddKeyWithExprity(string key, string value, int expireInSeconds)
        {
            // The expiry is fixed when the key is added: 300 seconds added at 12:00:00 expires at
            // 12:05:00 UTC. A zero or negative value makes an entry that lookups never see.
            return Add(key, value, DateTime.UtcNow.AddSeconds(expireInSeconds));
        }

        public bool KeyExists(string key)
        {
            return Find(key) != null;
        }

        public string GetValue(string key)
        {
            var entry = Find(key);
            return entry == null ? null : entry.Value;
        }

        public bool RemoveKey(string key)
        {
            return store.Write<KeyEntry, bool>(Collection, keys => keys.RemoveAll(k => k.Key == key && IsLive(k)) > 0);
        }

        private bool Add(string key, string value, DateTime? expiresUtc)
        {
            return store.Write<KeyEntry, bool>(Collection, keys =>
            {
                // Clears any entry with the same key, live or not, plus every expired entry, so
                // each key keeps at most one record; the method always returns true.
                keys.RemoveAll(k => k.Key == key || !IsLive(k));
                keys.Add(new KeyEntry { Key = key, Value = value, ExpiresUtc = expiresUtc });
                return true;
            });
        }

        private KeyEntry Find(string key)
        {
            return store.Read<KeyEntry, KeyEntry>(Collection, keys => keys.FirstOrDefault(k => k.Key == key && IsLive(k)));
        }

        private static bool IsLive(KeyEntry entry)
        {
            // The comparison is strict, so at the exact expiry instant an entry already counts as
            // gone.
            return entry.ExpiresUtc == null || entry.ExpiresUtc > DateTime.UtcNow;
        }

        private class KeyEntry
        {
            public string Key { get; set; }
            public string Value { get; set; }
            public DateTime? ExpiresUtc { get; set; }
        }
    }
}
