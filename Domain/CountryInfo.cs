/*
 * A plain data entity holding a country's name and code, its currency code and name, and its
 * dialing code.
 */
namespace Dalsalix.Zalvalor.Security.Domain
{
    using Dalsalix.AppSuite.DataDefination.Core;

    public class CountryInfo : IEntity
    {
        public string Name { get; set; }
        public string Code { get; set; }
        public string CurrencyCode { get; set; }
        public string CurrencyName { get; set; }
        public string DialingCode { get; set; }
    }
}
