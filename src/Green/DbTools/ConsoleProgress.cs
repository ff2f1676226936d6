/*
 * Writes deploy progress to the trace listeners, not to the console window. Each title stays open
 * on its line until the next title, or a successful end, appends the done marker.
 */
using System;

namespace Green.DbTools
{
  public class ConsoleProgress : Progress
  {
    private bool _lastItem = false;

    public ConsoleProgress()
    {
    }

    protected void Print(string msg)
    {
      System.Diagnostics.Trace.Write(msg);
    }

    protected void PrintLine(string msg)
    {
      System.Diagnostics.Trace.WriteLine(msg);
    }

    protected void PrintLine()
    {
      System.Diagnostics.Trace.WriteLine(string.Empty);
    }

    /// <summary>
    /// _lastItem turns true on the first title and is never cleared, so only calls made before any
    /// title print nothing.
    /// </summary>
    protected override void SetLastProgressItemDone()
    {
      if (!_lastItem)
        return;

      Print(" .........  Done.");
      PrintLine();
    }

    public override void EndSuccesfully()
    {
      SetLastProgressItemDone();
      PrintLine();
      PrintLine("All operations completed successfully.");
    }

    public override void EndError()
    {
      PrintLine();
      PrintLine("Operation completed with errors!");
    }

    public override void EndCancel()
    {
      PrintLine();
      PrintLine("Operation Aborted by user!");
    }

    public override void AddProgress(string title)
    {
      SetLastProgressItemDone();
      Print(title);
      _lastItem = true;
    }
  }
}
