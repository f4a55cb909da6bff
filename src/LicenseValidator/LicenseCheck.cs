/*
 * Reads licence details from the local machine registry through Utilities, checks them with
 * Authorization.CheckProductAuthorized, and writes them back. ReadLicenceFromRegistry takes the
 * company name and reference number from the Settings key and the two codes from a per-year Hub
 * key. It then decrypts the codes and strips their hyphens. ValidateLicenseDetails maps any result
 * other than Authorized to a user message through ErrorCodeMessage. All three public methods
 * swallow exceptions: reading then returns an empty LicenseDetails, writing stops silently, and
 * validating returns false with the exception text added.
 */
using Ralnelix.Common.Install.Authorization;
using Ralnelix.Hub.Bootstrap.UI.ViewModel;
using System;

namespace Ralnelix.Hub.Bootstrap.UI.LicenseValidator
{
    public static class LicenseCheck
    {
        /// <summary>
        /// errorMessage is cleared first, so after a successful check it is always an empty string.
        /// </summary>
        public static bool ValidateLicenseDetails(LicenseDetails details, int productId, ref string errorMessage)
        {
            try
            {
                errorMessage = string.Empty;
                // The year is passed to the authorization call as the string "2027".
                string refYear = 2027.ToString();
                AuthorizationResult result = Authorization.CheckProductAuthorized(productId, refYear, details.CompanyName, details.CompanyReferenceNumber, details.LicenseCode, details.AuthorisationCode);
                if (result != AuthorizationResult.Authorized)
                {
                    // get the error message to display
                    errorMessage = ErrorCodeMessage(result);
                }

                // The result is compared again here, so errorMessage is filled exactly when this
                // returns false.
                return result == AuthorizationResult.Authorized;
            }
            catch (Exception ex)
            {
                // For a null details, the access to details.CompanyName throws. errorMessage is
                // still empty at that point, so it becomes a newline followed by the exception
                // text, and the method falls through to return false.
                errorMessage = errorMessage + Environment.NewLine + ex.ToString();
            }

            return false;
        }

        public static LicenseDetails ReadLicenceFromRegistry()
        {
            try
            {
                LicenseDetails details = new LicenseDetails
                {
                    CompanyName = Utilities.ReadFromRegistry(Constants.SETTINGS_PATH, "CompanyName"),
                    CompanyReferenceNumber = Utilities.ReadFromRegistry(Constants.SETTINGS_PATH, "CompanyRefNo"),
                };

                // create the path string
                string keyPath = string.Format(@"{0}\{1}\Hub", Constants.CDINSTALLER_PATH, 2027);

                // The codes come from the per-year Hub key, for example
                // SOFTWARE\RALNELIX\CDInstaller\2027\Hub, while the company details come from the
                // Settings key.
                string authCode = Utilities.ReadFromRegistry(keyPath, "AuthCode24");
                string licCode = Utilities.ReadFromRegistry(keyPath, "LicenceCode24");
                // The codes are decrypted before the hyphens are removed, so the stored values are
                // the encrypted forms of the hyphenated codes.
                details.AuthorisationCode = Encryption.DecryptCode(authCode);
                details.LicenseCode = Encryption.DecryptCode(licCode);
                // The null-conditional keeps a null code null. A value such as "ABCD-EFGH" becomes
                // "ABCDEFGH".
                details.LicenseCode = details.LicenseCode?.Replace("-", string.Empty);
                details.AuthorisationCode = details.AuthorisationCode?.Replace("-", string.Empty);

                return details;
            }
            catch
            {
            }

            // Reached only when something above threw. Callers get a new object rather than null.
            return new LicenseDetails();
        }

        public static void WriteLicenceToRegistry(LicenseDetails details)
        {
            try
            {
                // The company values are written before the codes. An exception on a later write
                // leaves these earlier values already stored.
                Utilities.WriteToRegistry(Constants.SETTINGS_PATH, "CompanyName", details.CompanyName);
                Utilities.WriteToRegistry(Constants.SETTINGS_PATH, "CompanyRefNo", details.CompanyReferenceNumber);
                // With the current constants this builds SOFTWARE\RALNELIX\CDInstaller27-0.
                string path = Constants.CDINSTALLER_PATH + Constants.LicRefYear.ToString() + "-" + Constants.LicRefRel.ToString();
                Utilities.WriteToRegistry(path, "AuthCode24", details.AuthorisationCode);
                Utilities.WriteToRegistry(path, "LicenceCode24", details.LicenseCode);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Every message starts with a newline. ProductNotAuthorized and NotAuthorized produce the
        /// same text, and any other result falls to the default.
        /// </summary>
        private static string ErrorCodeMessage(AuthorizationResult result)
        {
            switch (result)
            {
                case AuthorizationResult.IncorrectCodeLength:
                    {
                        return "\n" +
                        "The licence code field is expected to be 24-characters long and \n" +
                        "the authorisation code field is expected to be 16-characters long.";
                    }

                case AuthorizationResult.IncorrectLicenceRef:
                    {
                        // With the current constants, the last line reads "License Ref: 27 - 0".
                        return "\n" +
                        "The Licence Reference is incorrect." + "\n" +
                        "Ensure that the codes have been entered from a RALNELIX DVD" + "\n" +
                        "Licence Details sheet with the following reference:-" + "\n" +
                        " " + "\n" +
                        "License Ref: " + Constants.LicRefYear.ToString() + " - " + Constants.LicRefRel.ToString();
                    }
                case AuthorizationResult.ProductNotAuthorized:
                    {
                        return
                        "\n" +
                        "The licence code and/or the authorisation code" + "\n" +
                        "may have been entered incorrectly.";
                    }

                case AuthorizationResult.NotAuthorized:
                    {
                        return
                        "\n" +
                        "The licence code and/or the authorisation code" + "\n" +
                        "may have been entered incorrectly.";
                    }

                case AuthorizationResult.IncorrectCompanyDetails:
                    {
                        return
                        "\n" +
                        "The company name or number may have \n" +
                        "been entered incorrectly.";
                    }

                case AuthorizationResult.ProductNotInLicence:
                    {
                        return
                        "\n" +
                        "With these licence details, there are no\n" +
                        "products authorised to be installed.\n";
                    }

                default:
                    {
                        return "\n" + "[An unknown error has occurred]\n";
                    }
            }
        }
    }
}
