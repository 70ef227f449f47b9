using Xunit;

namespace TradeManager.Tests
{
    public class UtilsTests
    {
        /// <summary>
        /// Any change to the salt or to the hex casing changes this expected value.
        /// </summary>
        [Fact]
        public void CreateMD5IsTheSaltedUpperCaseHash()
        {
            // md5sum of "abc" followed by the salt
            Assert.Equal("16CAABC03F114C165B4DA93F528C9A85", Utils.CreateMD5("abc"));
        }
    }
}
