using System;
using System.IO;
using System.IO.Compression;

namespace Green.DbTools
{
  public class ProgressEventArgs
  {
    public int Total;
    public int Index;
    public string Action = string.Empty;

    public ProgressEventArgs()
    {
    }

    public ProgressEventArgs(string action, int current, int total)
    {
      Action = action;
      Index = current;
      Total = total;
    }
  }

  /// <summary>
  /// Base for file compressors; callers set InputFile and OutputFile before Compress or Uncompress.
  /// </summary>
  public abstract class Compresser
  {  
    public delegate void ProgressHandler( object sender, ProgressEventArgs e );

    protected string _inFile = string.Empty;
    protected string _outFile = string.Empty;
    protected int _step = 0;
    protected int _max = 0;
		
    protected Compresser(){}

    public string OutputFile
    {
      get{ return _outFile; }
      set{ _outFile = value; }
    }

    public string InputFile
    {
      get{ return _inFile; }
      set{ _inFile = value; }
    }

    /// <summary>
    /// Metodo virtual que debe ser implementado por las clases que extiendan a esta 
    /// para comprimir un archivo.
		/// </summary>
		public abstract void Compress();

		/// <summary>
		/// Metodo virtual que debe ser implementado por las clases que extiendan a esta 
		/// para descomprimir un archivo.
		/// </summary>
		public abstract void Uncompress();

    public event ProgressHandler Progress
    {
      add{ progress += value; }
      remove{ progress -= value; }
    }

    private ProgressHandler progress;
     
    /// <summary>
    /// The step counter advances only when a handler is attached, so with no subscriber it stays at
    /// 0.
    /// </summary>
    protected void OnProgress()
    {
      if( progress != null )
      {
        progress(this, new ProgressEventArgs(string.Empty, _step, _max));
        _step++;
      }
    }
	}

  /// <summary>
	/// Clase que proporciona metodos para comprimir un archivo en GZip y descomprimirlo.
	/// </summary>
	public class GZipCompress : Compresser
	{
		/// <summary>
		/// Comprime un archivo usando el algoritmo GZip.
		/// </summary>
		public override void Compress()
		{
      using (FileStream infile = File.OpenRead(_inFile))
      using (FileStream outfile = File.Create(_outFile))
      {
        // guardar la cantidad de "steps" que se dividira la comprecion
        int buffsize = (infile.Length < Int16.MaxValue) ?
          (int)infile.Length : Int16.MaxValue;
        int bytesread = 0;

        _step = 0;

        // _max is the count of full buffers; a 100,000-byte file with a 32,767-byte buffer gives 3,
        // though 4 reads are made.
        if (buffsize > 0)
          _max = (int)(infile.Length / buffsize);

        byte[] buffer = new byte[buffsize];

        // A raw deflate stream is used, with no gzip header, so output only reads back through
        // Uncompress, not through gzip tools.
        using (DeflateStream deflateStream =
               new DeflateStream(outfile, CompressionMode.Compress))
        {
          bytesread = infile.Read(buffer, 0, buffer.Length);

          while (bytesread > 0)
          {
            deflateStream.Write(buffer, 0, bytesread);
            bytesread = infile.Read(buffer, 0, buffer.Length);
            OnProgress();
          }
        }

        infile.Close();
        outfile.Close();
      }
		}

		/// <summary>
		/// Descomprime un archivo usando el algoritmo GZip.
		/// </summary>
		public override void Uncompress()
		{
      using (FileStream outfile = File.Create(_outFile))
      using (FileStream infile = File.OpenRead(_inFile))
      {
        // The buffer is sized from the compressed length, capped at 32,767 bytes; an empty input
        // gives a zero-length buffer and no data is read.
        int buffsize = (infile.Length < Int16.MaxValue) ? (int)infile.Length : Int16.MaxValue;
        int bytesread = 0;

        _step = 0;

        if (buffsize > 0)
          _max = (int)(infile.Length / buffsize);

        byte[] buffer = new byte[buffsize];

        // Closing the deflate stream closes infile as well, so the later Close has no further
        // effect.
        using (DeflateStream deflateStream =
                 new DeflateStream(infile, CompressionMode.Decompress))
        {
          bytesread = deflateStream.Read(buffer, 0, buffer.Length);

          while (bytesread > 0)
          {
            outfile.Write(buffer, 0, bytesread);
            bytesread = deflateStream.Read(buffer, 0, buffer.Length);
            OnProgress();
          }
        }

        outfile.Close();
        infile.Close();
      }
		}
	}
}
