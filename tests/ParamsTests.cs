/*
 * Checks how Params parses switches. A value may follow a colon or come as the next argument, and
 * keys are matched in any case. The tests also cover a repeated switch, no switches at all, and an
 * unknown switch.
 */
using System;
using Xunit;

namespace Green.DbTools.Tests
{
  public class ParamsTests
  {
    [Fact]
    public void Switches_take_their_value_after_a_colon_or_as_the_next_argument_whatever_the_case_of_the_key()
    {
      // The sequence "/Password", ":", "pw" shows that a lone colon argument is passed over and
      // the value is taken from the argument after it.
      var p = new Params(new[] { "/SERVER:localhost,1433", "/user", "sa", "/Password", ":", "pw", "/database:Demo", "/silent", "/errorfile:/tmp/err.log" });
      Assert.Equal("localhost,1433", p.Server);
      Assert.Equal("sa", p.User);
      Assert.Equal("pw", p.Password);
      Assert.Equal("Demo", p.Database);
      Assert.Equal("/tmp/err.log", p.ErrorFile);
      Assert.True(p.Silent);
      Assert.False(p.WinAuth);
      Assert.True(p.HasValues);
      Assert.Equal(string.Empty, p.Errors);

      // A value keeps its colons and spaces, after a colon or as the next argument.
      var whole = new Params(new[] { "/password:pa:ss w", "/user", "a b:c" });
      Assert.Equal("pa:ss w", whole.Password);
      Assert.Equal("a b:c", whole.User);
    }

    [Fact]
    public void A_repeated_switch_keeps_its_last_value_and_no_switch_leaves_no_values()
    {
      Assert.Equal("second", new Params(new[] { "/database:first", "/database:second" }).Database);
      // With no arguments, nothing is set and ErrorFile stays null.
      var none = new Params(new string[0]);
      Assert.False(none.HasValues);
      Assert.Null(none.ErrorFile);
    }

    [Fact]
    public void An_unknown_switch_throws_Invalid_parameter()
    {
      var ex = Assert.Throws<Exception>(() => new Params(new[] { "/silent", "/Foo:1" }));
      // The message shows the key in lower case, without its value, and ends with a newline.
      Assert.Equal("Invalid parameter: '/foo'\n", ex.Message);
    }
  }
}
