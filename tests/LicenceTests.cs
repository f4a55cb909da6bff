/*
 * Tests the licence details type and the licence check against the authorisation library, whose
 * CheckProductAuthorized returns NotAuthorized for any input. The sheet tests write a temporary
 * text file, import it through ReadLicenseDetails, and check the four fields, their masked forms
 * and the number of update events. The registry tests write and read keys under
 * HKEY_LOCAL_MACHINE, so they need write access to that hive. They clear those keys before and
 * after each test.
 */
using System;
using System.IO;
using Microsoft.Win32;
using Ralnelix.Common.Install.Authorization;
using Ralnelix.Hub.Bootstrap.UI.LicenseValidator;
using Ralnelix.Hub.Bootstrap.UI.ViewModel;
using Xunit;

namespace Ralnelix.Hub.Bootstrap.UI.Tests
{
    public class LicenceSheetTests
    {
        /// <summary>
        /// The callback runs before the import, so a handler it attaches also counts the events
        /// raised during the import. The file is deleted once the details have been read.
        /// </summary>
        private static LicenseDetails Import(string sheet, Action<LicenseDetails> beforeImport = null)
        {
            var file = Path.GetTempFileName();
            File.WriteAllText(file, sheet);
            var details = new LicenseDetails();
            beforeImport?.Invoke(details);
            details.ReadLicenseDetails(file, null);
            File.Delete(file);
            return details;
        }

        [Fact]
        public void Imported_sheet_details_are_refused_by_the_licence_check()
        {
            // The header line, then the company name, the reference, the licence code and the
            // authorisation code, one per line.
            var details = Import("<1<2<3<AUTO FILL RALNELIX LICENCE DETAILS FILE>3>2>1>\nAcme Ltd\nREF-42\n" +
                                 "ABCD-EFGH-IJKL-MNOP-QRST-UVWX\nABCD-EFGH-IJKL-MNOP\n");
            var error = "";

            // Details imported from a sheet still fail, because the authorisation check refuses
            // them; the expected message begins with a newline.
            Assert.False(LicenseCheck.ValidateLicenseDetails(details, 101, ref error));
            Assert.Equal("\nThe licence code and/or the authorisation code\nmay have been entered incorrectly.", error);
        }

        [Fact]
        public void Null_details_fail_with_the_exception_text()
        {
            var error = "";

            // A null details object makes the check return false with the exception's text instead
            // of throwing. That text begins with a newline and the full name of
            // NullReferenceException.
            Assert.False(LicenseCheck.ValidateLicenseDetails(null, 101, ref error));
            Assert.StartsWith(Environment.NewLine + typeof(NullReferenceException).FullName, error);
        }

        [Theory]
        [InlineData("<1<2<3<auto fill ralnelix licence details file>3>2>1>\n")]
        [InlineData("")]
        public void Sheet_import_fills_the_four_fields_and_masks_once(string header)
        {
            var updates = 0;
            var details = Import(header + "Acme Ltd\nREF-42\nABCD-EFGH-IJKL-MNOP-QRST-UVWX\nABCD-EFGH-IJKL-MNOP\n",
                d => d.LicenseDetailsUpdated += (s, e) => updates++);

            Assert.Equal("Acme Ltd", details.CompanyName);
            Assert.Equal("REF-42", details.CompanyReferenceNumber);
            Assert.Equal("ABCD-EFGH-IJKL-MNOP-QRST-UVWX", details.LicenseCode);
            Assert.Equal("ABCD-EFGH-IJKL-MNOP", details.AuthorisationCode);
            // The 29-character licence code has 24 characters without dashes, so it masks as 20
            // crosses and UVWX. The 19-character authorisation code has 16, giving 12 crosses and
            // MNOP.
            Assert.Equal(new string('X', 20) + "UVWX", details.LicenseCodeRedacted);
            Assert.Equal(new string('X', 12) + "MNOP", details.AuthorisationCodeRedacted);
            // One LicenseDetailsUpdated for the whole import, not one per field.
            Assert.Equal(1, updates);
        }

        [Fact]
        public void Codes_are_masked_to_crosses_and_the_last_four_only_at_their_own_length()
        {
            var details = new LicenseDetails
            {
                LicenseCode = "ABCD-EFGH-IJKL-MNOP-QRST-UVWX",
                AuthorisationCode = "ABCD-EFGH-IJKL-MNOP"
            };
            Assert.Equal(new string('X', 20) + "UVWX", details.LicenseCodeRedacted);
            Assert.Equal(new string('X', 12) + "MNOP", details.AuthorisationCodeRedacted);

            // With the lengths swapped, a 19-character licence code and a 29-character
            // authorisation code, each masked value is empty.
            details.LicenseCode = "ABCD-EFGH-IJKL-MNOP";
            details.AuthorisationCode = "ABCD-EFGH-IJKL-MNOP-QRST-UVWX";
            Assert.Equal(string.Empty, details.LicenseCodeRedacted);
            Assert.Equal(string.Empty, details.AuthorisationCodeRedacted);
        }

