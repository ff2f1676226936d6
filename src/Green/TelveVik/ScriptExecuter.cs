/*
 * Runs a SQL script over one SqlConnection, split into batches at lines reading GO, optionally
 * inside a serializable transaction. The public overloads wrap a file, a string or a stream in a
 * reader and share one loop. That loop reports each completed batch through Progress, and each
 * failing batch, with its text, through Error. Setting Abort while a run is in progress stops it
 * after the current batch and rolls back.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.Text;
using System.IO;


namespace Green.TelveVik
{

  public class ScriptExecuter
  {
    public delegate void OnErrorHandler(Exception ex, string info);
    public delegate void ProgressHandler(object sender, int e);

    private SqlConnection _con = null;
    /// <summary>
    /// Static, so the step count is shared by all instances and reset by any run.
    /// </summary>
    private static int _currentStep;
    private string _scriptFile = string.Empty;
    private bool _abort = false;

    private bool _useTransaction = true;

    public ScriptExecuter()
    {
    }

    public ScriptExecuter(SqlConnection con)
    {
      _con = con;
    }

    public ScriptExecuter(SqlConnection con, string scriptFile)
    {
      _con = con;
      _scriptFile = scriptFile;
    }


    private void OnProgress()
    {
      if (work_progress != null)
      {
        _currentStep += 1;
        work_progress(this, _currentStep);
      }
    }

    public event ProgressHandler Progress
    {
      add { work_progress += value; }
      remove { work_progress -= value; }
    }

    private ProgressHandler work_progress;

    public event OnErrorHandler Error
    {
      add { work_error += value; }
      remove { work_error -= value; }
    }

    private OnErrorHandler work_error;

    public SqlConnection Connection
    {
      get { return _con; }
      set { _con = value; }
    }

    public bool UseTransaction
    {
      get { return _useTransaction; }
      set { _useTransaction = value; }
    }

    public string ScriptFile
    {
      get { return _scriptFile; }
      set { _scriptFile = value; }
    }

    public bool Abort
    {
      get { return _abort; }
      set { _abort = value; }
    }

    public bool ExecuteScript()
    {
      return ExecuteScript(new StreamReader(_scriptFile));
    }

    public bool ExecuteScript(string script)
    {
      return ExecuteScript(new StringReader(script));
    }

    public bool ExecuteScript(Stream script)
    {
      return ExecuteScript(new StreamReader(script));
    }

    private bool ExecuteScript(TextReader sr)
    {
      _currentStep = 0;
      StringBuilder sb = new StringBuilder();
      string buffer = string.Empty;
      bool mustclose = true;

      SqlCommand cmd = new SqlCommand();
      cmd.Connection = _con;
      cmd.Connection.StatisticsEnabled = false;

      // A connection the caller had open is left open; only one opened here is closed, whether the
      // run ends well or not.
      if (_con.State == System.Data.ConnectionState.Closed)
        _con.Open();
      else
        mustclose = false;

      if (UseTransaction)
        cmd.Transaction = cmd.Connection.BeginTransaction(IsolationLevel.Serializable);

      // Peek is negative at the end of input, which ends the loop.
      while (sr.Peek() > 0)
      {
        buffer = sr.ReadLine();
        // Only a line that is exactly GO, in upper case with no spaces, ends a batch; every other
        // line is collected.
        if (buffer != "GO")
        {
          sb.AppendLine(buffer);
          continue;
        }

        // A batch under five characters is neither run nor cleared, so its text is sent along with
        // the next batch.
        if (sb.Length < 5) continue;

        cmd.CommandText = sb.ToString();

        try
        {
          cmd.ExecuteNonQuery();
          OnProgress();
        }
        catch (Exception ex)
        {
          if (work_error != null)
            work_error(ex, cmd.CommandText);
          if (UseTransaction)
            cmd.Transaction.Rollback();
          if (mustclose)
            _con.Close();
          sr.Close();
          return false;
        }

        sb.Length = 0;

        // Abort is checked only after a batch succeeds, so the current batch finishes before the
        // rollback.
        if (_abort)
        {
          if (UseTransaction)
            cmd.Transaction.Rollback();
          if (mustclose)
            _con.Close();
          sr.Close();
          return false;
        }
      }


      // Text after the last GO runs as a final batch, without a progress event. For example, a
      // script with one GO line and text after it gives two commands and one progress event.
      if (sb.Length > 0)
        try
        {
          cmd.CommandText = sb.ToString();
          cmd.ExecuteNonQuery();
        }
        catch (Exception ex)
        {
          if (work_error != null)
            work_error(ex, cmd.CommandText);
          if (UseTransaction)
            cmd.Transaction.Rollback();
          if (mustclose)
            _con.Close();
          sr.Close();
          return false;
        }

      // The commit happens only after every batch has run.
      if (UseTransaction)
        cmd.Transaction.Commit();

      if (mustclose)
        _con.Close();

      sr.Close();
      return true;
    }
  }
}
