// Shared by the mail and short message stand-ins: each message becomes a JSON file in the folder that the base-URL setting names.
using System;
using System.IO;
using System.Net;
using Dalsalix.Zalvalor.Infrastructure;
using Newtonsoft.Json;

namespace Dalsalix.Zalvalor.Services
{
    internal static class Outbox
    {
        public static CommandResponse Write(string folder, string kind, object message)
        {
            try
            {
                Directory.CreateDirectory(folder);
                var name = string.Format("{0:yyyyMMddHHmmssfffffff}-{1}-{2}.json", DateTime.UtcNow, kind, Guid.NewGuid().ToString("n").Substring(0, 8));
                File.WriteAllText(Path.Combine(folder, name), JsonConvert.SerializeObject(message, Formatting.Indented));
                return new CommandResponse();
            }
            catch (Exception exception)
            {
                return new CommandResponse
                {
                    HttpStatusCode = HttpStatusCode.InternalServerError,
                    ErrorMessages = new[] { exception.Message },
                    ErrorMessage = exception.Message
                };
            }
        }
    }
}
