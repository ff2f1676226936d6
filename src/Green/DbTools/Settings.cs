/*
 * Reads the deploy package settings from the resource set Green.DbTools.settings in the entry
 * assembly. Global.Settings holds only the key names. Each property of Settings looks up its key
 * through the shared ResourceManager on every read, so nothing is cached and replacing Manager
 * changes every later read. Missing string entries come back null, while bool and int entries are
 * unboxed and throw when missing.
 */
using System;
using System.Reflection;
using System.Data;
using System.Resources;
using System.Drawing;
using Green.DbTools;

namespace Green.DbTools
{
  public static class Global
  {

    /// <summary>
    /// These fields hold resource key names, not values; the Settings class below reads the values.
    /// </summary>
    public static class Settings
    {
      public static string BannerText = "BannerText";
      public static string Namespace = "Green.DbTools";
      /// <summary>
      /// TempExeFolder is not used; Deploy and its temp directory use Settings.TempFolder.
      /// </summary>
      public static string TempExeFolder = @"\TelveVikExeTempFolder";
      public static string resSettings = "Green.DbTools.settings";
      public static string SiteUrl = @"http:\www.deploykit.example";

      public static string DataResource = "DataResource";
      public static string SchemaResource = "SchemaResource";
      /// <summary>
      /// Key of the extra user script; Settings.ExtraResource reads it.
      /// </summary>
      public static string ExtraScriptResource = "ExtraScriptResource";
      public static string ReadmeResource = "ReadmeResource";

      public static string AllowEditSchema = "AllowEditSchema";
      public static string AllowEditData = "AllowEditData";
      public static string ReadOnlyData = "ReadOnlyData";

      public static string DataBase = "DataBase";
      public static string Server = "Server";
      public static string DefaultUser = "DefaultUser";
      public static string DefaultPassword = "DefaultPassword";

      public static string WinAuth = "WinAuth";
      public static string Mode = "Mode";
      public static string TotalSteps = "TotalSteps";
      /// <summary>
      /// Update is the value of this entry that the deploy classes check before refusing to create
      /// a missing database.
      /// </summary>
      public static string OperationType = "OperationType";
      public static string ErrorIcon = "ErrorIcon";
      public static string ProgressIcon = "ProgressIcon";
      public static string SuccessIcon = "SuccessIcon";
      /// <summary>
      /// Deploy matches the value of this entry by its Before or After prefix.
      /// </summary>
      public static string ExtraScriptOrder = "ExtraScriptOrder";

      public enum RunMode
      {
        Console = 0,
        Gui = 1,
        Silent = 2
      }

      public static string LightEngine = "LightEngine";
      public static string EntryPoint = "GenExe";
      public static string Banner = "Banner";
      public static string MakeLog = "MakeLog";

    }
  }

  public static class Settings
  {
    /// <summary>
    /// The leading and trailing separators let Deploy append this to the temp path and then append
    /// a resource file name.
    /// </summary>
    public static string TempFolder = "\\TelveVikExeTempFolder\\";
    static ResourceManager _manager = null;

    /// <summary>
    /// The ResourceManager is built once, when the class is first used.
    /// </summary>
    static Settings()
    {
      _manager = new ResourceManager(Global.Settings.resSettings, Assembly.GetEntryAssembly());
    }

    /// <summary>
    /// The setter swaps the source for every property below.
    /// </summary>
    public static ResourceManager Manager
    {
      get { return _manager; }
      set { _manager = value; }
    }

    public static string OperationType
    {
      get { return _manager.GetString(Global.Settings.OperationType); }
    }

    public static Icon ProgressIcon
    {
      get { return (Icon)_manager.GetObject(Global.Settings.ProgressIcon); }
    }

    public static Image Banner
    {
      get { return (Image)_manager.GetObject(Global.Settings.Banner); }
    }

    public static Icon ErrorIcon
    {
      get { return (Icon)_manager.GetObject(Global.Settings.ErrorIcon); }
    }

    public static Icon SuccessIcon
    {
      get { return (Icon)_manager.GetObject(Global.Settings.SuccessIcon); }
    }

    public static string DataResource
    {
      get { return _manager.GetString(Global.Settings.DataResource); }
    }

    public static string ExtraResource
    {
      get { return _manager.GetString(Global.Settings.ExtraScriptResource); }
    }

    public static string SchemaResource
    {
      get { return _manager.GetString(Global.Settings.SchemaResource); }
    }

    public static string ReadmeResource
    {
      get { return _manager.GetString(Global.Settings.ReadmeResource); }
    }


    public static bool AllowEditSchema
    {
      // GetObject gives null for a missing key, and unboxing null to bool throws.
      get { return (bool)_manager.GetObject(Global.Settings.AllowEditSchema); }
    }

    public static bool AllowEditData
    {
      get { return (bool)_manager.GetObject(Global.Settings.AllowEditData); }
    }

    public static bool ReadOnlyData
    {
      get { return (bool)_manager.GetObject(Global.Settings.ReadOnlyData); }
    }

    public static string DefaultDataBase
    {
      get { return _manager.GetString(Global.Settings.DataBase); }
    }

    public static string DefaultServer
    {
      get { return _manager.GetString(Global.Settings.Server); }
    }

    public static string DefaultUser
    {
      get { return _manager.GetString(Global.Settings.DefaultUser); }
    }

    public static string DefaultPassword
    {
      get { return _manager.GetString(Global.Settings.DefaultPassword); }
    }

    public static bool WinAuth
    {
      get { return (bool)_manager.GetObject(Global.Settings.WinAuth); }
    }

    /// <summary>
    /// Always false; the MakeLog key is not read.
    /// </summary>
    public static bool MakeLog
    {
      get { return false; }  
    }

    public static string Mode
    {
      get { return _manager.GetString(Global.Settings.Mode); }
    }

    public static int TotalSteps
    {
      // The same unboxing rule as the bool entries applies; the entry must be stored as an int.
      get { return (int)_manager.GetObject(Global.Settings.TotalSteps); }
    }

    public static string ExtraScriptOrder
    {
      get { return _manager.GetString(Global.Settings.ExtraScriptOrder); }
    }

    public static string BannerText
    {
      get { return _manager.GetString(Global.Settings.BannerText); }
    }
  }
}
