using System;
using System.IO;
using Garrezo.License;
using Xunit;

namespace Garrezo.Tests
{
    public class LicenseTests
    {
        [Fact]
        public void LicenseFileRefusesWhenTheSystemHoldsNoLicense()
        {
            var licenseFile = new LicenseFile();

            Assert.False(licenseFile.ReadLicenseFromSystem());
            Assert.False(licenseFile.IsLicenseLoaded);
        }

        [Fact]
        public void LicenseFileRefusesBytesReadFromAFile()
        {
            // As 028's OpenLicenseFile does: the file's bytes handed to SetEncryptedLicense.
            string path = Path.Combine(Path.GetTempPath(), "License_" + Guid.NewGuid().ToString("N") + ".lic");
            File.WriteAllBytes(path, new byte[512]);
            try
            {
                var licenseFile = new LicenseFile();
                Assert.ThrowsAny<Exception>(() => licenseFile.SetEncryptedLicense(File.ReadAllBytes(path)));
                Assert.False(licenseFile.IsLicenseLoaded);
            }
            finally
            {
                File.Delete(path);
            }
        }

        [Fact]
        public void LicenseKeyIsNotFoundWithoutTheDongle()
        {
            var key = new LicenseKey();

            Assert.Throws<KeyException>(() => key.ReadKeyNumber());
            Assert.Equal(0, key.CachedKeyNumber);
            Assert.Throws<KeyException>(() => new LicenseFile().DoesLicenseMatchSystemKey());
        }
    }
}
