using System.IO;

/// <summary>
/// A text log file; each line is written through at once.
/// </summary>
public class FileLog
{
    readonly StreamWriter writer;

    public string fullPath { get; }


    public FileLog (string path, string header, bool append)
    {
        fullPath = Path.GetFullPath (path);
        writer = new StreamWriter (fullPath, append) { AutoFlush = true };
        if (header != null)
            writer.WriteLine (header);
    }


    public void LogInternal (string line)
    {
        writer.WriteLine (line);
    }


    public void Close ()
    {
        writer.Dispose ();
    }
}
