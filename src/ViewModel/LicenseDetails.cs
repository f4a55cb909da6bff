/*
 * Holds the licence details the installer UI collects: company name, reference number, licence
 * code and authorisation code, plus masked forms of the two codes for display. Each setter updates
 * its backing field, raises PropertyChanged and fires LicenseDetailsUpdated so listeners can
 * re-check the data. ReadLicenseDetails fills all fields at once from a text file; it writes the
 * fields directly and raises the notifications once afterwards. The masked forms are produced by
 * RedactLicenseCode and RedactAuthorisationCode.
 */
using System;
using System.IO;
using System.Windows.Forms;
using Microsoft.Tools.WindowsInstallerXml.Bootstrapper;
using Mvvm;
using MessageBox = System.Windows.Forms.MessageBox;

namespace Ralnelix.Hub.Bootstrap.UI.ViewModel
{
    /// <summary>
    /// License Details Controls Data
    /// </summary>
    public class LicenseDetails : BindableBase
    {
        /// <summary>
        /// Plain auto-property with no change notification, so bindings to it do not refresh when
        /// it is reassigned.
        /// </summary>
        public string LicenseSheet { get; set; }

        private string _companyName;
        public string CompanyName
        {
            get => _companyName;
            set
            {
                _companyName = value;
                OnPropertyChanged(() => CompanyName);
                LicenseDetailsUpdated?.Invoke(this, null);
            }
        }

        private string _companyReferenceNumber;
        public string CompanyReferenceNumber
        {
            get => _companyReferenceNumber;
            set
            {
                _companyReferenceNumber = value;
                OnPropertyChanged(() => CompanyReferenceNumber);
                LicenseDetailsUpdated?.Invoke(this, null);
            }
        }

        private string _licenseCode;
        /// <summary>
        /// Setting this stores the raw code, then derives the masked form from it. For example, a
        /// 24-character code is stored as typed and LicenseCodeRedacted becomes 20 X characters
        /// plus its last four.
        /// </summary>
        public string LicenseCode
        {
            get => _licenseCode;
            set
            {
                SetLicenseCode(value);
                SetLicenseCodeRedacted(RedactLicenseCode(LicenseCode));
            }
        }

        private string _authorisationCode;
        public string AuthorisationCode
        {
            get => _authorisationCode;
            set
            {
                SetAuthorisationCode(value);
                SetAuthorisationCodeRedacted(RedactAuthorisationCode(AuthorisationCode));
            }
        }

        private string _licenseCodeRedacted;
        /// <summary>
        /// The setter stores the given value in both the masked field and the underlying licence
        /// code field, with no redaction applied to it.
        /// </summary>
        public string LicenseCodeRedacted
        {
            get => _licenseCodeRedacted;
            set
            {
                SetLicenseCodeRedacted(value);
                SetLicenseCode(value);
            }
        }

        private string _authorisationCodeRedacted;
        public string AuthorisationCodeRedacted
        {
            get => _authorisationCodeRedacted;
            set
            {
                SetAuthorisationCodeRedacted(value);
                SetAuthorisationCode(value);
            }
        }

        /// <summary>
        /// Starts with an empty delegate, so the event has a handler even before a listener
        /// subscribes.
        /// </summary>
        public event EventHandler LicenseDetailsUpdated = delegate { };

