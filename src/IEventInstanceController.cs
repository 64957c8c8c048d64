using UnityEngine;


/// <summary>
/// Interface that all the different event controllers will implement
/// </summary>
public interface IEventInstanceController
{
    /// <summary>
    /// Start playing out the instance
    /// </summary>
    void SchedulePlay();

    /// <summary>
    /// Stop playing the instance at the next possible opportunity
    /// </summary>
    void ScheduleStop();

    /// <summary>
    /// Performs actual play operation
    /// </summary>
    void PlayInternal();

    /// <summary>
    /// Performs actual stop/abort operation. Primarily used for cleaning up on destroy
    /// </summary>
    void Stop();

    /// <summary>
    /// Returns the instance at idx, for controllers that manage more than one instance.
    /// </summary>
    FMOD.Studio.EventInstance GetEventInstance(int idx);
    bool GetParameterInternal(FMOD.Studio.PARAMETER_ID id, out float value);
    void SetParameterInternal(FMOD.Studio.PARAMETER_ID id, float value);
    void SetParameterInternalByLabel(FMOD.Studio.PARAMETER_ID id, string value);

    /// <summary>
    /// True while the controller holds usable event instances.
    /// </summary>
    bool isValid { get; }

    bool isActiveAndEnabled { get; }

    /// <summary>
    /// True once the controller can take play and parameter calls.
    /// </summary>
    bool isReady { get; }

    FMOD.Studio.EventDescription evtDesc { get; }
}
