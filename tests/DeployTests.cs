/*
 * Runs ConsoleDeploy and ScriptExecuter inside the test process against the server that the shared
 * SqlServerFixture starts. The tests cover an update of a missing database, a failing data batch,
 * an exception in a background run, GO splitting, Abort and DropDataBase. Each test first installs
 * TestSettings, so the sample package's settings apply with that test's overrides. It then builds
 * a deploy through NewDeploy, with the scripts written to files, and reads the trace through
 * TraceCapture. The database state is checked afterwards with the fixture's Query and
 * DatabaseExists, outside the capture.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Threading;
using Green.TelveVik;
using Xunit;

namespace Green.DbTools.Tests
{
  /// <summary>
  /// The deploy engine inside the test process, with the scripts handed over as files.
  /// </summary>
  [Collection("server")]
  public class DeployTests
  {
    /// <summary>
    /// The one fixture instance shared by every class of the "server" collection.
    /// </summary>
    readonly SqlServerFixture _server;

    public DeployTests(SqlServerFixture server) { _server = server; }

    /// <summary>
    /// Writes each script text to a file of its own under the fixture's data folder and points the
    /// deploy at it. An empty text still gives an empty file.
    /// </summary>
    ConsoleDeploy NewDeploy(string database, string schema, string data)
    {
      var deploy = new ConsoleDeploy();
      deploy.Server = _server.Server;
      deploy.User = SqlServerFixture.User;
      deploy.Password = SqlServerFixture.Password;
      deploy.Database = database;
      deploy.SchemaFile = _server.TempScript(schema);
      deploy.DataFile = _server.TempScript(data);
      return deploy;
    }

    [Fact]
    public void An_update_of_a_missing_database_creates_nothing_and_ends_in_error()
    {
      // With OperationType set to Update, the deploy must find the database already on the server.
      TestSettings.Use().Set("OperationType", "Update");
      using (var trace = new TraceCapture())
      {
        var deploy = NewDeploy("NoSuchDb", "CREATE TABLE [T] ([x] INTEGER)\nGO\n", "");
        // Execute returns false here. The failing data batch below instead returns true with
        // EndedInError set, so each test checks both values.
        Assert.False(deploy.Execute(false));
        Assert.True(deploy.EndedInError);
        Assert.Contains("Database \"NoSuchDb\" does not exist. An update procedure cannot take place.", trace.Text);
      }
      // Checked after the capture ends, straight on the server: no database was created.
      Assert.False(_server.DatabaseExists("NoSuchDb"));
    }

    [Fact]
    public void A_failing_data_batch_rolls_back_the_whole_data_script()
    {
      TestSettings.Use();
      using (var trace = new TraceCapture())
      {
        // The first two inserts succeed. The third targets a table that the schema never creates.
        var deploy = NewDeploy("Rollback", "CREATE TABLE [Items] ([x] INTEGER)\nGO\n",
          "INSERT INTO [Items] VALUES (1)\nGO\nINSERT INTO [Items] VALUES (2)\nGO\nINSERT INTO [Missing] VALUES (3)\nGO\n");
        var failed = new List<string>();
        deploy.Executor.Error += (ex, info) => failed.Add(info);

        // Execute returns true although the run failed. Only EndedInError and the trace report the
        // failure.
        Assert.True(deploy.Execute(false));
        Assert.True(deploy.EndedInError);
        // Only the third batch fails. Its text comes without the GO line, with its line ending
        // turned into Environment.NewLine.
        Assert.Equal(new[] { "INSERT INTO [Missing] VALUES (3)" + Environment.NewLine }, failed);
        Assert.Contains("Operation completed with errors!", trace.Text);
      }
      // The two earlier inserts are gone too, so the data script ran as one transaction.
      Assert.Empty(_server.Query("Rollback", "SELECT [x] FROM [Items]"));

      // With no Error handler, a failing batch still rolls back and the run returns false.
      var unhandled = new ScriptExecuter(Utils.GetConnection(_server.Server, false, SqlServerFixture.User, SqlServerFixture.Password, "Rollback"));
      // The executer connects straight to the Rollback database and has no Error handler attached.
      Assert.False(unhandled.ExecuteScript("INSERT INTO [Items] VALUES (4)\nGO\nINSERT INTO [Missing] VALUES (5)\nGO\n"));
      Assert.Empty(_server.Query("Rollback", "SELECT [x] FROM [Items]"));
    }

    [Fact]
    public void An_asynchronous_run_that_throws_ends_in_error_and_a_handler_added_again_runs_once_a_run()
    {
      TestSettings.Use();
      var deploy = NewDeploy("Thrown", "", "");
      // Points the schema at a file that was never written, so the background run fails while
      // reading it.
      deploy.SchemaFile = Path.Combine(_server.DataDir, "missing.sql");
      int calls = 0;
      var completed = new AutoResetEvent(false);
      RunWorkerCompletedEventHandler handler = (sender, e) => { calls++; completed.Set(); };

      using (var trace = new TraceCapture())
        for (int run = 1; run <= 2; run++)
        {
          // Removing before adding keeps exactly one subscription, however many runs the loop
          // makes.
          deploy.work_complete -= handler;
          deploy.work_complete += handler;
          // Execute(true) returns at once. The wait on the event then blocks until work_complete
          // has fired for this run.
          Assert.True(deploy.Execute(true));
          Assert.True(completed.WaitOne(30000));
          Assert.True(deploy.EndedInError);
          Assert.Contains("Operation completed with errors!", trace.Text);
          Assert.DoesNotContain("All operations completed successfully.", trace.Text);
        }
      // Gives the handler half a second to pass two calls. A third call would mean one run fired
      // work_complete twice.
      Assert.False(SpinWait.SpinUntil(() => calls > 2, 500));
    }

    [Fact]
    public void Only_an_exact_GO_line_splits_and_the_text_after_the_last_GO_runs()
    {
      // Only the executer runs here, so the database is created by hand.
      _server.Query("master", "CREATE DATABASE [Split]");
      var executer = new ScriptExecuter(Utils.GetConnection(_server.Server, false, SqlServerFixture.User, SqlServerFixture.Password, "Split"));
      int steps = 0;
      string failed = null;
      // Keeps only the last step number reported.
      executer.Progress += (sender, step) => steps = step;
      executer.Error += (ex, info) => failed = info;

      // The script has a create batch, an insert, an empty batch between two GO lines, and a final
      // insert with no GO after it.
      Assert.True(executer.ExecuteScript(
        "CREATE TABLE [T] ([x] INTEGER)\nGO\nINSERT INTO [T] VALUES (1)\nGO\n\nGO\nINSERT INTO [T] VALUES (2)\n"));
      // Both rows exist, so the text after the last GO was executed as well.
      Assert.Equal(2, steps);
      Assert.Equal(2, _server.Query("Split", "SELECT [x] FROM [T]").Count);

      // Lower case, indented or trailing-space forms are sent as SQL, in one batch.
      Assert.False(executer.ExecuteScript("SELECT 1\ngo\n GO\nGO \nSELECT 2\n"));
      // The whole script reached the server as one failing batch. Its lines are joined with
      // Environment.NewLine, and it ends with one.
      Assert.Equal(string.Join(Environment.NewLine, "SELECT 1", "go", " GO", "GO ", "SELECT 2", ""), failed);
    }

    [Fact]
    public void Abort_stops_after_the_batch_in_progress_and_rolls_back_its_transaction()
    {
      TestSettings.Use();
      // Thirty inserts, each one a batch of its own.
      string data = string.Concat(Enumerable.Range(1, 30).Select(i => $"INSERT INTO [Rows] VALUES ({i})\nGO\n"));
      var deploy = NewDeploy("Aborted", "CREATE TABLE [Rows] ([x] INTEGER)\nGO\n", data);
      int batches = 0;
      deploy.Executor.Progress += (sender, step) =>
      {
        // Counts only batches run while UseTransaction is set. On the third, Abort is called from
        // inside the Progress handler, on the deploy's worker thread.
        if (deploy.Executor.UseTransaction && ++batches == 3)
          deploy.Abort();
      };
      var completed = new ManualResetEvent(false);
      deploy.work_complete += (sender, e) => completed.Set();

      using (var trace = new TraceCapture())
      {
        Assert.True(deploy.Execute(true));
        Assert.True(completed.WaitOne(30000));
        Assert.Contains("Operation Aborted by user!", trace.Text);
        // Neither the success summary nor the error summary is traced after an abort.
        Assert.DoesNotContain("completed", trace.Text);
      }
      // No batch reported progress after the abort.
      Assert.Equal(3, batches);
      // The two or three inserts that ran were rolled back with the transaction.
      Assert.Empty(_server.Query("Aborted", "SELECT [x] FROM [Rows]"));
    }

    [Fact]
    public void DropDataBase_drops_the_database_of_the_deploy_and_an_unnamed_script_is_skipped()
    {
      // An empty DataResource makes the deploy skip the data script, although DataFile names a
      // file whose text is not SQL.
      TestSettings.Use().Set("DataResource", "");
      using (var trace = new TraceCapture())
      {
        var deploy = NewDeploy("Dropped", "CREATE TABLE [T] ([x] INTEGER)\nGO\n", "not SQL at all\nGO\n");
        Assert.True(deploy.Execute(false));
        Assert.False(deploy.EndedInError);
        // No step mentions the data file, and the run ends without error.
        Assert.DoesNotContain("data file", trace.Text);
        Assert.True(_server.DatabaseExists("Dropped"));

        // Drops the database named by the deploy's own Database, on its Server.
        deploy.DropDataBase();
      }
      Assert.False(_server.DatabaseExists("Dropped"));
    }
  }
}
