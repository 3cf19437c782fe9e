/*
 * Checks menu.dat handling and image decoding. A config encrypted with a trailing newline is read
 * back by FromMenuDat, which also drops the base URL's trailing slash. A decrypted text with only
 * User and Pass lines gives InvalidDataException, unencrypted text gives FormatException, and a
 * deleted file gives FileNotFoundException. A second test shows GetResimBytes dropping a data URI
 * prefix and line breaks, and giving null for text that is not Base64.
 */
using System.IO;
using ATHENA.Integration;
using Xunit;

namespace MenuIntegration.Tests
{
    public class ConfigTests
    {
        [Fact]
        public void FromMenuDat_ReadsTheFileACallingProgramWrites()
        {
            string path = Path.GetTempFileName();
            try
            {
                // The password's spaces and '=' check that ToPlain and Parse keep the value
                // exactly.
                var config = new MenuConfig { Guid = "g-1", UserName = "kasa", Password = " p=1 " };
                File.WriteAllText(path, CryptoHelper.Encrypt(config.ToPlain()) + "\n");

                var client = MenuApiClient.FromMenuDat("http://127.0.0.1:5080/", path);
                Assert.Equal("g-1", client.MenuGuid);
                Assert.Equal("http://127.0.0.1:5080", client.BaseUrl);

                var back = MenuConfig.Parse(CryptoHelper.Decrypt(File.ReadAllText(path)));
                Assert.Equal(new[] { "g-1", "kasa", " p=1 " }, new[] { back.Guid, back.UserName, back.Password });

                File.WriteAllText(path, CryptoHelper.Encrypt("User=kasa\nPass=1"));
                Assert.Throws<InvalidDataException>(() => MenuApiClient.FromMenuDat("http://x", path));

                File.WriteAllText(path, "Guid=g-1");
                Assert.Throws<System.FormatException>(() => MenuApiClient.FromMenuDat("http://x", path));
            }
            finally { File.Delete(path); }

            Assert.Throws<FileNotFoundException>(() => MenuApiClient.FromMenuDat("http://x", path));
        }

        [Fact]
        public void GetResimBytes_StripsDataUriPrefixAndLineBreaks_AndGivesNullForBadBase64()
        {
            var dto = new ProductDto { ResimBase64 = "data:image/png;base64,AQID\r\nBAU=" };
            Assert.Equal(new byte[] { 1, 2, 3, 4, 5 }, dto.GetResimBytes());

            Assert.Null(new ProductDto { ResimBase64 = "not base64!" }.GetResimBytes());
        }
    }
}
