/*
 * Checks three helpers that need no database. The first is a GZipCompress round trip through a
 * file. The second is Utils.CleanUp on a folder under the temp path, and the third is
 * Progress.Wait counting down on a label.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using Xunit;

namespace Green.DbTools.Tests
{
  public class EngineTests
  {
    [Fact]
    public void GZipCompress_writes_raw_deflate_that_Uncompress_reads_back()
    {
      string dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
      Directory.CreateDirectory(dir);
      var text = new StringBuilder();
      // Builds at least 100000 characters of lines that differ from one another, so the compressed
      // file holds real data.
      for (int i = 0; text.Length < 100000; i++)
        text.AppendLine($"INSERT INTO [T] VALUES ({i}, '{i * 7919 % 10007}')");
      File.WriteAllText(Path.Combine(dir, "data.sql"), text.ToString());

      var compress = new GZipCompress { InputFile = Path.Combine(dir, "data.sql"), OutputFile = Path.Combine(dir, "data.sql.gz") };
      compress.Compress();
      // Reading the output with a plain DeflateStream shows it holds deflate data with no gzip
      // header around it.
      using (var deflate = new DeflateStream(File.OpenRead(compress.OutputFile), CompressionMode.Decompress))
        Assert.Equal(text.ToString(), new StreamReader(deflate).ReadToEnd());

      var uncompress = new GZipCompress { InputFile = compress.OutputFile, OutputFile = Path.Combine(dir, "copy.sql") };
      uncompress.Uncompress();
      Assert.Equal(text.ToString(), File.ReadAllText(uncompress.OutputFile));
      Directory.Delete(dir, true);
    }

    [Fact]
    public void CleanUp_empties_the_folder_under_the_temp_path_but_keeps_its_subfolders()
    {
      string name = Path.DirectorySeparatorChar + Guid.NewGuid().ToString("N");
      string dir = Path.GetTempPath() + name;
      Directory.CreateDirectory(Path.Combine(dir, "sub"));
      File.WriteAllText(Path.Combine(dir, "schema.sql"), "x");
      File.WriteAllText(Path.Combine(dir, "sub", "kept.sql"), "x");

      Utils.CleanUp(name);

      // Files directly in the folder are deleted, while the subfolder and its file are left alone.
      Assert.Empty(Directory.GetFiles(dir));
      Assert.True(File.Exists(Path.Combine(dir, "sub", "kept.sql")));
      Directory.Delete(dir, true);
    }

    [Fact]
    public void Wait_counts_the_seconds_down_on_the_label_then_clears_it()
    {
      var label = new Label();
      var shown = new List<string>();
      label.TextChanged += (sender, e) => shown.Add(label.Text);
      var watch = Stopwatch.StartNew();

      Progress.Wait(2, label);

      // The 100 ms of slack allows for timer granularity on a two second wait.
      Assert.True(watch.ElapsedMilliseconds >= 1900);
      // TextChanged records every value set: one number per second, then the cleared text.
      Assert.Equal(new[] { "2", "1", "" }, shown);
    }
  }
}
