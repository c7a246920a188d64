/*
 * Carries a language change for a user session, naming the session, user and application, along
 * with the OWIN context of the request.
 */
using Microsoft.Owin;
using Dalsalix.AppSuite.DataDefination.Core;

namespace Dalsalix.Zalvalor.Security.Domain
{
    public class ChangeLanguage : IEntity
    {
        public string SessionId { get; set; }
        public override string Language { get; set; }
        public string ApplicationName { get; set; }
        public string UserId { get; set; }
        public IOwinContext OwinContext { get; set; }
    }
}