        /// <summary>
        /// Reads and imports user input data from Licence sheet file
        /// </summary>
        /// <param name="fileName">Fully qualified file name</param>
        /// <param name="bootStrapperEngine">Bootstrap engine of the wix burn bundle</param>
        public void ReadLicenseDetails(string fileName, InstallerUiBootstrapper bootStrapperEngine)
        {
            try
            {
                // Disposing the reader at the end of the using block closes the file before any
                // listeners run.
                using (var sw = new StreamReader(fileName))
                {
                    // Header should start at the first line
                    var firstLine = sw.ReadLine();
                    // The first line may be a header marker or blank, in which case the company
                    // name is on the second line; otherwise the first line itself is the company
                    // name. The three codes follow on the next lines in fixed order.
                    var companyName = string.IsNullOrWhiteSpace(firstLine) || firstLine.Equals("<1<2<3<AUTO FILL RALNELIX LICENCE DETAILS FILE>3>2>1>", StringComparison.InvariantCultureIgnoreCase)
                        ? sw.ReadLine()
                        : firstLine;
                    var companyReferenceNumber = sw.ReadLine();
                    var licensingCode = sw.ReadLine();
                    var authorisationCode = sw.ReadLine();

                    // ReadLine returns null at end of file, so a sheet with too few lines fails
                    // this check just as blank lines do.
                    if (string.IsNullOrWhiteSpace(companyName) ||
                        string.IsNullOrWhiteSpace(companyReferenceNumber) ||
                        string.IsNullOrWhiteSpace(licensingCode) ||
                        string.IsNullOrWhiteSpace(authorisationCode))
                    {
                        throw new ApplicationException(@"Invalid Licence Sheet file to import.");
                    }

                    // Assigning the fields rather than the properties avoids raising
                    // LicenseDetailsUpdated and PropertyChanged once per field. The codes are
                    // stored as read, with dashes kept.
                    _companyName = companyName;
                    _companyReferenceNumber = companyReferenceNumber;
                    _licenseCode = licensingCode;
                    _authorisationCode = authorisationCode;
                    _licenseCodeRedacted = RedactLicenseCode(licensingCode);
                    _authorisationCodeRedacted = RedactAuthorisationCode(authorisationCode);
                }

                // The update event runs before the PropertyChanged notifications, so its listeners
                // see the new field values while bound views still show the old ones.
                LicenseDetailsUpdated?.Invoke(this, null);

                OnPropertyChanged(() => CompanyName);
                OnPropertyChanged(() => CompanyReferenceNumber);
                OnPropertyChanged(() => LicenseCode);
                OnPropertyChanged(() => AuthorisationCode);
                OnPropertyChanged(() => LicenseCodeRedacted);
                OnPropertyChanged(() => AuthorisationCodeRedacted);
            }
            catch (Exception ex)
            {
                // Every failure is handled here, including a missing or unreadable file and the
                // invalid-sheet exception above. The full exception goes to the bundle log, while
                // the user sees only the generic message box; the existing values are left
                // unchanged.
                bootStrapperEngine.Engine.Log(LogLevel.Error, ex.ToString());
                MessageBox.Show(Resources.InvalidLicenceSheetFile, MainWindowViewModel.InstallerOrUpdaterTitle, MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Appends cross out 'X' infront of license code
        /// </summary>
        /// <param name="licenseCode">The code to be redacted</param>
        /// <returns>The formated redacted code</returns>
        private static string RedactLicenseCode(string licenseCode)
        {
            // Dashes and surrounding spaces are removed before the length check, so
            // "ABCDE-FGHIJ-KLMNO-PQRST-UVWX" counts as 24 characters.
            licenseCode = licenseCode.Replace(@"-", string.Empty).Trim();

            // Any length other than 24 gives an empty masked value rather than a partial one.
            if (string.IsNullOrWhiteSpace(licenseCode) || licenseCode.Length != 24)
            {
                return string.Empty;
            }

            const char crossOut = 'X';
            // Keeps the last four characters: a 24-character code becomes 20 X characters followed
            // by its final four.
            return new string(crossOut, 20) + licenseCode.Substring(20);
        }

        /// <summary>
        /// Appends cross out 'X' infront of authorisation code
        /// </summary>
        /// <param name="authorisationCode">The code to be redacted</param>
        /// <returns>The formated redacted code</returns>
        private static string RedactAuthorisationCode(string authorisationCode)
        {
            // Follows the same steps as the licence code, but with a 16-character length.
            authorisationCode = authorisationCode.Replace(@"-", string.Empty).Trim();

            if (string.IsNullOrWhiteSpace(authorisationCode) || authorisationCode.Length != 16)
            {
                return string.Empty;
            }

            const char crossOut = 'X';
            // A 16-character code becomes 12 X characters followed by its last four.
            return new string(crossOut, 12) + authorisationCode.Substring(12);
        }

        /// <summary>
        /// Shared by the LicenseCode and LicenseCodeRedacted setters; each call raises
        /// LicenseDetailsUpdated once.
        /// </summary>
        private void SetLicenseCode(string value)
        {
            _licenseCode = value;
            OnPropertyChanged(() => LicenseCode);
            LicenseDetailsUpdated?.Invoke(this, null);
        }

        private void SetAuthorisationCode(string value)
        {
            _authorisationCode = value;
            OnPropertyChanged(() => AuthorisationCode);
            LicenseDetailsUpdated?.Invoke(this, null);
        }

        /// <summary>
        /// Raises only PropertyChanged and not LicenseDetailsUpdated, so changing only the masked
        /// form does not notify update listeners.
        /// </summary>
        private void SetLicenseCodeRedacted(string value)
        {
            _licenseCodeRedacted = value;
            OnPropertyChanged(() => LicenseCodeRedacted);
        }

        private void SetAuthorisationCodeRedacted(string value)
        {
            _authorisationCodeRedacted = value;
            OnPropertyChanged(() => AuthorisationCodeRedacted);
        }
    }
}
