// Stand-in for the maker's licence library Ralnelix.Common.Install, which can't be had here.
// The licence server is not rebuilt: CheckProductAuthorized refuses every request. Encryption is a
// plain reversible encoding, not the maker's scheme.
using System;
using System.Text;

namespace Ralnelix.Common.Install.Authorization
{
    public enum AuthorizationResult
    {
        Authorized,
        IncorrectCodeLength,
        IncorrectLicenceRef,
        ProductNotAuthorized,
        NotAuthorized,
        IncorrectCompanyDetails,
        ProductNotInLicence
    }

    public static class Authorization
    {
        /// <summary>
        /// Always NotAuthorized, whatever the details: no key passes this stand-in.
        /// </summary>
        public static AuthorizationResult CheckProductAuthorized(int productId, string refYear, string companyName,
            string companyReference, string licenceCode, string authorisationCode)
        {
            return AuthorizationResult.NotAuthorized;
        }
    }

    public static class Encryption
    {
        public static string EncryptCode(string code)
        {
            return code == null ? null : Convert.ToBase64String(Encoding.UTF8.GetBytes(code));
        }

        public static string DecryptCode(string code)
        {
            return code == null ? null : Encoding.UTF8.GetString(Convert.FromBase64String(code));
        }
    }
}
