using System;
using System.IO;
using System.Reflection;

namespace Green.DbTools
{

  public class Packager
  {
    protected string _inFile = string.Empty;
    protected string _outFile = string.Empty;

    public Packager()
    {
    }

    public string OutputFile
    {
      get { return _outFile; }
      set { _outFile = value; }
    }

    public string InputFile
    {
      get { return _inFile; }
      set { _inFile = value; }
    }

    public virtual void Package()
    {
    }

    public virtual void Unpackage()
    {
    }
  }

  public class FilePackager : Packager
  {

    /// <summary>
    /// Without override this method hides Packager.Package, which is empty here in any case.
    /// </summary>
    void Package()
    {
    }

    public override void Unpackage()
    {
      Assembly asm = Assembly.GetEntryAssembly();
      // Reads the named manifest resource from the entry assembly; a wrong name gives a null
      // stream and the Length check throws. Create truncates, so no tail of an older and longer
      // file of the same name is left after the new data.
      using (Stream inFile = asm.GetManifestResourceStream(_inFile))
      using (FileStream outFile = File.Create(_outFile))
      {
        // Reads in chunks of at most 32,767 bytes; a smaller resource is read in one chunk the size
        // of the resource.
        int buffsize = (inFile.Length < Int16.MaxValue) ? (int)inFile.Length : Int16.MaxValue;
        byte[] buffer = new byte[buffsize];

        int bytesread = inFile.Read(buffer, 0, buffer.Length);

        while (bytesread > 0)
        {
          outFile.Write(buffer, 0, bytesread);
          bytesread = inFile.Read(buffer, 0, buffer.Length);
        }

        outFile.Flush();
        outFile.Close();
        inFile.Close();
      }
    }
  }
}
