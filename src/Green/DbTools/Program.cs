/*
 * Startup code that parses command-line switches into Params, then prints help, opens the main
 * form, or runs a Deploy with no UI, and ends the process with an exit code. The static fields are
 * shared with the error handlers, which log through Trace and can set _exitCode to -1. SetErrorLog
 * adds a file listener once when an error file was given.
 */
namespace Green.DbTools
{
    using Green.TelveVik;
    using System;
    using System.Diagnostics;
    using System.Threading;
    using System.Windows.Forms;

    internal static class Program
    {
        public static string _logFile = string.Empty;
        public static Deploy Deploy = null;
        public static Params _params = null;
        public static int _exitCode = 0;

        [STAThread]
        private static void Main(string[] args)
        {
            // Only the console listener is left, and SetErrorLog depends on the listener count
            // being exactly 1 at this point.
            Trace.Listeners.Clear();
            Trace.Listeners.Add(new TextWriterTraceListener(Console.Out));
            try
            {
                _params = new Params(args);
            }
            catch (Exception exception)
            {
                // PublishException exits the process, so a null _params never reaches the check
                // below.
                PublishException(exception.Message);
            }
            if (_params.Errors.Length > 0)
            {
                PublishException(_params.Errors);
            }
            // Help wins over every other switch; returning from Main skips Environment.Exit and
            // ends with the default code.
            if (_params.Help)
            {
                string message = "package.exe [/silent /winauth /user:user /password:password /database:database /server:server /help /errorfile:filename";
                if (Settings.Mode == "Console")
                {
                    Trace.WriteLine(message);
                }
                else
                {
                    MessageBox.Show(message, "Commandline params", MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
                }
                return;
            }
            else if ((Settings.Mode == "Gui") && !_params.Silent)
            {
                Application.ThreadException += new ThreadExceptionEventHandler(Program.GUIApplication_ThreadException);
                Deploy = new WinDeploy();
                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);
                _frmMain main = new _frmMain(_params.HasValues);
                if (!_params.HasValues)
                {
                    main.ShowDialog();
                }
            }
            else
            {
                Application.ThreadException += new ThreadExceptionEventHandler(Program.SilentApplication_ThreadException);
                Deploy = new ConsoleDeploy();
                // Values from the switches override the defaults in Settings.
                SetDeployProperties(Deploy);
                // Subscribing before Execute makes script errors logged and turns the exit code to
                // -1.
                Deploy.Executor.Error += new ScriptExecuter.OnErrorHandler(Program.Executor_Error);
                Trace.WriteLine(string.Empty);
                Trace.WriteLine(string.Format("Starting {0} : {1}.{2} silentmode", Settings.OperationType, Deploy.Server, Deploy.Database));
                try
                {
                    Deploy.Execute(false);
                }
                catch (Exception exception)
                {
                    PublishException(exception.Message);
                }
                // Only an interactive console waits for a key; silent runs exit straight away.
                if ((Settings.Mode == "Console") && !_params.Silent)
                {
                    Console.WriteLine("Press any key to exit.");
                    Console.ReadKey();
                }
            }
            // EndedInError forces -1; otherwise the code stays 0 or the -1 a handler set.
            _exitCode = Deploy.EndedInError ? -1 : _exitCode;
            Environment.Exit(_exitCode);
        }

        private static void PublishException(string ex)
        {
            SetErrorLog();
            // Switches that could not be parsed came from a command line, so the message goes to
            // the trace there.
            if ((_params == null) || _params.Silent)
            {
                Trace.WriteLine(ex);
            }
            else
            {
                MessageBox.Show(ex, "Error", MessageBoxButtons.OK, MessageBoxIcon.Hand);
            }
            // Every published error ends the process with -1, whatever the mode.
            Environment.Exit(-1);
        }

        private static void SetDeployProperties(Deploy deploy)
        {
            deploy.Database = (_params.Database != null) ? _params.Database : Settings.DefaultDataBase;
            // Fallback order is switch, then a non-blank setting, then "localhost"; a setting of "
            // " gives "localhost".
            deploy.Server = (_params.Server != null) ? _params.Server : ((Settings.DefaultServer.Trim().Length > 0) ? Settings.DefaultServer : "localhost");
            deploy.User = (_params.User != null) ? _params.User : Settings.DefaultUser;
            deploy.Password = (_params.Password != null) ? _params.Password : Settings.DefaultPassword;
            // True with /winauth, or when no user was resolved and the setting allows it; user ""
            // with Settings.WinAuth true gives true.
            deploy.Winauth = _params.WinAuth || ((deploy.User.Length == 0) && Settings.WinAuth);
        }

        /// <summary>
        /// Logs only, without exiting or changing the exit code.
        /// </summary>
        private static void SilentApplication_ThreadException(object sender, ThreadExceptionEventArgs e)
        {
            SetErrorLog();
            Trace.WriteLine(e.Exception.Message);
        }

        public static void SetErrorLog()
        {
            // The count check adds the file listener once across repeated calls, and AutoFlush
            // writes each line before a later Environment.Exit.
            if ((_params != null) && (_params.ErrorFile != null) && (Trace.Listeners.Count == 1))
            {
                Trace.Listeners.Add(new TextWriterTraceListener(_params.ErrorFile));
                Trace.AutoFlush = true;
            }
        }

        private static void GUIApplication_ThreadException(object sender, ThreadExceptionEventArgs e)
        {
            _exitCode = -1;
            PublishException(e.Exception.Message);
        }

        /// <summary>
        /// Records the failure and the failing query but does not stop execution.
        /// </summary>
        private static void Executor_Error(Exception ex, string info)
        {
            SetErrorLog();
            _exitCode = -1;
            Trace.WriteLine(string.Empty);
            Trace.WriteLine("*** Error ****");
            Trace.WriteLine(ex.Message);
            Trace.WriteLine("Query that caused the error:");
            Trace.WriteLine(info);
            Trace.WriteLine(string.Empty);
        }
    }
}
