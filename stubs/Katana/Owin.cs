// Stand-in for Katana's Owin and Microsoft.Owin: the request context, and the app builder that chains middleware.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Claims;
using System.Text;
using System.Threading.Tasks;
using Microsoft.Owin;

namespace Owin
{
    public interface IAppBuilder
    {
        /// <summary>
        /// The real Owin IAppBuilder.Use takes an object and params arguments, and this typed
        /// middleware form is an extension method in Katana; in this stub it is the interface's
        /// only member.
        /// </summary>
        IAppBuilder Use(Func<IOwinContext, Func<Task>, Task> middleware);
    }
}

namespace Microsoft.Owin
{
    public class PathString
    {
        /// <summary>
        /// Any text is accepted here, whereas Katana's PathString is a struct whose constructor
        /// throws for a value that does not start with a slash.
        /// </summary>
        public PathString(string value)
        {
            Value = value;
        }

        public string Value { get; private set; }
    }

    public interface IOwinContext
    {
        IDictionary<string, object> Environment { get; }
        OwinRequest Request { get; }
        OwinResponse Response { get; }
        T Get<T>(string key);
        IOwinContext Set<T>(string key, T value);
    }

    public class OwinContext : IOwinContext
    {
        public OwinContext(OwinRequest request)
        {
            Environment = new Dictionary<string, object>();
            Request = request;
            Response = new OwinResponse();
        }

        public IDictionary<string, object> Environment { get; private set; }
        public OwinRequest Request { get; private set; }
        public OwinResponse Response { get; private set; }

        public T Get<T>(string key)
        {
            object value;
            return Environment.TryGetValue(key, out value) && value is T ? (T)value : default(T);
        }

        public IOwinContext Set<T>(string key, T value)
        {
            Environment[key] = value;
            return this;
        }
    }

    /// <summary>A collection of named string values: request headers, form fields.</summary>
    public class ReadableStringCollection
    {
        private readonly Dictionary<string, string> values;

        public ReadableStringCollection(IEnumerable<KeyValuePair<string, string>> values)
        {
            this.values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (var pair in values)
            {
                // A repeated key keeps only its last value, while Katana's collection stores every
                // value of a key and Get joins them with commas.
                this.values[pair.Key] = pair.Value;
            }
        }

        public string this[string key]
        {
            get { return Get(key); }
        }

        public bool ContainsKey(string key)
        {
            return values.ContainsKey(key);
        }

        public string Get(string key)
        {
            string value;
            return values.TryGetValue(key, out value) ? value : null;
        }
    }

    public class OwinRequest
    {
        public OwinRequest(string method, string path, ReadableStringCollection headers, Stream body)
        {
            Method = method;
            Path = path;
            Headers = headers;
            Body = body;
        }

        public string Method { get; private set; }
        public string Path { get; private set; }
        public ReadableStringCollection Headers { get; private set; }
        public Stream Body { get; private set; }
        public ClaimsPrincipal User { get; set; }

        public async Task<ReadableStringCollection> ReadFormAsync()
        {
            // Each call reads the body again from its current position, whereas Katana's
            // ReadFormAsync keeps the parsed form in the environment and returns it on later
            // calls.
            var text = await new StreamReader(Body, Encoding.UTF8).ReadToEndAsync();
            var fields = text.Split('&', StringSplitOptions.RemoveEmptyEntries).Select(field => field.Split('=', 2))
                .Select(parts => new KeyValuePair<string, string>(Uri.UnescapeDataString(parts[0].Replace('+', ' ')),
                    parts.Length > 1 ? Uri.UnescapeDataString(parts[1].Replace('+', ' ')) : string.Empty));
            return new ReadableStringCollection(fields);
        }
    }

    public class OwinResponse
    {
        private readonly StringBuilder body = new StringBuilder();

        public OwinResponse()
        {
            StatusCode = 200;
        }

        public int StatusCode { get; set; }
        public string ContentType { get; set; }
        public string Body
        {
            get { return body.ToString(); }
        }

        public void Write(string text)
        {
            body.Append(text);
        }
    }
}
