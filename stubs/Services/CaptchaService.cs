// Stand-in for the platform's captcha service: a random string, and its image as an SVG data: URI.
using System;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using Dalsalix.Zalvalor.Infrastructure;

namespace Dalsalix.Zalvalor.Services
{
    public class CaptchaService : ICaptchaService
    {
        private const string Characters = "ABCDEFGHJKLMNPQRSTUVWXYZ23456789";

        public Task<CaptchaResponse> GetCaptchaUriAsync(ThrottlingPurposes purpose)
        {
            var captchaString = RandomNumberGenerator.GetString(Characters, 6);
            var svg = string.Format("<svg xmlns=\"http://www.w3.org/2000/svg\" width=\"160\" height=\"50\"><rect width=\"160\" height=\"50\" fill=\"#eee\"/>" +
                "<text x=\"20\" y=\"34\" font-family=\"monospace\" font-size=\"28\" transform=\"rotate(-4 80 25)\">{0}</text></svg>", captchaString);
            return Task.FromResult(new CaptchaResponse
            {
                Success = true,
                CaptchaString = captchaString,
                CaptchaUri = "data:image/svg+xml;base64," + Convert.ToBase64String(Encoding.UTF8.GetBytes(svg))
            });
        }

        public Task<CaptchaResponse> GetCaptchaUriAsync(ThrottlingPurposes purpose, string userName, string accessToken)
        {
            return GetCaptchaUriAsync(purpose);
        }
    }
}
