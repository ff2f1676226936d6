/*
 * Runs a deploy with WinForms message boxes: a missing database is created only if the user
 * agrees, and a connection failure shows an error box.
 */
using System;
using System.Windows.Forms;
using System.Data.SqlClient;
using Green.DbTools;

namespace Green.DbTools
{
  public class WinDeploy : Deploy
  {

    /// <summary>
    /// ProgressType is not set here, so the caller assigns one before calling Execute.
    /// </summary>
    public WinDeploy()
    {
    }

    public override bool OnDataBaseNotExists(SqlConnection con)
    {
      if(Settings.OperationType == "Update")
      {
        MessageBox.Show(string.Format("Database \"{0}\"does not exist.{1}You can't perform an update procedure", Database, Environment.NewLine), "Question", MessageBoxButtons.OK, MessageBoxIcon.Error);
        // Refusing here does not set the error flag; Execute simply returns false.
        return false;
      }

      if (MessageBox.Show(
        string.Format("Database \"{0}\"does not exist.{1}Do you wish to create it?", Database, Environment.NewLine),
        "Question",
        MessageBoxButtons.YesNo,
        MessageBoxIcon.Question) == DialogResult.Yes)
      {
        DataBaseCreated = true;
        CreateDataBase(Database, con);
        // Closes the master connection from Execute; the scripts use their own connection.
        con.Close();
        return true;
      }
      return false;
    }

    public override void OnException(Exception ex)
    {
      System.Diagnostics.Trace.WriteLine(ex.Message);
      MessageBox.Show("Error Connecting to Server!", "Error",
        MessageBoxButtons.OK, MessageBoxIcon.Error);
    }

  }
}
