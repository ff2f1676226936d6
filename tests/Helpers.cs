/*
 * Shared test plumbing. SqlServerFixture starts a server process once for the "server" collection
 * and gives tests its address, a scratch folder, queries and a way to run package.exe.
 * TestSettings puts the sample package's settings, with per-test overrides, in place of the
 * program's settings. TraceCapture records Trace output, and ProgramAccess reaches the program's
 * private Program type and form members by reflection. The assembly attribute turns off parallel
 * tests, because Settings.Manager, Trace listeners, Console output and Program's static fields are
 * process-wide.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Resources;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Green.DbTools.Tests
{
  /// <summary>
  /// Starts the SQL Server stand-in of stubs/SqlServer on a free port with a data folder of its own.
  /// </summary>
  public class SqlServerFixture : IDisposable
  {
    public const string User = "sa", Password = "Secret123";
    /// <summary>
    /// The test assembly's folder, where package.exe is run from.
    /// </summary>
    public static readonly string Output = Path.GetDirectoryName(typeof(SqlServerFixture).Assembly.Location);
    public static readonly string Root = FindRoot();
    public readonly string Server, DataDir;
    readonly Process _process;

    public SqlServerFixture()
    {
      // Binding to port 0 lets the system pick a free port. The probe is stopped so the server
      // process can bind the same port.
      var probe = new TcpListener(IPAddress.Loopback, 0);
      probe.Start();
      int port = ((IPEndPoint)probe.LocalEndpoint).Port;
      probe.Stop();

      DataDir = Path.Combine(Path.GetTempPath(), "sqlstub-" + Guid.NewGuid().ToString("N"));
      // The host,port form that SqlClient accepts as a server name.
      Server = "localhost," + port;
      string dll = Path.Combine(Root, "stubs", "SqlServer", "bin", "Release", "net10.0", "SqlServer.dll");
      // Passes the data folder, user, password and port to the server process. Output is
      // redirected so the ready line can be read.
      _process = Process.Start(new ProcessStartInfo("dotnet", $"\"{dll}\" \"{DataDir}\" {User} {Password} {port}")
      {
        UseShellExecute = false,
        RedirectStandardOutput = true
      });
      // Blocks until the first output line arrives, and a line starting with "Listening" means the
      // server accepts connections.
      string line = _process.StandardOutput.ReadLine();
      Assert.True(line != null && line.StartsWith("Listening"), "the stand-in did not start: " + line);
    }

    static string FindRoot()
    {
      string dir = Output;
      // Walks up from the output folder to the one holding the project file. TrimEnd matters
      // because GetDirectoryName of a path with a trailing separator returns the same folder.
      while (!File.Exists(Path.Combine(dir, "GreenDbTools.csproj")))
        dir = Path.GetDirectoryName(dir.TrimEnd(Path.DirectorySeparatorChar));
      return dir;
    }

    /// <summary>
    /// Runs a query through System.Data.SqlClient, as the program connects, and returns its rows.
    /// </summary>
    public List<string[]> Query(string database, string sql)
    {
      using (var con = Utils.GetConnection(Server, false, User, Password, database))
      {
        con.Open();
        var rows = new List<string[]>();
        using (var reader = new System.Data.SqlClient.SqlCommand(sql, con).ExecuteReader())
          while (reader.Read())
            rows.Add(Enumerable.Range(0, reader.FieldCount).Select(i => reader.IsDBNull(i) ? null : reader.GetString(i)).ToArray());
        return rows;
      }
    }

    public bool DatabaseExists(string name)
    {
      // Looks for an exact, case-sensitive name in the server's database list.
      return Query("master", "SELECT [name] FROM sysdatabases").Any(r => r[0] == name);
    }

    /// <summary>
    /// Runs package.exe under mono and returns its exit code, as the shell sees it, and its output.
    /// </summary>
    public int RunPackage(string args, out string output)
    {
      var start = new ProcessStartInfo("mono", "package.exe " + args)
      {
        UseShellExecute = false,
        RedirectStandardOutput = true,
        WorkingDirectory = Output
      };
      // MONO_IOMAP=all makes mono tolerate differences in path case and separators.
      start.EnvironmentVariables["MONO_IOMAP"] = "all";
      using (var process = Process.Start(start))
      {
        // Reads all output before waiting, so a full pipe cannot stall the child process.
        output = process.StandardOutput.ReadToEnd();
        Assert.True(process.WaitForExit(120000), "package.exe did not end");
        // The exit code as the system reports it: a program returning -1 shows 255, its low eight
        // bits.
        return process.ExitCode;
      }
    }

    public string TempScript(string text)
    {
      // A unique name in the data folder, so the file is deleted together with the folder in
      // Dispose.
      string file = Path.Combine(DataDir, Guid.NewGuid().ToString("N") + ".sql");
      File.WriteAllText(file, text);
      return file;
    }

    public void Dispose()
    {
      // Kills the server process and waits for it to exit before deleting its data folder.
      _process.Kill();
      _process.WaitForExit();
      Directory.Delete(DataDir, true);
    }
  }

  /// <summary>
  /// Ties the "server" collection to one fixture instance that all its test classes share.
  /// </summary>
  [CollectionDefinition("server")]
  public class ServerCollection : ICollectionFixture<SqlServerFixture> { }

  /// <summary>
  /// The sample package's settings, with the values a test gives in their place.
  /// </summary>
  public class TestSettings : ResourceManager
  {
    /// <summary>
    /// The sample settings resource, named by Global.Settings.resSettings, in the program's
    /// assembly.
    /// </summary>
    readonly ResourceManager _sample = new ResourceManager(Global.Settings.resSettings, typeof(Deploy).Assembly);
    readonly Dictionary<string, object> _values = new Dictionary<string, object>();

    /// <summary>
    /// Installs a fresh instance in Settings.Manager, so no override from an earlier test survives.
    /// ExtraScriptOrder defaults to None.
    /// </summary>
    public static TestSettings Use()
    {
      var settings = new TestSettings();
      Settings.Manager = settings;
      return settings.Set("ExtraScriptOrder", "None");
    }

    public TestSettings Set(string key, object value)
    {
      _values[key] = value;
      return this;
    }

    /// <summary>
    /// A plain cast, so an override that is not a string, such as WinAuth true, must be read
    /// through GetObject.
    /// </summary>
    public override string GetString(string name) { return (string)GetObject(name); }

    public override object GetObject(string name)
    {
      // An override wins over the sample value, even when the override is an empty string.
      return _values.ContainsKey(name) ? _values[name] : _sample.GetObject(name);
    }
  }

  /// <summary>
  /// Collects what is traced while it lives.
  /// </summary>
  public class TraceCapture : IDisposable
  {
    readonly StringWriter _text = new StringWriter();
    readonly TextWriterTraceListener _listener;

    public TraceCapture()
    {
      _listener = new TextWriterTraceListener(_text);
      Trace.Listeners.Add(_listener);
    }

    public string Text
    {
      // Flushes Trace first, so text still buffered in the listeners is included.
      get { Trace.Flush(); return _text.ToString(); }
    }

    /// <summary>
    /// Detaches the listener; the text written so far stays readable.
    /// </summary>
    public void Dispose() { Trace.Listeners.Remove(_listener); }
  }

  public static class ProgramAccess
  {
    /// <summary>
    /// Looks up the program's Program type by name, because test code cannot name it directly.
    /// </summary>
    static readonly Type Program = typeof(Deploy).Assembly.GetType("Green.DbTools.Program");

    public static void SetParams(params string[] args)
    {
      // Replaces Program's static _params with switches parsed from the given arguments.
      Program.GetField("_params").SetValue(null, new Params(args));
    }

    public static void SetDeploy(Deploy deploy)
    {
      Program.GetField("Deploy").SetValue(null, deploy);
    }

    public static void Main(params string[] args)
    {
      // Main is private and static, and the whole argument array is passed as its single
      // parameter.
      Program.GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, new object[] { args });
    }

    public static T Field<T>(object target, string name)
    {
      // Finds instance fields whether public or not, declared on the target's own runtime type.
      return (T)target.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance).GetValue(target);
    }

    public static void Call(object target, string name, params object[] args)
    {
      // Only non-public instance methods are found, and the arguments must match the method's
      // parameters.
      target.GetType().GetMethod(name, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(target, args);
    }
  }
}
