using System;
using System.Diagnostics;
using System.IO;

public static class DebugUtils
{
    /// <summary>
    /// Measures from its creation until it is disposed.
    /// </summary>
    public class Timer : IDisposable
    {
        readonly Stopwatch stopwatch = Stopwatch.StartNew ();

        public long elapsedMilliseconds
        {
            get { return stopwatch.ElapsedMilliseconds; }
        }

        public void Dispose ()
        {
            stopwatch.Stop ();
        }
    }


    public static Timer GetTimer ()
    {
        return new Timer ();
    }


    /// <summary>
    /// A log file's path beside the program's other output.
    /// </summary>
    public static string GetConsoleLogPath (string fileName)
    {
        return Path.Combine (AppContext.BaseDirectory, fileName);
    }
}
