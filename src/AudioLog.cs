/*
 * Writes audio log lines to a file named by filename, placed in the folder that DebugUtils
 * resolves.
 */
using FMODUnity;
using UnityEngine;
using System;
using System.Diagnostics;


public class AudioLog
{
    private const string filename = "audiolog.txt";

    FileLog log;
    public string pathAudioLog => log.fullPath;

    public AudioLog(BuildInfo buildInfo)
    {
        string infoPath = DebugUtils.GetConsoleLogPath(filename);
        // buildInfo may be null; then null is passed instead of the build info string.
        log = new FileLog(infoPath, buildInfo?.GetBuildInfoString(), false);
    }

    /// <summary>
    /// Every logging method is conditional, so calls are compiled out unless UNIVERSE_LOGGING or
    /// UNITY_EDITOR is defined.
    /// </summary>
    [Conditional("UNIVERSE_LOGGING"), Conditional("UNITY_EDITOR")]
    public void LogNotification( string message )
    {
        LogInternal(message, null, LogType.Log, true);
    }

    [Conditional("UNIVERSE_LOGGING"), Conditional("UNITY_EDITOR")]
    public void Log(string message, LogType logType)
    {
        LogInternal(message, null, logType, false);
    }

    [Conditional("UNIVERSE_LOGGING"), Conditional("UNITY_EDITOR")]
    public void Log(UnityEngine.Object context, string message, LogType logType)
    {
        LogInternal(message, context, logType, false);
    }

    [Conditional("UNIVERSE_LOGGING"), Conditional("UNITY_EDITOR")]
    public void LogInternal(string infoLine, UnityEngine.Object context, LogType logType, bool isNotification)
    {
        // Notifications are padded with two blank lines on each side so they stand out in the
        // file.
        if (isNotification)
        {
            infoLine = $"\n\n{infoLine}\n\n";
        }
        log.LogInternal(infoLine);
    }

    public void Close()
    {
        log.Close();
    }
}
