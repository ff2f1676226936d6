/*
 * Drives the WinForms side through the forms' own code: _frmMain, frmProgress, ListViewProgress
 * and WinDeploy. Private controls and handlers are reached through ProgramAccess reflection.
 * NewMain sets Program's static switches and Deploy before building the window, so its constructor
 * reads them, and it keeps the WinDeploy in _deploy so a test can point it at scripts. Modal
 * windows and calls from other threads only make progress while the UI thread handles messages.
 * Several tests therefore pump with Application.DoEvents or with a Timer that fires inside the
 * modal loop.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using Xunit;

namespace Green.DbTools.Tests
{
  /// <summary>
  /// The window side, driven through the forms' own code (a display is needed: xvfb-run).
  /// </summary>
  [Collection("server")]
  public class FormTests
  {
    readonly SqlServerFixture _server;

    public FormTests(SqlServerFixture server) { _server = server; }

    /// <summary>
    /// The WinDeploy most recently handed to Program. Each NewMain replaces it.
    /// </summary>
    WinDeploy _deploy;

    /// <summary>
    /// The switches and the deploy must be in place before the constructor runs, because the window
    /// fills its fields from them.
    /// </summary>
    _frmMain NewMain(params string[] switches)
    {
      ProgramAccess.SetParams(switches);
      ProgramAccess.SetDeploy(_deploy = new WinDeploy());
      return new _frmMain(false);
    }

    static T Field<T>(object form, string name) { return ProgramAccess.Field<T>(form, name); }

    [Fact]
    public void The_main_window_fills_its_fields_from_switches_and_settings_and_draws_the_banner()
    {
      TestSettings.Use();
      // No /user switch is given, so the user name comes from the sample settings.
      var main = NewMain("/server:dbhost", "/password:pw");
      main.Show();
      Application.DoEvents();
      Assert.Equal("dbhost", Field<TextBox>(main, "_txtServer").Text);
      Assert.Equal("sa", Field<TextBox>(main, "_txtUser").Text);
      Assert.Equal("pw", Field<TextBox>(main, "_txtPassword").Text);
      Assert.True(Field<RadioButton>(main, "_rbSQLAuth").Checked);
      // In the default operation the database box shows "(New Database)", and the new name comes
      // from the settings.
      Assert.Equal("(New Database)", Field<ComboBox>(main, "_cmbDatabase").Text);
      Assert.Equal("Demo", Field<TextBox>(main, "_txtNew").Text);
      Assert.Equal("Deploy", Field<Button>(main, "_btnDeploy").Text);
      var banner = (Bitmap)Field<PictureBox>(main, "_pbBanner").Image;
      // Looks along row 15 of the banner image for a dark pixel, which shows something was drawn
      // on it.
      Assert.Contains(Enumerable.Range(0, banner.Width), x => banner.GetPixel(x, 15).GetBrightness() < 0.5);
      main.Close();

      // Update with Windows authentication: the database box shows the existing name, and the
      // button reads Update.
      TestSettings.Use().Set("OperationType", "Update").Set("WinAuth", true).Set("DefaultUser", "");
      main = NewMain();
      main.Show();
      Application.DoEvents();
      Assert.Equal("Demo", Field<ComboBox>(main, "_cmbDatabase").Text);
      Assert.True(Field<RadioButton>(main, "_rbWinAuth").Checked);
      Assert.Equal("Update", Field<Button>(main, "_btnDeploy").Text);
      main.Close();
    }

    [Fact]
    public void Validation_marks_an_invalid_server_or_database_name()
    {
      TestSettings.Use();
      var main = NewMain();
      main.Show();
      var errors = Field<ErrorProvider>(main, "_err");
      Assert.True(main.IsValid());

      // A server name containing a space and a database name containing "--" must both be
      // rejected.
      Field<TextBox>(main, "_txtServer").Text = "db host";
      Field<TextBox>(main, "_txtNew").Text = "Demo--x";
      Assert.False(main.IsValid());
      Assert.Equal("Invalid server", errors.GetError(Field<TextBox>(main, "_txtServer")));
      Assert.Equal("Invalid database.", errors.GetError(Field<TextBox>(main, "_txtNew")));

      // Surrounding spaces are accepted. A comma and an empty name are not.
      Assert.True(main.isValidDb(" Demo_1 "));
      Assert.False(main.isValidDb("localhost,1433"));
      Assert.False(main.isValidDb(""));
      main.Close();
    }

    [Fact]
    public void Opening_the_database_list_lists_the_servers_databases_after_New_Database()
    {
      TestSettings.Use();
      _server.Query("master", "CREATE DATABASE [Listed]");
      var main = NewMain("/server:" + _server.Server, "/user:sa", "/password:" + SqlServerFixture.Password);
      var list = Field<ComboBox>(main, "_cmbDatabase");

      // Calls the dropdown handler directly with null sender and arguments. It fills the list by
      // querying the server named in the fields.
      ProgramAccess.Call(main, "cmbDatabase_dropdown", null, null);
      var names = list.Items.Cast<object>().Select(list.GetItemText).ToList();
      // The "(New Database)" entry stays first, ahead of the server's databases.
      Assert.Equal("(New Database)", names[0]);
      Assert.Contains("Listed", names);
      Assert.Contains("master", names);

      Field<TextBox>(main, "_txtPassword").Text = "wrong";
      ProgramAccess.Call(main, "cmbDatabase_dropdown", null, null);
      // A refused login is shown on the server box, not on the password box.
      Assert.Equal("Can't connect to server", Field<ErrorProvider>(main, "_err").GetError(Field<TextBox>(main, "_txtServer")));
    }

    [Fact]
    public void A_window_deploy_lists_each_step_as_done_then_the_summary()
    {
      TestSettings.Use();
      _server.Query("master", "CREATE DATABASE [Windowed]");
      var list = new ListView { Width = 300 };
      var deploy = new WinDeploy
      {
        Server = _server.Server, User = SqlServerFixture.User, Password = SqlServerFixture.Password, Database = "Windowed",
        SchemaFile = _server.TempScript("CREATE TABLE [T] ([x] INTEGER)\nGO\n"),
        DataFile = _server.TempScript("INSERT INTO [T] VALUES (1)\nGO\n"),
        ProgressType = new ListViewProgress(list)
      };
      deploy.Executor.Error += (ex, info) => { };
      Assert.True(deploy.Execute(false));
      // Each row reads as its step text and its status column, joined by a bar.
      var rows = list.Items.Cast<ListViewItem>().Select(i => i.Text + "|" + i.SubItems[1].Text).ToArray();
      // A blank row separates the steps from the summary row.
      Assert.Equal(new[] {
        "Initializing schema file|Done.", "Executing schema file|Done.", "Initializing data file|Done.", "Executing data file|Done.",
        "|", "All operations completed successfully.|" }, rows);

      // The same schema again fails: the failing step stays open and the summary reports errors.
      deploy.ProgressType = new ListViewProgress(list);
      // The fresh ListViewProgress starts the same list over, so only the second run's rows
      // remain.
      Assert.True(deploy.Execute(false));
      rows = list.Items.Cast<ListViewItem>().Select(i => i.Text + "|" + i.SubItems[1].Text).ToArray();
      // The failing step gets no "Done." and the data steps never appear.
      Assert.Equal(new[] { "Initializing schema file|Done.", "Executing schema file|", "|", "Operation terminated with errors!|" }, rows);
    }

    [Fact]
    public void A_window_deploy_closes_the_window_after_a_success_and_shows_a_script_error_in_the_error_window()
    {
      TestSettings.Use();
      _server.Query("master", "CREATE DATABASE [Clicked]");
      // Points the window at an existing database on the fixture's server.
      string[] switches = { "/server:" + _server.Server, "/user:sa", "/password:" + SqlServerFixture.Password, "/database:Clicked" };
      var main = NewMain(switches);
      main.Show();
      var errors = new List<string>();
      var bars = new List<int>();
      var progress = Field<frmProgress>(main, "_progress");
      // The WinForms Timer ticks on the UI thread inside the progress window's modal loop. It
      // records each error window's text with the bar value, closes that window, and clicks Close
      // once the run is over.
      var timer = new Timer { Interval = 50 };
      timer.Tick += (sender, e) =>
      {
        foreach (var error in Application.OpenForms.OfType<OnError>().ToList())
        {
          errors.Add(error.ErrorText);
          bars.Add(progress._progressBar.Value);
          error.Close();
        }
        // The button reads "Close" only once the run has ended.
        if (progress.Visible && progress._btnClose.Text == "Close")
          progress._btnClose.PerformClick();
      };
      timer.Start();
      string schema = _server.TempScript("CREATE TABLE [T] ([x] INTEGER)\nGO\n");
      _deploy.SchemaFile = schema;
      _deploy.DataFile = _server.TempScript("INSERT INTO [T] VALUES (1)\nGO\n");
      // Deploy returns only after the progress window has closed.
      ProgramAccess.Call(main, "Deploy", false);
      Assert.Equal(DialogResult.OK, progress.DialogResult);
      // After a successful deploy the main window is disposed.
      Assert.True(main.IsDisposed);
      Assert.Empty(errors);
      Assert.Equal("All operations completed successfully.", progress._lvProgress.Items.Cast<ListViewItem>().Last().Text);

      // The same schema again fails, twice: each time the error window shows the message and the
      // query while the bar of the new run stands at zero, and the window stays open.
      main = NewMain(switches);
      main.Show();
      progress = Field<frmProgress>(main, "_progress");
      _deploy.SchemaFile = schema;
      for (int run = 1; run <= 2; run++)
      {
        // Each failing run shows one error window and ends the progress window with Cancel.
        ProgramAccess.Call(main, "Deploy", false);
        Assert.Equal(DialogResult.Cancel, progress.DialogResult);
      }
      timer.Stop();
      Assert.False(main.IsDisposed);
      Assert.Equal(2, errors.Count);
      // The error text shows the server's message, a blank line, then the batch that failed.
      Assert.All(errors, error => Assert.Contains("already exists'." + Environment.NewLine + Environment.NewLine + "CREATE TABLE [T]", error));
      // The bar stood at zero whenever an error window opened, in both runs.
      Assert.Equal(new[] { 0, 0 }, bars);
      Assert.Equal("Operation terminated with errors!", progress._lvProgress.Items.Cast<ListViewItem>().Last().Text);
      main.Close();
    }

    [Fact]
    public void The_deploy_thread_hands_its_progress_to_the_progress_windows_own_thread()
    {
      TestSettings.Use();
      var main = NewMain();
      var window = Field<frmProgress>(main, "_progress");
      window.Show();
      var progress = new ListViewProgress(window._lvProgress);
      // Two tasks call the progress list and the progress handler from pool threads, as the deploy
      // thread would.
      var worker = Task.WhenAll(
        Task.Run(() => progress.AddProgress("Executing data file")),
        Task.Run(() => ProgramAccess.Call(main, "_deploy_Progress", null, 0)));
      // The window's thread does not pump yet, so the workers wait and nothing is painted from them.
      Assert.False(worker.Wait(300));
      // Neither call has changed the window while its thread is not handling messages.
      Assert.Empty(window._lvProgress.Items);
      Assert.Equal(0, window._progressBar.Value);
      // Pumps messages on this thread until both handed-over calls have run.
      while (!worker.IsCompleted)
        Application.DoEvents();
      worker.Wait();
      Assert.Equal("Executing data file", window._lvProgress.Items[0].Text);
      // One progress call advances the bar by exactly one Step.
      Assert.Equal(window._progressBar.Step, window._progressBar.Value);
      window.Close();
    }

    [Fact]
    public void The_progress_window_estimates_the_time_left_from_the_total_steps()
    {
      TestSettings.Use();
      var progress = new frmProgress();
      var timeLeft = Field<Label>(progress, "_lblTimeLeft");
      progress._progressBar.Maximum = 1000;
      // Maximum 1000 gives the first guess before any step is done.
      progress.StartTimeEstimator();
      Assert.Equal("Time left: 2 min: 30 seconds", timeLeft.Text);
      // A tick before the first step keeps the guess and the timer; the next one estimates from the
      // steps done in the seconds gone by.
      ProgramAccess.Call(progress, "_timer_Tick", null, null);
      Assert.True(Field<Timer>(progress, "_timer").Enabled);
      Assert.Equal("Time left: 2 min: 30 seconds", timeLeft.Text);
      // After ten steps, the next tick replaces the guess with an estimate from the elapsed time.
      progress._progressBar.Value = 10;
      ProgramAccess.Call(progress, "_timer_Tick", null, null);
      Assert.Equal("Time left: 3 min: 19 seconds", timeLeft.Text);
      progress.StopTimer();
      // StopTimer sets the time left to zero.
      Assert.Equal("Time left: 0 seconds", timeLeft.Text);

      // A package that counts no steps keeps its first guess as well.
      progress._progressBar.Maximum = 0;
      progress.StartTimeEstimator();
      ProgramAccess.Call(progress, "_timer_Tick", null, null);
      Assert.Equal("Time left: 0 seconds", timeLeft.Text);
    }
  }
}
