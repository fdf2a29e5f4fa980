using Xunit;

namespace xCall.Tests
{
	public class SettingsTests
	{
		[Fact]
		public void Placeholder()
		{
			Assert.True(true);
		}
	}
}
