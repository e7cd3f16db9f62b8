/*
 * Checks Utils helpers: file-size formatting, MD5 of a file and of a string, a DES round trip,
 * IPv4 validation and the machine code kept in the settings. It shares the "Settings" collection
 * with LogTests so tests that write Settings.Default never run at the same time.
 */
using System.Globalization;
using System.IO;
using Common.Properties;
using Xunit;

namespace Common.Tests
{
    [Collection("Settings")]
    public class UtilsTests
    {
        /// <summary>
        /// Below 1024 the raw count is shown with "B"; larger sizes are divided by 1024, 1024² or
        /// 1024³ and shown with two decimals padded to seven characters, e.g. 1536 / 1024 = 1.50
        /// gives "   1.50 KB".
        /// </summary>
        [Theory]
        [InlineData(512L, "512 B")]
        [InlineData(1536L, "   1.50 KB")]
        [InlineData(1572864L, "   1.50 MB")]
        [InlineData(1610612736L, "   1.50 GB")]
        public void ConvertFileSizeToFriendly_UsesTheUnitOfEachRange(long size, string expected)
        {
            // Invariant culture fixes "." as the decimal separator so the expected strings hold
            // under any machine locale.
            CultureInfo.CurrentCulture = CultureInfo.InvariantCulture;
            Assert.Equal(expected, Utils.ConvertFileSizeToFriendly(size));
        }

        [Fact]
        public void GenerateFileMD5_HashesTheContent_OrGivesEmptyForAMissingFile()
        {
            var file = Path.GetTempFileName();
            File.WriteAllText(file, "hello");
            try
            {
                Assert.Equal("5D41402ABC4B2A76B9719D911017C592", Utils.GenerateFileMD5(file));
            }
            finally
            {
                File.Delete(file);
            }
            // Once the file is deleted, the same call is expected to return an empty string
            // instead of throwing.
            Assert.Equal("", Utils.GenerateFileMD5(file));
        }

        [Fact]
        public void DesDecrypt_GivesBackWhatDesEncryptHid()
        {
            var encrypted = Utils.DesEncrypt("password-密码");
            // The encrypted form must differ from the input, and decrypting must restore it
            // exactly, non-ASCII characters included.
            Assert.NotEqual("password-密码", encrypted);
            Assert.Equal("password-密码", Utils.DesDecrypt(encrypted));
        }

        [Fact]
        public void Md5Encrypt_GivesTheKnownDigest()
        {
            // Same uppercase digest as the file test, since the file held the same five bytes.
            Assert.Equal("5D41402ABC4B2A76B9719D911017C592", Utils.Md5Encrypt("hello"));
        }

        [Fact]
        public void IsValidIP_AcceptsDottedQuads_AndRefusesOutOfRangeOrMalformed()
        {
            Assert.True(Utils.IsValidIP("192.168.1.1"));
            Assert.True(Utils.IsValidIP("255.255.255.255"));
            Assert.True(Utils.IsValidIP("0.0.0.0"));
            Assert.False(Utils.IsValidIP("256.1.1.1"));
            Assert.False(Utils.IsValidIP("1.2.3"));
        }

        [Fact]
        public void GenerateMachineCode_IsStable_AndSavedInTheSettings()
        {
            // Both stored codes are cleared and saved so the first call starts from empty
            // settings; the second call must then return the same code.
            Settings.Default.AppMachineCode = "";
            Settings.Default.FeatureCodes = "";
            Settings.Default.Save();

            var first = Utils.GenerateMachineCode();
            var second = Utils.GenerateMachineCode();

            Assert.False(string.IsNullOrEmpty(first));
            Assert.Equal(first, second);
            Assert.Equal(first, Settings.Default.AppMachineCode);
        }
    }
}
