/*
 * Runs a deploy with no user interface. Progress and errors go to the trace output through
 * ConsoleProgress. A missing database is created at once, unless the resource settings mark the
 * run as an update.
 */
using System;
using System.Data.SqlClient;

namespace Green.DbTools
{
  public class ConsoleDeploy : Deploy
  {

    public ConsoleDeploy()
    {
      ProgressType = new ConsoleProgress();
    }

    public override void OnException(Exception ex)
    {
      _error = true;
      System.Diagnostics.Trace.WriteLine(ex.Message);
    }

    public override bool OnDataBaseNotExists(SqlConnection con)
    {
      if (Settings.OperationType == "Update")
      {
        System.Diagnostics.Trace.WriteLine(string.Format(
          "Database \"{0}\" does not exist. An update procedure cannot take place.", Database));
        _error = true;
        return false;
      }

      DataBaseCreated = true;
      CreateDataBase(Database, con);
      // Closes the master connection that Execute opened; the scripts later run over their own
      // connection to the new database.
      con.Close();
      System.Diagnostics.Trace.WriteLine(string.Format("Database {0} created.", Database));
      return true;
    }

  }
}
