// A stand-in for Microsoft SQL Server, for this project's runs and tests only: SQL Server can't be had
// on these machines. It listens on this machine and speaks the part of TDS 7.4 that Mono's
// System.Data.SqlClient sends (prelogin, login7, SQL batches, sp_executesql calls, transaction manager
// requests, attention), and hands each SQL text to SQLite: one SQLite file per database in the data
// folder, master answering sysdatabases. Scripts run against it must be SQL that SQLite also takes.
//
// Usage: SqlServer <data folder> <user> <password> [port]   (port 1433 when none is given)
using System.Buffers.Binary;
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Data.Sqlite;

// Starts a TCP listener on the IPv4 loopback address and, where the OS supports it, on the IPv6
// one. Each accepted connection gets its own background Session thread, with a spid counted up
// from 51. A Session reads TDS messages, runs their SQL on SQLite and answers through Tokens,
// which builds the token stream of each reply.
if (args.Length < 3)
{
  Console.Error.WriteLine("Usage: SqlServer <data folder> <user> <password> [port]");
  return 2;
}

string dataDir = Path.GetFullPath(args[0]);
int port = args.Length > 3 ? int.Parse(args[3]) : 1433;
Directory.CreateDirectory(dataDir);
File.Open(Path.Combine(dataDir, "master.db"), FileMode.OpenOrCreate).Dispose();

var listeners = new List<TcpListener> { new TcpListener(IPAddress.Loopback, port) };
if (Socket.OSSupportsIPv6)
  listeners.Add(new TcpListener(IPAddress.IPv6Loopback, port));

int spid = 50;
foreach (var listener in listeners)
{
  listener.Start();
  new Thread(() =>
  {
    while (true)
    {
      var client = listener.AcceptTcpClient();
      var session = new Session(client, dataDir, args[1], args[2], (ushort)Interlocked.Increment(ref spid));
      new Thread(session.Run) { IsBackground = true }.Start();
    }
  }) { IsBackground = true }.Start();
}

Console.WriteLine("Listening on localhost," + port);
Thread.Sleep(Timeout.Infinite);
return 0;

