/*
 * Wraps one named parameter on an FMOD event reached through an IEventInstanceController. Every
 * Set, GetValue and SetByLabel call first runs CheckStateAndTryInit, which retries the lookup
 * until it succeeds and then caches the ID for good. While the controller is missing or not ready,
 * or the name is not found, these calls return false and do nothing. AudioParameterGlobal stores
 * an ID and path and forwards every read and write to AudioSystem.instance.
 */
using System;
using UnityEngine;
using FMODUnity;
using FMOD.Studio;

public class AudioParameter {

    // The parameter internal FMOD id.
    System.Nullable<PARAMETER_ID> id;

    // The audio source containing the parameter (possibly prefab)
    IEventInstanceController eic;

    // The name of the parameter
    string paramName;

    MonoBehaviour context;

    /// <summary>
    /// Keeps the result of the most recent lookup attempt; it is no longer updated once the ID is
    /// cached.
    /// </summary>
    FMOD.RESULT lastResult;

    enum State
    {
        NotInitialized = 0,
        AudioSourceControllerNotSet = 1,    // ASC not set in construct
        AudioSourceControllerNotReady = 2,  // ASC is initializing
        ErrorGettingParameter = 3,          // ASC is ready, but parameter doesnt exist
        Ready = 4,
    }
    /// <summary>
    /// Recomputed on every public call, so it reflects the most recent attempt.
    /// </summary>
    State state;

    public AudioParameter(IEventInstanceController asc, string paramName, MonoBehaviour context)
    {
        this.eic = asc;
        this.paramName = paramName;
        this.context = context;
        id = null;
        // A single attempt is made here; failing now is harmless because later calls retry.
        state = CheckStateAndTryInit();
    }

    public bool Set(float value)
    {
        state = CheckStateAndTryInit();
        if (state == State.Ready) {
            eic.SetParameterInternal(id.Value, value);
            return true;
        } else {
            return false;
        }
    }

    public bool GetValue(out float value)
    {
        // Callers see -1 when the parameter is unavailable, alongside the false return.
        value = -1f;
        state = CheckStateAndTryInit();
        if (state == State.Ready) {
            eic.GetParameterInternal(id.Value, out value);
            return true;
        } else {
            return false;
        }
    }

    public bool SetByLabel(string value)
    {
        state = CheckStateAndTryInit();
        if (state == State.Ready) {
            eic.SetParameterInternalByLabel(id.Value, value);
            return true;
        } else {
            return false;
        }
    }

    FMOD.RESULT GetParameterID(IEventInstanceController eic)
    {
        PARAMETER_DESCRIPTION paramDesc;
        // On failure, id stays null, so the next call tries again.
        FMOD.RESULT result = eic.evtDesc.getParameterDescriptionByName(paramName, out paramDesc);
        if (result == FMOD.RESULT.OK) {
            id = paramDesc.id;
        }
        return result;
    }

    State CheckStateAndTryInit()
    {
        // Once the ID is cached, later readiness of the controller is no longer checked.
        if (id != null) {
            return State.Ready;
        } else if (eic == null) {
            return State.AudioSourceControllerNotSet;
        } else if (!eic.isReady) {
            return State.AudioSourceControllerNotReady;
        } else {
            // try to get the param id and update the state
            lastResult = GetParameterID(eic);
            if (lastResult == FMOD.RESULT.OK) {
                return State.Ready;
            } else {
                return State.ErrorGettingParameter;
            }
        }
    }

    public static string GetDebugString(AudioParameter param)
    {
        float val;
        if (param.GetValue(out val)) {
            return string.Format("value: {0}", val);
        } else {
            // Shown whenever GetValue fails, for example before the controller is ready.
            return "N/A";
        }
    }
}

public class AudioParameterGlobal
{
    internal FMOD.Studio.PARAMETER_ID id;
    internal string path;

    public AudioParameterGlobal(PARAMETER_ID id, string path)
    {
        this.id = id;
        this.path = path;
    }

    public void Set(float value)
    {
        AudioSystem.instance.SetGlobalParameter(this, value);
    }

    public void SetDiscrete(int value)
    {
        AudioSystem.instance.SetGlobalParameter(this, value);
    }

    public void SetLabeled(string label)
    {
        AudioSystem.instance.SetGlobalParameterByLabel(this, label);
    }

    public float Get()
    {
        return AudioSystem.instance.GetGlobalParameterValue(this);
    }

    public static string GetDebugString(AudioParameterGlobal param)
    {
        if (param != null) {
            // Prints the path and the first two words of the FMOD parameter ID.
            return string.Format("AudioParameterGlobal: {0} id:{1},{2}", param.path, param.id.data1, param.id.data2);
        } else {
            return "null";
        }
    }
}
