using Xunit;
namespace Plugin.Tests { public class SmokeTests { [Fact] public void Runs() => Assert.True(true); } }
