using System;
using UnityEngine;

/// <summary>
/// Scenes here are loaded before anything runs, so a behaviour never has to sleep: it is left as it is and
/// onLoaded is called at once.
/// </summary>
public static class SceneActivator
{
    public static void SleepUntilScenesLoaded (MonoBehaviour behaviour, Action onLoaded)
    {
        onLoaded?.Invoke ();
    }
}
