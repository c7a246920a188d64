// Stand-in for the platform's mail service driver (Dalsalix.Zalvalor.MailService.Driver): each mail is written as a JSON file into the outbox folder.
using System.Collections.Generic;
using System.Threading.Tasks;
using Dalsalix.Zalvalor.Infrastructure;
using Dalsalix.Zalvalor.Services;

namespace Dalsalix.Zalvalor.MailService.Driver
{
    public class SendMailCommand
    {
        public string[] To { get; set; }
        public string[] Cc { get; set; }
        public string[] Bcc { get; set; }
        public string Purpose { get; set; }
        public string Language { get; set; }
        public Dictionary<string, string> DataContext { get; set; }
    }

    public interface IMailServiceClient
    {
        Task<CommandResponse> EnqueueMail(SendMailCommand sendMailCommand);
    }

    public class MailServiceClient : IMailServiceClient
    {
        private readonly string baseUrl;

        public MailServiceClient(string baseUrl)
        {
            this.baseUrl = baseUrl;
        }

        public Task<CommandResponse> EnqueueMail(SendMailCommand sendMailCommand)
        {
            return Task.FromResult(Outbox.Write(baseUrl, sendMailCommand.Purpose, sendMailCommand));
        }
    }
}
