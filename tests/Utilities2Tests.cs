/*
 * Checks with xUnit that GetString returns an equal string.
 */
using Xunit;

namespace Tests
{
    public class Utilities2Tests
    {
        [Fact]
        public void GetString_ReturnsInputUnchanged()
        {
            // Leading and trailing spaces and non-ASCII characters would expose trimming or
            // encoding changes.
            string input = " 中文 text 1 ";

            Assert.Equal(input, ClassLibrary1.Utilities2.GetString(input));
        }
    }
}
