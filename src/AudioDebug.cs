/*
 * Wraps AudioSystem's logging with fixed log types. Every method except OutputLogStatus and
 * LogNotification carries Conditional attributes, so calls to them are compiled out unless
 * UNIVERSE_LOGGING or UNITY_EDITOR is defined.
 */
using System;
using System.Diagnostics;

using FMOD;
using FMOD.Studio;
using UnityEngine;

using Debug = UnityEngine.Debug;


public static class AudioDebug
{
    /// <summary>
    /// Not conditional, so this status line is always logged when called.
    /// </summary>
    public static void OutputLogStatus()
    {
        AudioSystem.Log(LogType.Log, "$ UNIVERSE_DEBUG is *not* enabled. AudioDebug logging is disabled." );
    }

    /// <summary>
    /// Not conditional, so it always forwards to AudioSystem.LogNotification.
    /// </summary>
    public static void LogNotification( string message )
    {
        AudioSystem.LogNotification(message);
    }

    [Conditional("UNIVERSE_LOGGING"), Conditional("UNITY_EDITOR")]
    public static void Log(string message)
    {
        AudioSystem.Log(LogType.Log, message);
    }

    [Conditional("UNIVERSE_LOGGING"), Conditional("UNITY_EDITOR")]
    public static void LogFormat(UnityEngine.Object context, string message, params System.Object[] args)
    {
        AudioSystem.LogFormat(LogType.Log, context, message, args);
    }

    [Conditional("UNIVERSE_LOGGING"), Conditional("UNITY_EDITOR")]
    public static void LogError(string message)
    {
        AudioSystem.Log(LogType.Error, message);
    }

    [Conditional("UNIVERSE_LOGGING"), Conditional("UNITY_EDITOR")]
    public static void LogError(UnityEngine.Object context, string message)
    {
        AudioSystem.LogFormat(LogType.Error, context, message);
    }

    [Conditional("UNIVERSE_LOGGING"), Conditional("UNITY_EDITOR")]
    public static void LogWarning(UnityEngine.Object context, string message)
    {
        AudioSystem.LogFormat(LogType.Warning, context, message);
    }

    [Conditional("UNIVERSE_LOGGING"), Conditional("UNITY_EDITOR")]
    public static void LogWarningFormat(UnityEngine.Object context, string message, params System.Object[] args)
    {
        AudioSystem.LogFormat(LogType.Warning, context, message, args);
    }

    [Conditional("UNIVERSE_LOGGING"), Conditional("UNITY_EDITOR")]
    public static void LogErrorFormat(UnityEngine.Object context, string message, params System.Object[] args)
    {
        AudioSystem.LogFormat(LogType.Error, context, message, args);
    }

    [Conditional("UNIVERSE_LOGGING"), Conditional("UNITY_EDITOR")]
    public static void LogErrorFormat(string message, params System.Object[] args)
    {
        AudioSystem.LogFormat(LogType.Error, null, message, args);
    }

    [Conditional("UNIVERSE_LOGGING"), Conditional("UNITY_EDITOR")]
    public static void LogException(Exception e)
    {
        // Logs only the exception's message, with no context object.
        AudioSystem.LogFormat(LogType.Exception, null, e.Message);
    }

    [Conditional("UNIVERSE_LOGGING"), Conditional("UNITY_EDITOR")]
    public static void Assert(bool condition)
    {
        // Logs an Assert entry only when the condition is false; nothing is thrown.
        if ( !condition )
        {
            AudioSystem.LogFormat(LogType.Assert, null, "Assertion failed");
        }
    }
}
