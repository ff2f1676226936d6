/*
 * Base for the progress sinks a deploy writes to: one AddProgress per step, then one of the three
 * end methods.
 */
using System;
using System.Windows.Forms;
using System.Threading;

namespace Green.DbTools
{
  public abstract class Progress
  {
    protected abstract void SetLastProgressItemDone();

    public Progress()
    {
    }

    public Progress(object output)
    {
    }

    /// <summary>
    /// Counts down on the label once a second and pumps UI messages so it repaints; secs 3 shows 3,
    /// 2, 1, then clears.
    /// </summary>
    public static void Wait(int secs, Label output)
    {
      for (int x = 0; x < secs; x++)
      {
        output.Text = (secs - x).ToString();
        Application.DoEvents();
        Thread.Sleep(1000);
      }

      output.Text = string.Empty;
    }

    public abstract void AddProgress( string title );

    public abstract void EndCancel(); 
    public abstract void EndSuccesfully();
    public abstract void EndError();
  }
}
