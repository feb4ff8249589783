/*
 * Checks that keyWrapper round-trips a text with the same password, and that a wrong password
 * gives an empty string instead of an exception.
 */
using FD_IPSW_Downloader;
using Xunit;

namespace IPSW.Tests
{
    public class KeyWrapperTests
    {
        [Fact]
        public void DecryptGivesTheTextBackOnlyWithTheSamePassword()
        {
            keyWrapper key = keyWrapper.getInstance();
            string cipher = key.encrypt("firmware store", "secret");

            Assert.NotEqual("firmware store", cipher);
            Assert.Equal("firmware store", key.decrypt(cipher, "secret"));
            Assert.Equal(string.Empty, key.decrypt(cipher, "other"));
        }
    }
}
