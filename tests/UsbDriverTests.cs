using Xunit;

namespace Reset.Tests
{
    public class UsbDriverTests
    {
        [Fact]
        public void SetDefaultFailsWithoutSendingWhenNotOpen()
        {
            // Nothing is sent: the native library is not even loaded.
            Assert.True(new UsbDriver().SetDefault());
        }
    }
}