        [Fact]
        public void Typing_into_a_masked_field_replaces_the_plain_code()
        {
            var details = new LicenseDetails
            {
                LicenseCode = "ABCD-EFGH-IJKL-MNOP-QRST-UVWX",
                AuthorisationCode = "ABCD-EFGH-IJKL-MNOP"
            };

            // Setting the masked property stores the typed text as the plain code unchanged,
            // dashes included.
            details.LicenseCodeRedacted = "1111-2222-3333-4444-5555-6666";
            details.AuthorisationCodeRedacted = "7777-8888-9999-0000";

            Assert.Equal("1111-2222-3333-4444-5555-6666", details.LicenseCode);
            Assert.Equal("7777-8888-9999-0000", details.AuthorisationCode);
        }
    }

    /// <summary>
    /// The registry is shared, so these run one after another in one class and remove what they write.
    /// </summary>
    public class LicenceRegistryTests : IDisposable
    {
        /// <summary>
        /// The key the read test fills with encrypted codes, and the key where the write test
        /// expects the plain codes.
        /// </summary>
        private const string HubKey = Constants.CDINSTALLER_PATH + @"\2027\Hub";
        private const string StoredCodesKey = Constants.CDINSTALLER_PATH + "27-0";

        /// <summary>
        /// xUnit creates a new instance for each test, so clearing the keys here too keeps values
        /// left by an interrupted run from reaching the next test.
        /// </summary>
        public LicenceRegistryTests() => Dispose();

        public void Dispose()
        {
            foreach (var key in new[] { Constants.SETTINGS_PATH, HubKey, StoredCodesKey })
            {
                // With false, a missing key raises no error, so clearing works when nothing was
                // written.
                Registry.LocalMachine.DeleteSubKeyTree(key, false);
            }
        }

        [Fact]
        public void Licence_is_read_from_the_settings_and_hub_keys_decrypted_without_dashes()
        {
            using (var settings = Registry.LocalMachine.CreateSubKey(Constants.SETTINGS_PATH))
            using (var hub = Registry.LocalMachine.CreateSubKey(HubKey))
            {
                settings.SetValue("CompanyName", "Acme Ltd");
                settings.SetValue("CompanyRefNo", "REF-42");
                // Stored encrypted with EncryptCode; reading is expected to decrypt them and drop
                // the dashes, so ABCD-EFGH-IJKL-MNOP becomes ABCDEFGHIJKLMNOP.
                hub.SetValue("LicenceCode24", Encryption.EncryptCode("ABCD-EFGH-IJKL-MNOP-QRST-UVWX"));
                hub.SetValue("AuthCode24", Encryption.EncryptCode("ABCD-EFGH-IJKL-MNOP"));
            }

            var details = LicenseCheck.ReadLicenceFromRegistry();

            Assert.Equal("Acme Ltd", details.CompanyName);
            Assert.Equal("REF-42", details.CompanyReferenceNumber);
            Assert.Equal("ABCDEFGHIJKLMNOPQRSTUVWX", details.LicenseCode);
            Assert.Equal("ABCDEFGHIJKLMNOP", details.AuthorisationCode);
        }

        [Fact]
        public void Missing_licence_keys_give_empty_details()
        {
            // With the keys cleared by the constructor, every field comes back null rather than
            // empty.
            var details = LicenseCheck.ReadLicenceFromRegistry();

            Assert.Null(details.CompanyName);
            Assert.Null(details.CompanyReferenceNumber);
            Assert.Null(details.LicenseCode);
            Assert.Null(details.AuthorisationCode);
        }

        [Fact]
        public void Licence_is_written_to_the_settings_and_stored_codes_keys()
        {
            LicenseCheck.WriteLicenceToRegistry(new LicenseDetails
            {
                CompanyName = "Acme Ltd",
                CompanyReferenceNumber = "REF-42",
                LicenseCode = "ABCD-EFGH-IJKL-MNOP-QRST-UVWX",
                AuthorisationCode = "ABCD-EFGH-IJKL-MNOP"
            });

            using (var settings = Registry.LocalMachine.OpenSubKey(Constants.SETTINGS_PATH))
            using (var codes = Registry.LocalMachine.OpenSubKey(StoredCodesKey))
            {
                Assert.Equal("Acme Ltd", settings.GetValue("CompanyName"));
                Assert.Equal("REF-42", settings.GetValue("CompanyRefNo"));
                // The codes are expected as given, unencrypted and with dashes, in the
                // stored-codes key rather than the hub key that the read test uses.
                Assert.Equal("ABCD-EFGH-IJKL-MNOP-QRST-UVWX", codes.GetValue("LicenceCode24"));
                Assert.Equal("ABCD-EFGH-IJKL-MNOP", codes.GetValue("AuthCode24"));
            }
        }
    }
}
