/*
 * Caches each collection as a list in memory after its first read, and serializes every read and
 * write through one lock. The constructor seeds the data folder. Read and Write then hand the
 * cached list to a delegate, and Write saves the whole list after the delegate returns.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;

namespace Dalsalix.Zalvalor.Infrastructure
{
    /// <summary>The service's documents: one JSON file a collection in a folder, read at start and written on change.</summary>
    public class DocumentStore
    {
        private readonly string folder;
        private readonly Dictionary<string, object> collections = new Dictionary<string, object>();
        private readonly object sync = new object();

        public DocumentStore(string folder, string seedFolder)
        {
            this.folder = folder;
            Directory.CreateDirectory(folder);
            foreach (var seedFile in Directory.GetFiles(seedFolder, "*.json"))
            {
                var file = Path.Combine(folder, Path.GetFileName(seedFile));
                // A seed file is copied only when no data file of that name exists, so data
                // already saved is not overwritten by a seed.
                if (!File.Exists(file))
                {
                    File.Copy(seedFile, file);
                }
            }
        }

        public TResult Read<T, TResult>(string collection, Func<List<T>, TResult> read)
        {
            lock (sync)
            {
                return read(Load<T>(collection));
            }
        }

        public TResult Write<T, TResult>(string collection, Func<List<T>, TResult> write)
        {
            lock (sync)
            {
                var documents = Load<T>(collection);
                // If the delegate throws, the file is not rewritten, but any changes it already
                // made to the cached list stay in memory.
                var result = write(documents);
                File.WriteAllText(Path.Combine(folder, collection + ".json"), JsonConvert.SerializeObject(documents, Formatting.Indented));
                return result;
            }
        }

        private List<T> Load<T>(string collection)
        {
            object documents;
            if (!collections.TryGetValue(collection, out documents))
            {
                var file = Path.Combine(folder, collection + ".json");
                documents = File.Exists(file) ? JsonConvert.DeserializeObject<List<T>>(File.ReadAllText(file)) : new List<T>();
                collections[collection] = documents;
            }
            // The cache is keyed by collection name only, so every caller of a collection must use
            // the same T, or this cast throws.
            return (List<T>)documents;
        }
    }
}
