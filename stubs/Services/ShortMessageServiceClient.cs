// Stand-in for the platform's short message service (Dalsalix.Zalvalor.ShortMessageService.Driver and
// Dalsalix.Zalvalor.ShortMessageServices): each message is written as a JSON file into the outbox folder; numbers are checked as international numbers.
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Dalsalix.Zalvalor.Infrastructure;
using Dalsalix.Zalvalor.Services;

namespace Dalsalix.Zalvalor.ShortMessageService.Driver
{
    public class SendShortMessageCommand
    {
        public string DestinationNumber { get; set; }
        public string MessageText { get; set; }
    }

    public class ShortMessageServiceClient
    {
        private readonly string baseUrl;
        private readonly string accessToken;

        public ShortMessageServiceClient(string baseUrl, string accessToken)
        {
            this.baseUrl = baseUrl;
            this.accessToken = accessToken;
        }

        public Task<CommandResponse> SendShortMessage(SendShortMessageCommand sendShortMessageCommand)
        {
            if (string.IsNullOrWhiteSpace(accessToken))
            {
                return Task.FromResult(new CommandResponse { HttpStatusCode = System.Net.HttpStatusCode.Unauthorized, ErrorMessage = "Access token require" });
            }
            return Task.FromResult(Outbox.Write(baseUrl, "sms", sendShortMessageCommand));
        }
    }
}

namespace Dalsalix.Zalvalor.ShortMessageServices
{
    public class PhoneNumberValidationResponse
    {
        public bool NumberValid { get; set; }
    }

    public interface ISmsService
    {
        Task<PhoneNumberValidationResponse> Validate(string phoneNumber);
    }

    public class SmsService : ISmsService
    {
        public Task<PhoneNumberValidationResponse> Validate(string phoneNumber)
        {
            var valid = phoneNumber != null && Regex.IsMatch(phoneNumber, @"^\+[1-9][0-9]{7,14}$");
            return Task.FromResult(new PhoneNumberValidationResponse { NumberValid = valid });
        }
    }
}
