// Stand-in for Katana's Microsoft.Owin.Security: tickets and their protected format.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Claims;
using System.Threading.Tasks;
using Microsoft.AspNetCore.DataProtection;
using Newtonsoft.Json;

namespace Microsoft.Owin.Security
{
    public class AuthenticationProperties
    {
        private const string IssuedUtcKey = ".issued";
        private const string ExpiresUtcKey = ".expires";

        public AuthenticationProperties()
            : this(new Dictionary<string, string>())
        {
        }

        public AuthenticationProperties(IDictionary<string, string> dictionary)
        {
            // A null dictionary is kept as is, so the date properties then throw, whereas Katana's
            // constructor uses an empty dictionary in its place.
            Dictionary = dictionary;
        }

        public IDictionary<string, string> Dictionary { get; private set; }

        public DateTimeOffset? IssuedUtc
        {
            get { return GetDate(IssuedUtcKey); }
            set { SetDate(IssuedUtcKey, value); }
        }

        public DateTimeOffset? ExpiresUtc
        {
            get { return GetDate(ExpiresUtcKey); }
            set { SetDate(ExpiresUtcKey, value); }
        }

        private DateTimeOffset? GetDate(string key)
        {
            string value;
            if (Dictionary.TryGetValue(key, out value))
            {
                // Text not in the RFC 1123 "r" form makes ParseExact throw here, whereas Katana's
                // getter uses TryParseExact and gives null.
                return DateTimeOffset.ParseExact(value, "r", CultureInfo.InvariantCulture);
            }
            return null;
        }

        private void SetDate(string key, DateTimeOffset? value)
        {
            if (value.HasValue)
            {
                Dictionary[key] = value.Value.ToString("r", CultureInfo.InvariantCulture);
            }
            else
            {
                Dictionary.Remove(key);
            }
        }
    }

    public class AuthenticationTicket
    {
        public AuthenticationTicket(ClaimsIdentity identity, AuthenticationProperties properties)
        {
            Identity = identity;
            Properties = properties ?? new AuthenticationProperties();
        }

        public ClaimsIdentity Identity { get; private set; }
        public AuthenticationProperties Properties { get; private set; }
    }

    public interface ISecureDataFormat<TData>
    {
        string Protect(TData data);
        TData Unprotect(string protectedText);
    }

    /// <summary>Serializes a ticket's claims and properties and protects them with ASP.NET Core data protection.</summary>
    public class TicketDataFormat : ISecureDataFormat<AuthenticationTicket>
    {
        private readonly IDataProtector protector;

        public TicketDataFormat(string keysFolder)
        {
            protector = DataProtectionProvider.Create(new DirectoryInfo(keysFolder)).CreateProtector("Microsoft.Owin.Security.OAuth");
        }

        public string Protect(AuthenticationTicket data)
        {
            var serialized = new SerializedTicket
            {
                AuthenticationType = data.Identity.AuthenticationType,
                Claims = data.Identity.Claims.Select(c => new[] { c.Type, c.Value }).ToArray(),
                Properties = new Dictionary<string, string>(data.Properties.Dictionary)
            };
            return protector.Protect(JsonConvert.SerializeObject(serialized));
        }

        public AuthenticationTicket Unprotect(string protectedText)
        {
            try
            {
                var serialized = JsonConvert.DeserializeObject<SerializedTicket>(protector.Unprotect(protectedText));
                var identity = new ClaimsIdentity(serialized.Claims.Select(c => new Claim(c[0], c[1])), serialized.AuthenticationType);
                return new AuthenticationTicket(identity, new AuthenticationProperties(serialized.Properties));
            }
            catch (Exception)
            {
                return null;
            }
        }

        private class SerializedTicket
        {
            public string AuthenticationType { get; set; }
            public string[][] Claims { get; set; }
            public Dictionary<string, string> Properties { get; set; }
        }
    }
}

namespace Microsoft.Owin.Security.Infrastructure
{
    public interface IAuthenticationTokenProvider
    {
        Task CreateAsync(AuthenticationTokenCreateContext context);
        Task ReceiveAsync(AuthenticationTokenReceiveContext context);
    }

    public class AuthenticationTokenCreateContext
    {
        private readonly ISecureDataFormat<AuthenticationTicket> format;

        public AuthenticationTokenCreateContext(IOwinContext owinContext, ISecureDataFormat<AuthenticationTicket> format, AuthenticationTicket ticket)
        {
            OwinContext = owinContext;
            this.format = format;
            Ticket = ticket;
        }

        public IOwinContext OwinContext { get; private set; }
        public AuthenticationTicket Ticket { get; private set; }
        public string Token { get; private set; }

        public string SerializeTicket()
        {
            return format.Protect(Ticket);
        }

        public void SetToken(string tokenValue)
        {
            Token = tokenValue;
        }
    }

    public class AuthenticationTokenReceiveContext
    {
        private readonly ISecureDataFormat<AuthenticationTicket> format;

        public AuthenticationTokenReceiveContext(IOwinContext owinContext, ISecureDataFormat<AuthenticationTicket> format, string token)
        {
            OwinContext = owinContext;
            this.format = format;
            Token = token;
        }

        public IOwinContext OwinContext { get; private set; }
        public string Token { get; private set; }
        public AuthenticationTicket Ticket { get; private set; }

        public void DeserializeTicket(string protectedData)
        {
            Ticket = format.Unprotect(protectedData);
        }
    }
}
