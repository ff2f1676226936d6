/*
 * Shows deploy progress as rows in a WinForms ListView. Each title becomes a row with the
 * in-progress image, and the previous row switches to the done image and text. The end methods add
 * a spacer row and then a summary row.
 */
using System;
using System.Windows.Forms;
using Green.DbTools;

namespace Green.DbTools
{
  public class ListViewProgress : Progress
  {
    private ListView _lv;

    /// <summary>
    /// The argument must be a ListView, or the cast throws. Its columns, groups and items are reset
    /// at once.
    /// </summary>
    public ListViewProgress(object output)
    {
      _lv = (ListView)output;
      ConfigureListView();
    }

    protected override void SetLastProgressItemDone()
    {
      // Only the last row changes, so on an empty list nothing happens.
      int curr = _lv.Items.Count - 1;

      if (curr > -1)
      {
        _lv.Items[curr].ImageIndex = 1;
        _lv.Items[curr].SubItems[1].Text = "Done.";
      }
    }

    public override void EndSuccesfully()
    {
      SetLastProgressItemDone();
      _lv.Items.Add(CreateProgressItem("", "", 3));
      _lv.Items.Add(CreateProgressItem("All operations completed successfully.", "", 1));
    }

    public override void EndError()
    {
      _lv.Items.Add(CreateProgressItem("", "", 3));
      _lv.Items.Add(CreateProgressItem("Operation terminated with errors!", "", 2));
    }

    public override void EndCancel()
    {
      _lv.Items.Add(CreateProgressItem("", "", 3));
      _lv.Items.Add(CreateProgressItem("Operation Aborted by user!", "", 2));
    }

    public override void AddProgress(string title)
    {
      // Mono paints on the calling thread, so the worker hands the rows to the list's own thread.
      if (_lv.InvokeRequired)
      {
        _lv.Invoke(new Action<string>(AddProgress), title);
        return;
      }

      SetLastProgressItemDone();
      _lv.Items.Add(CreateProgressItem(title, string.Empty, 0));
    }

    private ListView ConfigureListView()
    {
      _lv.Columns.Clear();
      // The title column takes the list width less 60 pixels, leaving room for the 50-pixel
      // progress column.
      _lv.Columns.Add("c1", "Title", _lv.Width - 60);
      _lv.Columns.Add("c2", "Progress", 50);

      _lv.Groups.Clear();
      _lv.Groups.Add("g1", "Performing operations");
      _lv.Groups.Add("g2", "Summary");


      _lv.Items.Clear();
      _lv.HeaderStyle = ColumnHeaderStyle.None;
      _lv.View = View.Details;

      return _lv;
    }

    private ListViewItem CreateProgressItem(string title, string progress, int imgindex)
    {
      string[] s = {title, progress};
      ListViewItem li = new ListViewItem(s, imgindex);
      // Every row, the summary rows included, goes into the first group.
      li.Group = _lv.Groups[0];
      return li;
    }
  }
}
