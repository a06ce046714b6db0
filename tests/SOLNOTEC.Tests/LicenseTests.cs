/*
 * Checks that licence entry names built by the name helpers parse back into their fields, and that
 * the flag helpers create, keep, list and delete files in the licence folders. Failures inside the
 * helpers are caught through the static exception hook rather than thrown.
 */
using SOLNOTEC.License;
using System;
using System.IO;
using System.Linq;
using Xunit;

namespace SOLNOTEC.Tests
{
    /// <summary>Licence entry names and folders; serial with the debug switch, which watches the control folder.</summary>
    [Collection("files")]
    public class LicenseTests
    {
        [Fact]
        public void Entry_names_read_back_into_the_same_fields()
        {
            // The round trip normalises fields: the key is upper-cased, the dash is dropped from
            // the id, and the leading v is stripped from the version.
            var entry = SOLNOTECLicenseFiles.parse(SOLNOTECLicenseFiles.entryName("Pool", "ab-12", "id-7", "v1.2.3", "Suite"));
            Assert.Equal(new[] { "Pool", "AB-12", "id7", "1.2.3", "Suite" }, new[] { entry.sku, entry.key, entry.id, entry.version, entry.bundle });
            // Without a version or bundle, those parsed fields come back as empty strings, not
            // null.
            entry = SOLNOTECLicenseFiles.parse(SOLNOTECLicenseFiles.entryName("Pool", "C0FFEE", "id7"));
            Assert.Equal(new[] { "Pool", "C0FFEE", "id7", "", "" }, new[] { entry.sku, entry.key, entry.id, entry.version, entry.bundle });
            Assert.False(SOLNOTECLicenseFiles.isFree(entry));

            var free = SOLNOTECLicenseFiles.parse(SOLNOTECLicenseFiles.freeName("Pool", "id7", "2.0"));
            Assert.True(SOLNOTECLicenseFiles.isFree(free));
            Assert.Equal(new[] { "Pool", "id7", "2.0" }, new[] { free.sku, free.id, free.version });
            // A key that is not hex maps to the free-licence key.
            Assert.Equal(SOLNOTECLicensePaths.cFreeLicense, SOLNOTECLicenseFiles.fileKey("not hex"));

            var site = SOLNOTECLicenseFiles.parse(SOLNOTECLicenseFiles.siteName("ff"));
            Assert.Equal(new[] { SOLNOTECLicensePaths.cSite, "FF" }, new[] { site.sku, site.key });
            var bundle = SOLNOTECLicenseFiles.parse(SOLNOTECLicenseFiles.bundleName("Pool", "AB"));
            // bundleOfSku recovers the bundle from a bundle entry's sku, while bundleSku gives an
            // empty string for an unknown bundle.
            Assert.Equal("Pool", SOLNOTECLicenseFiles.bundleOfSku(bundle.sku));
            Assert.Equal("", SOLNOTECLicenseFiles.bundleSku("Unknown"));
            Assert.False(SOLNOTECLicenseFiles.parse("plain").isEntry);
        }

        [Fact]
        public void Folders_hold_the_entries_and_flags()
        {
            Exception failure = null;
            // The hook captures helper failures so the test can assert whether one was swallowed.
            SOLNOTECLicenseFiles.onException = (message, e) => failure = e;
            SOLNOTECLicenseFiles.ensureDirs();
            Assert.True(new[] { SOLNOTECLicensePaths.cLicenses, SOLNOTECLicensePaths.cEntries, SOLNOTECLicensePaths.cControl }.All(Directory.Exists));
            SOLNOTECLicenseFiles.clearFolder(SOLNOTECLicensePaths.cEntries);

            var name = SOLNOTECLicenseFiles.entryName("Pool", "AB", "id7");
            SOLNOTECLicenseFiles.writeFlag(SOLNOTECLicensePaths.cEntries, name);
            File.WriteAllText(Path.Combine(SOLNOTECLicensePaths.cEntries, name), "kept");
            // A second writeFlag on an existing file leaves its contents untouched.
            SOLNOTECLicenseFiles.writeFlag(SOLNOTECLicensePaths.cEntries, name);
            Assert.Equal("kept", File.ReadAllText(Path.Combine(SOLNOTECLicensePaths.cEntries, name)));
            SOLNOTECLicenseFiles.writeFlag(SOLNOTECLicensePaths.cEntries, SOLNOTECLicenseFiles.siteName("CD"));
            Assert.Equal(new[] { "Pool", "Site" }, SOLNOTECLicenseFiles.list(SOLNOTECLicensePaths.cEntries).Select(e => e.sku).OrderBy(s => s));
            Assert.True(SOLNOTECLicenseFiles.flagExists(SOLNOTECLicensePaths.cEntries, name));

            // Deleting one of the two entries leaves only the site flag.
            SOLNOTECLicenseFiles.delete(SOLNOTECLicensePaths.cEntries, name);
            Assert.Single(SOLNOTECLicenseFiles.list(SOLNOTECLicensePaths.cEntries));
            SOLNOTECLicenseFiles.clearFolder(SOLNOTECLicensePaths.cEntries);
            Assert.Empty(SOLNOTECLicenseFiles.list(SOLNOTECLicensePaths.cEntries));

            Assert.False(SOLNOTECLicenseFiles.isDevelopment());
            Assert.Null(failure);
            // Listing a missing folder returns an empty list and reports the
            // DirectoryNotFoundException through the hook instead of throwing.
            Assert.Empty(SOLNOTECLicenseFiles.list("missing"));
            Assert.IsType<DirectoryNotFoundException>(failure);
        }
    }
}
