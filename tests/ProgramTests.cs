/*
 * Runs package.exe under mono as a separate process against the fixture's server, then reads its
 * console output and exit code. One test instead calls Program.Main in this process to read the
 * help text. The silent deploy creates a database and runs the package's own scripts, and a second
 * run on the same database checks the error output and the error file.
 */
using System.IO;
using Xunit;

namespace Green.DbTools.Tests
{
  /// <summary>
  /// package.exe run as a user runs it, against the SQL Server stand-in.
  /// </summary>
  [Collection("server")]
  public class ProgramTests
  {
    readonly SqlServerFixture _server;

    public ProgramTests(SqlServerFixture server) { _server = server; }

    string Switches(string database, string password = SqlServerFixture.Password)
    {
      // /silent makes the package run without its window, and the password defaults to the
      // fixture's.
      return $"/silent /server:{_server.Server} /user:sa /password:{password} /database:{database}";
    }

    [Fact]
    public void Silent_deploy_creates_the_database_and_runs_every_script_then_a_rerun_fails_into_the_error_file()
    {
      string output;
      Assert.Equal(0, _server.RunPackage(Switches("Shop"), out output));
      Assert.Contains("Database Shop created.", output);
      Assert.Contains("Executing schema file .........  Done.", output);
      Assert.Contains("Executing data file .........  Done.", output);
      Assert.Contains("Executing user script file .........  Done.", output);
      Assert.Contains("All operations completed successfully.", output);
      // The rows come from the package's own data scripts, not from files written by the test.
      Assert.Equal(3, _server.Query("Shop", "SELECT [Name] FROM [Customers]").Count);
      Assert.Equal("14.75", _server.Query("Shop", "SELECT [Total] FROM [CustomerTotals] WHERE [Name] = 'Alice'")[0][0]);
      Assert.Equal("After", _server.Query("Shop", "SELECT [Step] FROM [DeployLog]")[0][0]);

      // The schema script cannot run twice: its first batch fails and the run ends in error.
      string errorFile = Path.GetTempFileName();
      File.Delete(errorFile);
      // 255 is the exit code -1 as the shell sees it.
      Assert.Equal(255, _server.RunPackage(Switches("Shop") + " /errorfile:" + errorFile, out output));
      Assert.Contains("*** Error ****", output);
      Assert.Contains("already exists", output);
      Assert.Contains("Query that caused the error:" + System.Environment.NewLine + "CREATE TABLE [Customers]", output);
      Assert.Contains("Operation completed with errors!", output);
      Assert.DoesNotContain("All operations completed successfully.", output);

      string logged = File.ReadAllText(errorFile);
      Assert.Contains("*** Error ****", logged);
      Assert.Contains("Operation completed with errors!", logged);
      // The error file holds the error and the summary, but not the starting line.
      Assert.DoesNotContain("Starting Deploy", logged);
    }

    [Fact]
    public void Help_prints_the_usage_line_on_the_console_side()
    {
      // Console mode sends Main to the console side, whose output is captured here.
      TestSettings.Use().Set("Mode", "Console");
      var console = new StringWriter();
      var stdout = System.Console.Out;
      System.Console.SetOut(console);
      try
      {
        ProgramAccess.Main("/help");
      }
      finally
      {
        System.Console.SetOut(stdout);
        // Clears every Trace listener, so nothing registered during Main stays in place for later
        // tests.
        System.Diagnostics.Trace.Listeners.Clear();
      }
      Assert.Contains("package.exe [/silent /winauth /user:user /password:password /database:database /server:server /help /errorfile:filename", console.ToString());
    }

    [Fact]
    public void A_wrong_switch_is_reported_with_exit_code_minus_one()
    {
      string output;
      Assert.Equal(255, _server.RunPackage("/foo:bar", out output));
      Assert.Contains("Invalid parameter: '/foo'", output);
    }

    [Fact]
    public void A_refused_login_is_reported_with_exit_code_minus_one()
    {
      string output;
      // A wrong password fails the login, so the database is never created.
      Assert.Equal(255, _server.RunPackage(Switches("Shop2", "wrong"), out output));
      Assert.Contains("Login failed for user 'sa'.", output);
      Assert.False(_server.DatabaseExists("Shop2"));
    }
  }
}
