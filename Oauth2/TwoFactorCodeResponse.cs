namespace Dalsalix.Zalvalor.Security.Oauth2
{
    /// <summary>
    /// Serialized into the error description of the two-factor challenge. The client sends
    /// TwoFactorToken back as two_factor_token.
    /// </summary>
    public class TwoFactorCodeResponse
    {
        public string PhoneNumber { get; set; }
        public string TwoFactorToken { get; set; }

        public static TwoFactorCodeResponse Create(string phoneNumber, string twoFactorToken)
        {
            return new TwoFactorCodeResponse
            {
                PhoneNumber = phoneNumber,
                TwoFactorToken = twoFactorToken
            };
        }
    }
}
