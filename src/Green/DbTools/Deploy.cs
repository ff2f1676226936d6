/*
 * Drives one database deploy. Execute connects to master and checks that the target database
 * exists; if it does not, the subclass decides what happens. It then runs the packaged scripts on
 * a worker, either in the background or on the calling thread. Each script is an embedded resource
 * named in the settings: it is copied into a hidden temp folder, un-gzipped, and fed to the
 * ScriptExecuter over a connection to the target database. The order is the optional user script,
 * the schema, the data inside a transaction, then the optional user script. Both paths share the
 * Progress object and the _error flag, which together decide the closing message.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Windows.Forms;
using System.Data;
using System.Data.SqlClient;
using System.Threading;
using Green.DbTools;
using Green.TelveVik;

namespace Green.DbTools
{
  public abstract class Deploy
  {
    /// <summary>
    /// Shared with the worker thread; Abort sets its flag, which the executor checks between
    /// batches.
    /// </summary>
    private ScriptExecuter _executor = new ScriptExecuter();
    private BackgroundWorker worker;
    private string _server = string.Empty;
    private string _database = string.Empty;
    private string _user = string.Empty;
    private string _password = string.Empty;
    private string _debugFile = string.Empty;
    /// <summary>
    /// Connection to master. Execute opens it; it is closed when the worker completes, on abort, or
    /// by the subclass after it creates the database.
    /// </summary>
    private SqlConnection _con;
    private bool _dataBaseCreated;
    private bool _winauth;
    private Progress _progress;

    /// <summary>
    /// Failures on either the calling thread or the worker set this; worker_DoWork clears it at the
    /// start of each run.
    /// </summary>
    protected bool _error;

    protected string _schemaFile = string.Empty;
    protected string _dataFile = string.Empty;
    protected string _readmeFile = string.Empty;
    protected string _extraFile = string.Empty;

    public Deploy()
    {
      worker = new BackgroundWorker();
      worker.WorkerSupportsCancellation = true;
      worker.DoWork += new DoWorkEventHandler(worker_DoWork);
      worker.RunWorkerCompleted += new RunWorkerCompletedEventHandler(
        worker_RunWorkerCompleted);
    }

    #region IDeployOperation Members

    public bool DataBaseCreated
    {
      get { return _dataBaseCreated; }
      set { _dataBaseCreated = value; }
    }

    public ScriptExecuter Executor
    {
      get { return _executor; }
      set { _executor = value; }
    }

    public string Server
    {
      get { return _server; }
      set { _server = value; }
    }

    public string Database
    {
      get { return _database; }
      set { _database = value; }
    }

    public bool Winauth
    {
      get { return _winauth; }
      set { _winauth = value; }
    }

    public string User
    {
      get { return _user; }
      set { _user = value; }
    }

    public string Password
    {
      get { return _password; }
      set { _password = value; }
    }

    public Progress ProgressType
    {
      get { return _progress; }
      set { _progress = value; }
    }

    public abstract bool OnDataBaseNotExists(SqlConnection con);

    public abstract void OnException(Exception ex);

    public bool Execute(bool asynchronous)
    {
      // The existence check and the creation run against master, because the target database may
      // not exist yet.
      _con = Utils.GetConnection(_server, _winauth, _user, _password, "master");

      try
      {
        _con.Open();
      }
      catch(Exception ex)
      {
        OnException(ex);
        return false;
      }

      // If the subclass answers false, the call ends here before any script runs, after closing
      // the master connection.
      if (!Exists(Database, _con))
        if (!OnDataBaseNotExists(_con))
        {
          _con.Close();
          return false;
        }

      //execute worker 
      if (asynchronous)
      {
        // Callers' completion handlers are attached to the worker here, not when they subscribe,
        // so they run after the class's own handler, which the constructor attached first.
        if (workers_complete != null)
          worker.RunWorkerCompleted += workers_complete;

        worker.RunWorkerAsync();
      }
      else
      {
        // The synchronous path calls both handlers directly with null arguments, which the
        // completion handler allows for, and then calls the callers' handlers with null as well.
        worker_DoWork(null, null);
        worker_RunWorkerCompleted(null, null);

        if (workers_complete != null)
          workers_complete(null, null);
      }
      return true;
    }

    private void worker_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
    {
      // A script run that threw on the worker ends the deploy in error.
      if (e != null && e.Error != null)
        _error = true;

      // After an abort no end message is written, since Abort has already written the cancel
      // message.
      if (!_executor.Abort)
      {
        if (!_error)
          _progress.EndSuccesfully();
        else
          _progress.EndError();
      }

      _con.Close();
    }

    #endregion

    #region UTILS

    #region Database

    public string DebugFile
    {
      get { return _debugFile; }
      set { _debugFile = value; }
    }

    public string ResourceToFile(string file, string resource)
    {
      // A path that is already set wins. Otherwise the resource is unpacked and un-gzipped: a
      // resource named data.sql.gz yields data.sql in the temp folder. An empty resource with no
      // path gives back the empty path.
      if (file == string.Empty && resource != string.Empty)
        file = Decompress(Extract(resource));

      return file;
    }

    private bool ExecuteFile(string resource, string file, string desc)
    {
      // An empty resource name means this script is not part of the package, and that counts as
      // success.
      if (resource != string.Empty)
      {
        _progress.AddProgress(string.Format("Initializing {0} file", desc));        
        file = ResourceToFile(file, resource);
        _executor.ScriptFile = file;
        _progress.AddProgress(string.Format("Executing {0} file", desc));
        return _executor.ExecuteScript();
      }

      return true;
    }

    public bool EndedInError
    {
      get { return _error; }
      set { _error = value; }
    }

    private void worker_DoWork(object sender, DoWorkEventArgs e)
    {
      Thread.Sleep(200);
      // Cleared at the start, so a flag set by an earlier run does not carry over.
      _error = false;
      // Unlike Execute, this connects straight to the target database, which exists by now. The
      // executor opens the connection and closes it again around each script.
      SqlConnection con = Utils.GetConnection(_server, _winauth, _user, _password, _database);

      _executor.Connection = con;
      _executor.UseTransaction = false;

      // ExtraScriptOrder is matched by prefix: a value starting with Before runs the user script
      // first, one starting with After runs it last, and any other value skips it.
      if (Settings.ExtraScriptOrder.StartsWith("Before"))
        if (!ExecuteFile(Settings.ExtraResource, _extraFile, "user script"))
        {
          _error = true;
          return;
        }

      // ejecutar script Schema
      if (!ExecuteFile(Settings.SchemaResource, SchemaFile, "schema"))
      {
        _error = true;
        return;
      }

      // Only the data script runs inside a transaction, so a failed batch rolls back all of its
      // data while the schema stays in place.
      _executor.UseTransaction = true;

      if (!ExecuteFile(Settings.DataResource, _dataFile, "data"))
      {
        _error = true;
        return;
      }
      _executor.UseTransaction = false;

      if (Settings.ExtraScriptOrder.StartsWith("After"))
        if (!ExecuteFile(Settings.ExtraResource, _extraFile, "user script"))
        {
          _error = true;
          return;
        }

      con.Close();
    }

    protected bool Exists(string dbName, SqlConnection con)
    {
      SqlCommand cmd = new SqlCommand(
        @"SELECT * FROM sysdatabases WHERE [name]= @name", con);
      // ExecuteScalar gives null when no row matches. A null name is sent as DBNull, which matches
      // no row, so it counts as absent.
      cmd.Parameters.AddWithValue("@name", (object)dbName ?? DBNull.Value);

      return (cmd.ExecuteScalar() != null);
    }

    /// <summary>
    /// Doubling each closing bracket keeps the name a single identifier: a]b becomes [a]]b].
    /// </summary>
    private static string QuoteName(string name)
    {
      return "[" + (name ?? string.Empty).Replace("]", "]]") + "]";
    }

    protected void CreateDataBase(string dbName, SqlConnection con)
    {
      SqlCommand cmd = new SqlCommand(
        string.Format(
          "CREATE DATABASE {0}",
          QuoteName(dbName)), con);

      cmd.ExecuteScalar();
    }

    public void DropDataBase()
    {
      // The master connection may already have been closed by the worker or the subclass, so it is
      // reopened when needed.
      if (_con.State != ConnectionState.Open) 
        _con.Open();

      SqlCommand cmd = new SqlCommand(
        string.Format(
        "DROP DATABASE {0}",
        QuoteName(this.Database)), _con);

      cmd.ExecuteScalar();
      _con.Close();
    }

    protected string DataDir
    {
      get
      {
        // The temp path plus TempFolder. The folder is created hidden on first use and kept for
        // later extracts.
        string datadir = Path.GetTempPath() + Settings.TempFolder;

        if (!Directory.Exists(datadir))
        {
          DirectoryInfo di = Directory.CreateDirectory(datadir);
          // ponerlo oculto
          di.Attributes = FileAttributes.Hidden;
        }

        return datadir;
      }
    }

    protected string Extract(string resourcefile)
    {
      FilePackager pack = new FilePackager();

      pack.InputFile = resourcefile;
      // The extracted copy keeps the resource name, and Decompress later derives its output name
      // from it.
      pack.OutputFile = DataDir + resourcefile;
      pack.Unpackage();

      return pack.OutputFile;
    }

    public string SchemaFile
    {
      // Resolves lazily and caches the extracted path in the field, so the resource is extracted
      // only while the field is empty.
      get
      {
        _schemaFile = ResourceToFile(_schemaFile, Settings.SchemaResource);
        return _schemaFile;
      }
      set { _schemaFile = value; }
    }

    protected string Decompress(string fileName)
    {
      GZipCompress cc = new GZipCompress();
      cc.InputFile = fileName;
      // Replace removes every .gz anywhere in the path, not only the extension. The compressed
      // copy is then deleted, leaving only the plain file.
      cc.OutputFile = fileName.Replace(".gz", "");
      cc.Uncompress();
      // delete temp file
      File.Delete(fileName);
      return cc.OutputFile;
    }

    /// <summary>
    /// Metodo que devuelve la ruta completa del archivo de texto
    /// que contiene los Datos a deployar.
    /// Si la propiedad Data no es nula, descomprime el archivo especificado en dicha
    /// propiedad y lo descomprime en la aplicacion de destino.
    /// </summary>
    public string DataFile
    {
      get
      {
        _dataFile = ResourceToFile(_dataFile, Settings.DataResource);
        return _dataFile;
      }
      set { _dataFile = value; }
    }

    public string ReadmeFile
    {
      get
      {
        _readmeFile = ResourceToFile(_readmeFile, Settings.ReadmeResource);
        return _readmeFile;
      }
    }

    public string ExtraFile
    {
      get
      {
        _extraFile = ResourceToFile(_extraFile, Settings.ExtraResource);
        return _extraFile;
      }
    }

    #endregion

    #region OnWorkers

    public event RunWorkerCompletedEventHandler work_complete
    {
      add { workers_complete += value; }
      // Execute hands the handlers on to the worker, so a removed one leaves the worker too.
      remove { workers_complete -= value; worker.RunWorkerCompleted -= value; }
    }

    private RunWorkerCompletedEventHandler workers_complete;

    #endregion
    #region CallBacks

    public virtual void EndError()
    {
      // Marks the run as failed and writes the error ending at once, without waiting for the
      // worker.
      _error = true;
      _progress.EndError();
    }

    public void Abort()
    {
      // The executor flag stops the script at the next batch boundary and rolls back its
      // transaction. Closing master here does not touch the worker's own connection.
      _progress.EndCancel();
      _executor.Abort = true;
      worker.CancelAsync();
      _con.Close();
    }

    #endregion

    #endregion

  }
}
