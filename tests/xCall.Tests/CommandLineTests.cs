/*
 * Checks that CommandLine.Parse reads each slash option and the trailing number into static
 * members, then parses a second list of four bare arguments to see what a new call keeps.
 */
using Xunit;

namespace xCall.Tests
{
	public class CommandLineTests
	{
		[Fact]
		public void OptionsAndTheNumberAreRead()
		{
			CommandLine.Parse(new[] { "/settings:test.xml", "/DEBUG:c:\\tmp\\x.log", "/autodial:201", "/autoanswer", "/multi", "tel:+41%2044%20123" });
			Assert.Equal("test.xml", CommandLine.SettingsFile);
			Assert.Equal("c:\\tmp\\x.log", CommandLine.debugFile);
			Assert.Equal("201", CommandLine.autoDial);
			Assert.True(CommandLine.AutoAnswer);
			Assert.True(CommandLine.MultipleInstances);
			// The expected value has the %20 escapes of the tel: argument decoded and the
			// resulting spaces dropped, while the tel: prefix and the plus sign are kept.
			Assert.Equal("tel:+4144123", CommandLine.number);

			// a number split by the shell is joined; options not given are reset
			CommandLine.Parse(new[] { "044", "123", "45", "67" });
			Assert.Equal("0441234567", CommandLine.number);
			Assert.Null(CommandLine.SettingsFile);
			Assert.False(CommandLine.AutoAnswer);
		}
	}
}
