/*
 * Checks when a restart argument gets wrapped in quotes: plain text and backslash paths pass
 * unchanged, while spaces, embedded quotes or an empty string force quoting.
 */
using Rendario.Common;
using Xunit;

namespace Maps.Tests.Rendario
{
    public class CommandLineArgumentTests
    {
        [Fact]
        public void RestartArgumentIsQuotedOnlyWhereItWouldBeSplitOrLoseCharacters()
        {
            Assert.Equal("-project", CommandLineArgument.Quote("-project"));
            Assert.Equal(@"C:\Data\a.maps", CommandLineArgument.Quote(@"C:\Data\a.maps"));
            // The trailing backslash is doubled because it would otherwise escape the closing
            // quote.
            Assert.Equal("\"C:\\My Projects\\\\\"", CommandLineArgument.Quote(@"C:\My Projects\"));
            Assert.Equal("\"say \\\"hi\\\\\\\"\"", CommandLineArgument.Quote("say \"hi\\\""));
            Assert.Equal("\"\"", CommandLineArgument.Quote(""));
        }
    }
}
