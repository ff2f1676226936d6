using System;
using Green.DbTools;
using System.Collections.Generic;

namespace Green.DbTools
{

  /// <summary>
  /// Parses command-line switches into a dictionary keyed by the lower-cased switch name.
  /// </summary>
  public class Params
  {
    public Params(string[] args)
    {
      _values = GetParams(args);
    }

    private Dictionary<string, string> _values;
    
    #region Consts

    private const string _pDatabase = "/database";
    private const string _pServer = "/server";
    private const string _pUser = "/user";
    private const string _pPassword = "/password";
    private const string _pWinauth = "/winauth";
    private const string _pMakeLog = "/makelog";
    private const string _pSilent = "/silent";
    private const string _pHelp = "/help";
    private const string _pErrorFile = "/errorfile";

    #endregion

    private List<string> _acceptedParams = new List<string>( 
      new string[] { _pDatabase, _pServer, _pUser, _pPassword, _pWinauth, _pSilent, _pMakeLog, _pHelp, _pErrorFile } );

    public bool HasValues
    {
      get { return _values != null && _values.Keys.Count > 0; }
    }

    public string Database
    {
      get
      {
        if (_values.ContainsKey(_pDatabase))
          return _values[_pDatabase];

        return null;
      }
    }

    public string Server
    {
      get
      {
        if (_values.ContainsKey(_pServer))
          return _values[_pServer];

        return null;
      }
    }

    public string User
    {
      get
      {
        if (_values.ContainsKey(_pUser))
          return _values[_pUser];

        return null;
      }
    }

    public string Password
    {
      get
      {
        if (_values.ContainsKey(_pPassword))
          return _values[_pPassword];

        return null;
      }
    }

    public bool WinAuth
    {
      get
      {
        // Flag switches are tested by presence only; any value given with them is ignored.
        return _values.ContainsKey(_pWinauth);
      }
    }

    public bool Silent
    {
      get { return _values.ContainsKey(_pSilent); }
    }

    public bool Help
    {
      get { return _values.ContainsKey(_pHelp); }
    }

    public bool MakeLog
    {
      get
      {
        return _values.ContainsKey(_pMakeLog);
      }
    }

    public string ErrorFile
    {
      get
      {
        if (_values.ContainsKey(_pErrorFile))
          return _values[_pErrorFile];

        return null;
      }
    }

    private string _errors = string.Empty;

    /// <summary>
    /// Problems found while parsing; empty when the switches were read without trouble.
    /// </summary>
    public string Errors
    {
      get { return _errors; }
    }

    private Dictionary<string, string> GetParams(string[] args)
    {
      Dictionary<string, string> dict = new Dictionary<string,string>();
      string lastkey = string.Empty;

      foreach (string arg in args)
      {
        // A lone ":" is skipped, so "/server : name" still gives "name" as the server.
        if (arg == ":") continue;

        string[] pair;
        // Splits at the first space or colon, so "/server:host" gives the key and value, and a
        // value such as "pa:ss w" is kept whole.
        pair = arg.Split(new char[] { ' ', ':' }, 2, StringSplitOptions.RemoveEmptyEntries);

        // A key=value pair is stored before validation; unknown keys are rejected by the check
        // below. An argument that is not a switch is the whole value of a switch given just before.
        if (pair.Length > 1 && (lastkey.Length == 0 || arg.StartsWith("/")))
          dict[pair[0].ToLower()] = pair[1];
        else
          if (_acceptedParams.Contains(arg.ToLower()))
          {
            // A known switch with no value waits for the next argument to be its value; if none
            // comes, it keeps an empty value.
            lastkey = arg.ToLower();
            dict[lastkey] = string.Empty;
          }
          else
            if (lastkey.Length > 0)
            {
              // A bare argument after a non-switch with no pending key is dropped without error.
              dict[lastkey] = arg;
              lastkey = string.Empty;
            }

      }

      // A later duplicate switch overwrites the earlier one; any unknown key makes the whole parse
      // throw.
      foreach (string k in dict.Keys)
        if (!_acceptedParams.Contains(k)) throw new Exception(
          string.Format("Invalid parameter: '{0}'\n", k));

      return dict;
    }
  }
}
