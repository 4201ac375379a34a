using Xunit;

namespace TelviVan.Tests
{
    public class RulesTests
    {
        [Fact]
        public void CodesAreExactlyFourAsciiDigits()
        {
            Assert.True(Codes.Valid("4827"));
            Assert.False(Codes.Valid("482"));
            Assert.False(Codes.Valid("48271"));
            Assert.False(Codes.Valid("48a7"));
            Assert.False(Codes.Valid("٤٨٢٧"));
            Assert.False(Codes.Valid(null));
        }
    }
}
