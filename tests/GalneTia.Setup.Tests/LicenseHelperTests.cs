/*
 * Checks LicenseHelper from the outside: the machine id format, which key forms are refused and
 * with which message, that a refused key is not stored, and that deactivation clears stored keys
 * under HKCU. Tests that write the registry delete their keys in finally.
 */
using System;
using System.Text;
using System.Text.RegularExpressions;
using GalneTia.Setup.Services;
using Microsoft.Win32;
using Xunit;

namespace GalneTia.Setup.Tests
{
    public class LicenseHelperTests
    {
        [Fact]
        public void MachineIdIsStableAndFormatted()
        {
            string id = LicenseHelper.GetMachineId();

            Assert.Matches(new Regex("^[0-9A-F]{4}-[0-9A-F]{4}-[0-9A-F]{4}-[0-9A-F]{4}$"), id);
            // A second call must return the same id, since a signed key is bound to it.
            Assert.Equal(id, LicenseHelper.GetMachineId());
        }

        [Fact]
        public void WrongKeysAreRefused()
        {
            // The signed form bound to this machine, with a signature of the right size that the
            // public key does not verify.
            string payload = Convert.ToBase64String(Encoding.UTF8.GetBytes("GALNETIA|" + LicenseHelper.GetMachineId() + "|LIFETIME"));
            // Payload and signature are joined by a dot and both decode as Base64, so the expected
            // message shows the refusal comes at signature verification rather than at decoding.
            string signed = payload + "." + Convert.ToBase64String(new byte[256]);

            // A single space is refused as empty, so whitespace-only input never reaches a format
            // check.
            Assert.Equal("License key is empty.", LicenseHelper.ValidateLicenseKey(" ").Message);
            Assert.Equal("Invalid digital signature (Tampered key).", LicenseHelper.ValidateLicenseKey(signed).Message);
            // With the LSKEY- prefix the rest still reaches the signature check and is refused the
            // same way.
            Assert.Equal("Invalid digital signature (Tampered key).", LicenseHelper.ValidateLicenseKey("LSKEY-" + signed).Message);
            var plain = LicenseHelper.ValidateLicenseKey("ABCD-EF01-2345-6789");
            Assert.False(plain.IsValid);
            // A key in the four-group hyphen form gets the generic message instead of a signature
            // message.
            Assert.Equal("Invalid license key.", plain.Message);
        }

        [Fact]
        public void WrongKeyIsNotSaved()
        {
            try
            {
                Assert.False(LicenseHelper.SaveLicense("ABCD-EF01-2345-6789"));
                using (var key = Registry.CurrentUser.OpenSubKey(@"SOFTWARE\GalneTia"))
                {
                    // key?. is needed because the GalneTia key may not exist when nothing was
                    // saved.
                    Assert.Null(key?.GetValue("LicenseKey"));
                }
            }
            finally
            {
                Registry.CurrentUser.DeleteSubKeyTree(@"SOFTWARE\GalneTia", false);
            }
        }

        [Fact]
        public void DeactivateClearsStoredKeysAndMarksDeactivated()
        {
            try
            {
                // Seeds a LicenseKey under both keys, so the test shows that DeactivateLicense
                // clears each of them.
                foreach (string path in new[] { @"SOFTWARE\GalneTia", @"SOFTWARE\WallJoinPro" })
                {
                    using (var key = Registry.CurrentUser.CreateSubKey(path))
                    {
                        key.SetValue("LicenseKey", "stored");
                    }
                }

                Assert.True(LicenseHelper.DeactivateLicense());

                using (var galneTia = Registry.CurrentUser.OpenSubKey(@"SOFTWARE\GalneTia"))
                using (var legacy = Registry.CurrentUser.OpenSubKey(@"SOFTWARE\WallJoinPro"))
                {
                    Assert.Null(galneTia.GetValue("LicenseKey"));
                    Assert.Null(legacy.GetValue("LicenseKey"));
                    Assert.Equal("1", galneTia.GetValue("_deactivated"));
                }
            }
            finally
            {
                Registry.CurrentUser.DeleteSubKeyTree(@"SOFTWARE\GalneTia", false);
                Registry.CurrentUser.DeleteSubKeyTree(@"SOFTWARE\WallJoinPro", false);
            }
        }
    }
}