/// <summary>
/// One client connection: reads TDS messages, answers each with a tabular result message.
/// </summary>
class Session
{
  const byte Batch = 1, Rpc = 3, Attention = 6, TransactionManager = 14, Login7 = 16, PreLogin = 18;
  const ushort DoneMore = 0x1, DoneError = 0x2, DoneCount = 0x10, DoneAttention = 0x20;
  static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };

  readonly TcpClient _client;
  readonly Stream _stream;
  readonly string _dataDir, _user, _password;
  readonly ushort _spid;
  int _packetSize = 4096;
  byte _packetId;
  string _database;
  SqliteConnection _db;
  SqliteTransaction _transaction;
  long _transactionId;

  public Session(TcpClient client, string dataDir, string user, string password, ushort spid)
  {
    _client = client;
    _stream = client.GetStream();
    _dataDir = dataDir;
    _user = user;
    _password = password;
    _spid = spid;
  }

  public void Run()
  {
    try
    {
      byte type;
      byte[] message;
      while ((message = Read(out type)) != null)
      {
        var reply = new Tokens();
        switch (type)
        {
          case PreLogin: SendPreLogin(); continue;
          case Login7:
            if (!Login(message, reply)) { Send(reply); return; }
            break;
          case Batch:
            int at = Headers(message);
            Execute(Encoding.Unicode.GetString(message, at, message.Length - at), null, reply, false);
            break;
          case Rpc: ExecuteRpc(message, reply); break;
          case TransactionManager: ManageTransaction(message, reply); break;
          case Attention: reply.Done(0xFD, DoneAttention, 0, 0); break;
          default: reply.Error(0, "Unsupported TDS packet type " + type); reply.Done(0xFD, DoneError, 0, 0); break;
        }
        Send(reply);
      }
    }
    catch (IOException) { }
    finally
    {
      _db?.Dispose();
      _client.Dispose();
    }
  }

  byte[] Read(out byte type)
  {
    var payload = new MemoryStream();
    var header = new byte[8];
    type = 0;
    while (true)
    {
      if (!ReadExactly(header)) return null;
      type = header[0];
      var body = new byte[BinaryPrimitives.ReadUInt16BigEndian(header.AsSpan(2)) - 8];
      if (!ReadExactly(body)) return null;
      payload.Write(body);
      if ((header[1] & 0x01) != 0) return payload.ToArray();
    }
  }

  bool ReadExactly(byte[] buffer)
  {
    int read = 0, n;
    while (read < buffer.Length)
    {
      if ((n = _stream.Read(buffer, read, buffer.Length - read)) == 0) return false;
      read += n;
    }
    return true;
  }

  void Send(Tokens reply) => SendPackets(reply.ToArray());

  void SendPackets(byte[] payload)
  {
    int offset = 0;
    do
    {
      int size = Math.Min(_packetSize - 8, payload.Length - offset);
      var packet = new byte[size + 8];
      packet[0] = 4;
      packet[1] = (byte)(offset + size == payload.Length ? 1 : 0);
      BinaryPrimitives.WriteUInt16BigEndian(packet.AsSpan(2), (ushort)packet.Length);
      BinaryPrimitives.WriteUInt16BigEndian(packet.AsSpan(4), _spid);
      packet[6] = ++_packetId;
      Array.Copy(payload, offset, packet, 8, size);
      _stream.Write(packet);
      offset += size;
    } while (offset < payload.Length);
  }

  /// <summary>
  /// Answers prelogin: version, encryption not supported, instance matched, no MARS.
  /// </summary>
  void SendPreLogin()
  {
    byte[][] options = { new byte[] { 16, 0, 0, 1, 0, 0 }, new byte[] { 2 }, new byte[] { 0 }, new byte[] { 0 } };
    var reply = new MemoryStream();
    int offset = options.Length * 5 + 1;
    for (int i = 0; i < options.Length; i++)
    {
      var entry = new byte[5];
      entry[0] = (byte)(i == 3 ? 4 : i);
      BinaryPrimitives.WriteUInt16BigEndian(entry.AsSpan(1), (ushort)offset);
      BinaryPrimitives.WriteUInt16BigEndian(entry.AsSpan(3), (ushort)options[i].Length);
      reply.Write(entry);
      offset += options[i].Length;
    }
    reply.WriteByte(0xFF);
    foreach (var option in options)
      reply.Write(option);
    SendPackets(reply.ToArray());
  }

  static string LoginString(byte[] m, int at, bool password = false)
  {
    int offset = BitConverter.ToUInt16(m, at), length = BitConverter.ToUInt16(m, at + 2) * 2;
    var bytes = new byte[length];
    for (int i = 0; i < length; i++)
    {
      byte b = m[offset + i];
      if (password)
      {
        b ^= 0xA5;
        b = (byte)((b << 4) | (b >> 4));
      }
      bytes[i] = b;
    }
    return Encoding.Unicode.GetString(bytes);
  }

  bool Login(byte[] m, Tokens reply)
  {
    string user = LoginString(m, 40), database = LoginString(m, 68);
    bool integrated = (m[25] & 0x80) != 0;
    // This stub always rejects integrated (Windows) logins, whereas SQL Server can accept them. It
    // lets in only the one user and password given on the command line.
    if (integrated || user != _user || LoginString(m, 44, true) != _password)
    {
      reply.Error(18456, $"Login failed for user '{user}'.", 14);
      reply.Done(0xFD, DoneError, 0, 0);
      return false;
    }

    database = database.Length == 0 ? "master" : database;
    if (!File.Exists(DatabaseFile(database)))
    {
      reply.Error(4060, $"Cannot open database \"{database}\" requested by the login. The login failed.", 11);
      reply.Done(0xFD, DoneError, 0, 0);
      return false;
    }

    _database = database;
    _db = new SqliteConnection($"Data Source={DatabaseFile(database)};Pooling=False");
    _db.Open();
    if (database == "master")
      new SqliteCommand("CREATE TEMP TABLE sysdatabases ([name] TEXT)", _db).ExecuteNonQuery();

    _packetSize = (int)BitConverter.ToUInt32(m, 8);
    reply.EnvChange(1, Tokens.BVarChar(database), Tokens.BVarChar("master"));
    reply.EnvChange(7, Tokens.BVarByte(Collation), Tokens.BVarByte(Array.Empty<byte>()));
    reply.EnvChange(4, Tokens.BVarChar(_packetSize.ToString()), Tokens.BVarChar("4096"));
    var ack = new MemoryStream();
    ack.WriteByte(1);
    ack.Write(new byte[] { 0x74, 0x00, 0x00, 0x04 });
    ack.Write(Tokens.BVarChar("SqlServer stand-in"));
    ack.Write(new byte[] { 16, 0, 0, 1 });
    reply.Token(0xAD, ack.ToArray());
    reply.Done(0xFD, 0, 0, 0);
    return true;
  }

  string DatabaseFile(string name) => Path.Combine(_dataDir, name + ".db");

  static int Headers(byte[] m) => (int)BitConverter.ToUInt32(m, 0);

  /// <summary>
  /// Runs an sp_executesql call: its first parameter is the statement, its second the parameter
  /// declarations, and the rest are bound by name.
  /// </summary>
  void ExecuteRpc(byte[] m, Tokens reply)
  {
    int at = Headers(m);
    ushort nameLength = BitConverter.ToUInt16(m, at);
    at += 2;
    string proc;
    if (nameLength == 0xFFFF)
    {
      proc = BitConverter.ToUInt16(m, at) == 10 ? "sp_executesql" : "#" + BitConverter.ToUInt16(m, at);
      at += 2;
    }
    else
    {
      proc = Encoding.Unicode.GetString(m, at, nameLength * 2);
      at += nameLength * 2;
    }
    at += 2;

    var values = new List<KeyValuePair<string, object>>();
    try
    {
      while (at < m.Length && m[at] != 0x80 && m[at] != 0xFF)
      {
        string name = Encoding.Unicode.GetString(m, at + 1, m[at] * 2);
        at += 1 + m[at] * 2 + 1;
        values.Add(new KeyValuePair<string, object>(name, ReadValue(m, ref at)));
      }
    }
    catch (NotSupportedException ex)
    {
      reply.Error(8009, ex.Message);
      reply.Done(0xFE, DoneError, 0, 0);
      return;
    }

    // This stub answers any procedure other than sp_executesql with error 2812, whereas SQL Server
    // runs any stored procedure that exists.
    if (!proc.Equals("sp_executesql", StringComparison.OrdinalIgnoreCase) || values.Count == 0)
    {
      reply.Error(2812, $"Could not find stored procedure '{proc}'.");
      reply.Done(0xFE, DoneError, 0, 0);
      return;
    }

    bool ok = Execute((string)values[0].Value, values.Skip(2), reply, true);
    reply.Token(0x79, BitConverter.GetBytes(ok ? 0 : -6));
    reply.Done(0xFE, ok ? (ushort)0 : DoneError, 0, 0);
  }

  static object ReadValue(byte[] m, ref int at)
  {
    byte type = m[at++];
    switch (type)
    {
      case 0x26: // INTN
      case 0x68: // BITN
        at++;
        int length = m[at++];
        long number = 0;
        for (int i = length - 1; i >= 0; i--)
          number = (number << 8) | m[at + i];
        at += length;
        if (length == 0) return DBNull.Value;
        return type == 0x68 ? number != 0 : length == 4 ? (int)number : length == 2 ? (short)number : number;
      case 0xE7: // NVARCHAR
      case 0xA7: // VARCHAR
        ushort max = BitConverter.ToUInt16(m, at);
        at += 2 + 5;
        var encoding = type == 0xE7 ? Encoding.Unicode : Encoding.Latin1;
        if (max != 0xFFFF)
        {
          ushort size = BitConverter.ToUInt16(m, at);
          at += 2;
          if (size == 0xFFFF) return DBNull.Value;
          at += size;
          return encoding.GetString(m, at - size, size);
        }
        if (BitConverter.ToUInt64(m, at) == ulong.MaxValue)
        {
          at += 8;
          return DBNull.Value;
        }
        at += 8;
        var text = new MemoryStream();
        for (int chunk; (chunk = (int)BitConverter.ToUInt32(m, at)) != 0; at += chunk)
        {
          at += 4;
          text.Write(m, at, chunk);
        }
        at += 4;
        return encoding.GetString(text.ToArray());
      default:
        // This stub reads only integer, bit, varchar and nvarchar parameters and answers any other
        // type with error 8009, whereas SQL Server accepts parameters of every TDS type.
        throw new NotSupportedException($"The stand-in does not take parameters of TDS type 0x{type:X2}.");
    }
  }

  static readonly Regex DatabaseStatement = new Regex(
    @"^\s*(CREATE|DROP)\s+DATABASE\s+\[((?:[^\]]|\]\])+)\]\s*;?\s*$", RegexOptions.IgnoreCase);

  /// <summary>
  /// Runs one SQL text: CREATE or DROP DATABASE on the data folder, anything else on SQLite. Each
  /// result set goes back as COLMETADATA, ROW and DONE; an error as ERROR and a DONE with its error bit.
  /// </summary>
  bool Execute(string sql, IEnumerable<KeyValuePair<string, object>> parameters, Tokens reply, bool inProc)
  {
    byte done = inProc ? (byte)0xFF : (byte)0xFD;
    ushort more = inProc ? DoneMore : (ushort)0;
    var statement = DatabaseStatement.Match(sql);
    if (statement.Success)
    {
      string name = statement.Groups[2].Value.Replace("]]", "]"), file = DatabaseFile(name);
      bool create = statement.Groups[1].Value.Equals("CREATE", StringComparison.OrdinalIgnoreCase);
      if (create == File.Exists(file) || name == "master")
      {
        reply.Error(create ? 1801 : 3701, create
          ? $"Database '{name}' already exists. Choose a different database name."
          : $"Cannot drop the database '{name}', because it does not exist or you do not have permission.");
        reply.Done(done, (ushort)(more | DoneError), 0, 0);
        return false;
      }
      if (create)
        File.Create(file).Dispose();
      else
        File.Delete(file);
      reply.Done(done, more, 0, 0);
      return true;
    }

    try
    {
      if (_database == "master")
        RefreshDatabaseList();

      using var cmd = new SqliteCommand(sql, _db, _transaction);
      foreach (var parameter in parameters ?? Enumerable.Empty<KeyValuePair<string, object>>())
        cmd.Parameters.AddWithValue(parameter.Key, parameter.Value);

      using var reader = cmd.ExecuteReader();
      do
      {
        if (reader.FieldCount == 0) continue;
        var columns = new MemoryStream();
        columns.Write(BitConverter.GetBytes((ushort)reader.FieldCount));
        for (int i = 0; i < reader.FieldCount; i++)
        {
          // This stub describes every column as nvarchar(max) and sends every value as its
          // invariant-culture text, whereas SQL Server sends each column with its own type.
          columns.Write(new byte[] { 0, 0, 0, 0, 0x01, 0x00, 0xE7, 0xFF, 0xFF });
          columns.Write(Collation);
          columns.Write(Tokens.BVarChar(reader.GetName(i)));
        }
        reply.Token(0x81, columns.ToArray());

        long rows = 0;
        for (; reader.Read(); rows++)
        {
          var row = new MemoryStream();
          for (int i = 0; i < reader.FieldCount; i++)
          {
            if (reader.IsDBNull(i))
            {
              row.Write(BitConverter.GetBytes(ulong.MaxValue));
              continue;
            }
            var value = Encoding.Unicode.GetBytes(Convert.ToString(reader.GetValue(i), CultureInfo.InvariantCulture));
            row.Write(BitConverter.GetBytes((ulong)value.Length));
            if (value.Length > 0)
            {
              row.Write(BitConverter.GetBytes(value.Length));
              row.Write(value);
            }
            row.Write(BitConverter.GetBytes(0));
          }
          reply.Token(0xD1, row.ToArray());
        }
        reply.Done(done, DoneMore | DoneCount, 0xC1, rows);
      } while (reader.NextResult());

      reply.Done(done, (ushort)(more | DoneCount), 0, Math.Max(reader.RecordsAffected, 0));
      return true;
    }
    catch (SqliteException ex)
    {
      // The error number sent here is SQLite's error code, not a SQL Server error number.
      reply.Error(ex.SqliteErrorCode, ex.Message);
      reply.Done(done, (ushort)(more | DoneError), 0, 0);
      return false;
    }
  }

  void RefreshDatabaseList()
  {
    new SqliteCommand("DELETE FROM temp.sysdatabases", _db, _transaction).ExecuteNonQuery();
    foreach (var file in Directory.GetFiles(_dataDir, "*.db").OrderBy(f => f, StringComparer.Ordinal))
    {
      var insert = new SqliteCommand("INSERT INTO temp.sysdatabases ([name]) VALUES (@name)", _db, _transaction);
      insert.Parameters.AddWithValue("@name", Path.GetFileNameWithoutExtension(file));
      insert.ExecuteNonQuery();
    }
  }

  /// <summary>
  /// Begin (type 5), commit (7) and rollback (8) map onto one SQLite transaction on this connection.
  /// </summary>
  void ManageTransaction(byte[] m, Tokens reply)
  {
    ushort request = BitConverter.ToUInt16(m, Headers(m));
    var none = Tokens.BVarByte(Array.Empty<byte>());
    if (request == 5)
    {
      _transaction = _db.BeginTransaction();
      reply.EnvChange(8, Tokens.BVarByte(BitConverter.GetBytes(++_transactionId)), none);
    }
    else if (request == 7 || request == 8)
    {
      if (request == 7)
        _transaction?.Commit();
      else
        _transaction?.Rollback();
      _transaction?.Dispose();
      _transaction = null;
      reply.EnvChange(request == 7 ? (byte)9 : (byte)10, none, Tokens.BVarByte(BitConverter.GetBytes(_transactionId)));
    }
    else
    {
      reply.Error(0, "Unsupported transaction manager request " + request);
      reply.Done(0xFD, DoneError, 0, 0);
      return;
    }
    reply.Done(0xFD, 0, 0, 0);
  }
}

