/*
 * Helpers for the deploy: removing files left in a temp subfolder, and building SQL Server
 * connections.
 */
using System.IO;
using System.IO.Compression;
using System.Data.SqlClient;

namespace Green.DbTools
{
	public static class Utils
	{
		public static void CleanUp(string dir)
		{
			string tempDir = System.IO.Path.GetTempPath() + dir;

			if( Directory.Exists(tempDir) )
			{				
				// Only files directly in the folder are removed, and a file that cannot be deleted
				// is skipped silently.
				string[] files = Directory.GetFiles(tempDir);

				foreach( string file in files )
				{
					try{ File.Delete(file); }
					catch{}
				}
			}
		}

    public static SqlConnection GetConnection(
      string server,
      bool windowsIntegratedSecurity,
      string user,
      string password,
      string db)
    {
      SqlConnectionStringBuilder sb = new SqlConnectionStringBuilder();
      sb.DataSource = server;

      // With integrated security, user and password are left out of the connection string.
      if (windowsIntegratedSecurity)
        sb.IntegratedSecurity = true;
      else
      {
        sb.IntegratedSecurity = false;
        sb.UserID = user;
        sb.Password = password;
      }

      sb.InitialCatalog = db;
      sb.ApplicationName = "SqlExecuter";
      // Open gives up after 10 seconds on an unreachable server.
      sb.ConnectTimeout = 10;

      return new SqlConnection(sb.ConnectionString);
    }

	}
}
