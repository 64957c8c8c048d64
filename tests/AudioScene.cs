using System;
using System.Collections.Generic;
using System.IO;
using FMOD.Studio;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior (DisableTestParallelization = true)]

/// <summary>
/// Starts the audio as the example does (Init, the example bank), holds the objects a test makes and runs
/// frames with UpdateEngine; disposing destroys the objects and shuts the engine down.
/// </summary>
public class AudioScene : IDisposable
{
    public const float dt = 1f / 60f;
    public readonly AudioSystem audio;
    readonly List<GameObject> objects = new List<GameObject> ();

    public AudioScene (bool loadBank = true)
    {
        audio = Object ("Audio").AddComponent<AudioSystem> ();
        audio.Init (1024, 4, 48000);
        if (loadBank)
            audio.LoadBank ("Master.bank");
    }

    /// <summary>An inactive object is activated by the test once its fields are set, as scene data would be.</summary>
    public GameObject Object (string name, bool active = true)
    {
        var go = new GameObject (name);
        go.SetActive (active);
        objects.Add (go);
        return go;
    }

    public AudioSourceController Controller (GameObject go, string eventPath)
    {
        var controller = go.AddComponent<AudioSourceController> ();
        controller.audioEvent = new AudioEvent (eventPath);
        return controller;
    }

    public void Frames (int count, Action<int> beforeFrame = null)
    {
        for (int i = 0; i < count; i++)
        {
            beforeFrame?.Invoke (i);
            PlayerLoop.Step (dt);
            audio.UpdateEngine ();
        }
    }

    public static PLAYBACK_STATE State (IEventInstanceController controller)
    {
        controller.GetEventInstance (0).getPlaybackState (out PLAYBACK_STATE state);
        return state;
    }

    public static string ReadLog ()
    {
        using var reader = new StreamReader (new FileStream (DebugUtils.GetConsoleLogPath ("audiolog.txt"), FileMode.Open, FileAccess.Read, FileShare.ReadWrite));
        return reader.ReadToEnd ();
    }

    public void Dispose ()
    {
        objects.ForEach (UnityEngine.Object.Destroy);
        if (AudioSystem.instance != null)
            AudioSystem.instance.ShutdownFMOD ();
    }
}
