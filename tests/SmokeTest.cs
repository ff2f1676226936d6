using Xunit;
namespace Green.DbTools.Tests
{
  public class SmokeTest
  {
    [Fact]
    public void Params_parse() { Assert.Equal("x", new Params(new[] { "/database:x" }).Database); }
  }
}
