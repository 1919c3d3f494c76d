/*
 * The tests check Common's static helpers: the password encoding, URL-to-file-name conversion, and
 * the error and licence values under Common.RegistryEditPath. They read and write the real
 * registry through Microsoft.Win32.Registry, so their values stay on the machine after the run.
 */
using Microsoft.Win32;
using SPAuditCS;
using Xunit;

namespace SPAuditCs.Tests
{
    public class CommonTests
    {
        [Fact]
        public void PasswordEncodingGoesRound()
        {
            // The fixed pair pins the exact encoding of a short input, and the last assertion
            // checks that a longer value with a digit and punctuation survives a full round trip.
            Assert.Equal("A494", Common.EncryptString("ab"));
            Assert.Equal("ab", Common.DecryptString("A494"));
            Assert.Equal("Passw0rd!", Common.DecryptString(Common.EncryptString("Passw0rd!")));
        }

        [Fact]
        public void AlterUrlToFileNameDropsSchemeAndSlashes()
        {
            // The scheme and every '/' are dropped, the trailing one included, and the rest of the
            // text is kept as it stands.
            Assert.Equal("contoso-admin.sharepoint.comsitesaudit", Common.AlterUrlToFileName("https://contoso-admin.sharepoint.com/sites/audit/"));
            Assert.Equal("contoso.sharepoint.com", Common.AlterUrlToFileName("contoso.sharepoint.com/"));
        }

        [Fact]
        public void SetLastErrorWritesTheMessage()
        {
            Common.SetLastError("Audit failed");

            Assert.Equal("Audit failed", Registry.GetValue(Common.RegistryEditPath, Common.RegistryLastErrorValueName, null));
        }

        [Fact]
        public void CheckLicenseIsUnpaidWhenStatusIsFalse()
        {
            // Registry.SetValue creates any missing keys on the path, and the status is stored as
            // the string "false".
            Registry.SetValue(Common.RegistryEditPath + @"\unpaid.onmicrosoft.com\" + Common.RegistryLicenceKey, Common.RegistryLicenceStatusValueName, "false");

            Assert.False(Common.CheckLicense("unpaid.onmicrosoft.com"));
        }
    }
}
