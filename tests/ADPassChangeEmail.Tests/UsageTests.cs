/*
 * Runs the program with zero and with three arguments, and expects the usage prompt and no log
 * file.
 */
using System.IO;
using Xunit;

namespace ADPassChangeEmail.Tests
{
    public class UsageTests
    {
        [Theory]
        [InlineData]
        [InlineData("jdoe", "example.org", "administrator")]
        public void TooFewArgumentsPrintUsageAndLogNothing(params string[] args)
        {
            string folder = Run.NewFolder();
            Assert.Contains("Please enter username", Run.Program(folder, args));
            Assert.False(File.Exists(Path.Combine(folder, Run.Log)));
        }
    }
}
