/*
 * Holds the state of a two-factor sign-in (a random token, a six-digit code and the user) and
 * turns it into a base64 string and back. The same file declares the data and contracts for
 * service access tokens and captchas.
 */
using System;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using Dalsalix.AppSuite.DataDefination.Core.PrimaryEntities;
using Newtonsoft.Json;

namespace Dalsalix.Zalvalor.Infrastructure
{
    public class TwoFactorAuthenticationInfo
    {
        public string TwoFactorToken { get; set; }
        public string TwoFactorCode { get; set; }
        public User UserInfo { get; set; }

        public static TwoFactorAuthenticationInfo Create(User user)
        {
            // The token is a new GUID in "n" format: 32 hexadecimal digits with no hyphens.
            return new TwoFactorAuthenticationInfo
            {
                TwoFactorToken = Guid.NewGuid().ToString("n"),
                TwoFactorCode = GenerateRandomAccessCode(),
                UserInfo = user
            };
        }

        public static string GenerateRandomAccessCode()
        {
            // The upper bound is exclusive, so values run from 0 to 999999, and D6 pads with
            // zeros: 42 becomes "000042", so every code is six characters long.
            return RandomNumberGenerator.GetInt32(0, 1000000).ToString("D6");
        }

        public void SetTwoFactorCode(string twoFactorCode)
        {
            TwoFactorCode = twoFactorCode;
        }

        public string Serilize()
        {
            // Encodes the whole object, UserInfo included, as JSON, then as UTF-8 bytes, then as
            // base64; GetFromBase64String reverses the same three steps.
            return Convert.ToBase64String(Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(this)));
        }

        public static TwoFactorAuthenticationInfo GetFromBase64String(string base64String)
        {
            // Throws a FormatException when the input is not valid base64.
            return JsonConvert.DeserializeObject<TwoFactorAuthenticationInfo>(Encoding.UTF8.GetString(Convert.FromBase64String(base64String)));
        }
    }

    public class TokenInfo
    {
        public string TenantId { get; set; }
        public string SiteId { get; set; }
        public string SiteName { get; set; }
        public string Origin { get; set; }
        public string UserId { get; set; }
        public string UserName { get; set; }
        public string DisplayName { get; set; }
        public string Email { get; set; }
        public string[] Roles { get; set; }
    }

    /// <summary>An access token for calls to other services.</summary>
    public interface IOauthAccessTokenGenerator
    {
        string GenerateAccessToken(TokenInfo tokenInfo);
    }

    public class CaptchaResponse
    {
        public bool Success { get; set; }
        public string CaptchaString { get; set; }
        public string CaptchaUri { get; set; }
    }

    public interface ICaptchaService
    {
        Task<CaptchaResponse> GetCaptchaUriAsync(ThrottlingPurposes purpose);
        Task<CaptchaResponse> GetCaptchaUriAsync(ThrottlingPurposes purpose, string userName, string accessToken);
    }
}