/// <summary>
/// Builds the tokens of one tabular result message.
/// </summary>
class Tokens
{
  readonly MemoryStream _out = new MemoryStream();

  public byte[] ToArray() => _out.ToArray();

  public static byte[] BVarChar(string s) => new[] { (byte)s.Length }.Concat(Encoding.Unicode.GetBytes(s)).ToArray();

  public static byte[] BVarByte(byte[] b) => new[] { (byte)b.Length }.Concat(b).ToArray();

  public void Token(byte type, byte[] body)
  {
    _out.WriteByte(type);
    if (type == 0xAD || type == 0xAA || type == 0xE3)
      _out.Write(BitConverter.GetBytes((ushort)body.Length));
    _out.Write(body);
  }

  public void EnvChange(byte type, byte[] newValue, byte[] oldValue) =>
    Token(0xE3, new[] { type }.Concat(newValue).Concat(oldValue).ToArray());

  public void Error(int number, string message, byte severity = 16)
  {
    var body = new MemoryStream();
    body.Write(BitConverter.GetBytes(number));
    body.WriteByte(1);
    body.WriteByte(severity);
    body.Write(BitConverter.GetBytes((ushort)message.Length));
    body.Write(Encoding.Unicode.GetBytes(message));
    body.Write(BVarChar(Environment.MachineName));
    body.Write(BVarChar(string.Empty));
    body.Write(BitConverter.GetBytes(1));
    Token(0xAA, body.ToArray());
  }

  public void Done(byte type, ushort status, ushort command, long rows)
  {
    _out.WriteByte(type);
    _out.Write(BitConverter.GetBytes(status));
    _out.Write(BitConverter.GetBytes(command));
    _out.Write(BitConverter.GetBytes(rows));
  }
}
