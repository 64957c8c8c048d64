/*
 * A Unity test harness for FMOD playback with three separate paths. OnGUI drives the Studio event
 * named by evtName: Init creates the instance, buttons start and stop it, and sliders change its
 * pitch and volume. Methods marked [Button] create a separate low-level FMOD system that plays a
 * tiny looping user sound. TestInstrument starts another Studio event, then a coroutine writes
 * note and parameter commands into DSP 2 of that event's channel group every speed seconds until
 * StopTestInstrument stops it. FMOD errors are only logged, so later calls still run after a
 * failure.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using System;
using System.Runtime.InteropServices;

public class TestFMOD : UniverseBehaviour
{
    [FMODUnity.EventRef]
    public string evtName = "";
    FMOD.Studio.EventDescription eventDescription;
    FMOD.Studio.EventInstance evtInstance;

    public string paramName = "TestParam";
    FMOD.ChannelGroup busChannelGroup;
    public float rotationRadius = 10f;

    [FMODUnity.EventRef]
    public string testInstrName = "testplugin";
    FMOD.Studio.EventDescription testInstrEvtDesc;
    FMOD.Studio.EventInstance testInstrEvtInst;

    FMOD.Sound sound;
    FMOD.System system;
    FMOD.ChannelGroup group;
    FMOD.Channel channel;

    DSPCoreCmdBuf cmdBuf = new DSPCoreCmdBuf();

    FMOD.DSP instrumentDsp;
    FMOD.DSP evtInstanceDSP0;
    /// <summary>
    /// Note number sent to the instrument, rebuilt on each coroutine step. The local float pitch in
    /// OnGUI is a different value.
    /// </summary>
    sbyte pitch = 30;

    [Range(0.1f, 10000)]
    public float cutoff;

    [Range(0, 1)]
    public float filterEnabled;

    public int[] sequence;
    int sequenceIdx = 0;
    public int parameterIdx = 1;


    public int transpose = 30;
    /// <summary>
    /// Seconds the coroutine waits between notes.
    /// </summary>
    public float speed = 0.2f;

    void Start()
    {
    }

    /// <summary>
    /// Any previous instance is released before a new one is created, so pressing Init again
    /// replaces the instance rather than adding another.
    /// </summary>
    void Init()
    {
        eventDescription = FMODUnity.RuntimeManager.GetEventDescription(evtName);
        if (evtInstance.isValid())
            CheckError(evtInstance.release());
        CheckError(eventDescription.createInstance(out evtInstance));
    }

    /// <summary>
    /// Unity's immediate-mode GUI redraws this every frame. The state labels and sliders appear
    /// only once the matching handle exists.
    /// </summary>
    void OnGUI()
    {
        GUILayout.BeginArea(new Rect(0, 140, Screen.width, Screen.height - 140));

        FMOD.Studio.LOADING_STATE loadingState;
        if (eventDescription.hasHandle())
        {
            CheckError(eventDescription.getSampleLoadingState(out loadingState));
            GUILayout.Label("eventDescription loadingState: " + loadingState.ToString());
        }

        FMOD.Studio.PLAYBACK_STATE playState;
        if (evtInstance.hasHandle())
        {
            CheckError(evtInstance.getPlaybackState(out playState));
            GUILayout.Label("evtInstance playbackState: " + playState.ToString());
        }

        if (GUILayout.Button("Init"))
        {
            Init();
        }

        if (GUILayout.Button("Play"))
        {
            evtInstance.start();
        }

        if (GUILayout.Button("Stop"))
        {
            evtInstance.stop(FMOD.Studio.STOP_MODE.ALLOWFADEOUT);
        }

        if (evtInstance.hasHandle())
        {
            float pitch = 0f;
            float finetune = 0f;
            CheckError(evtInstance.getPitch(out pitch, out finetune));

            // Slider returns the dragged value. setPitch runs only when that value differs from
            // the one just read, so an untouched slider makes no call.
            float curPitch = Slider("pitch", pitch, -1, 8);
            if (curPitch != pitch)
            {
                CheckError(evtInstance.setPitch(curPitch));
            }

            float vol = 0f;
            CheckError(evtInstance.getVolume(out vol, out finetune));

            float curVol = Slider("volume", vol, 0, 2);
            if (curVol != vol)
            {
                CheckError(evtInstance.setVolume(curVol));
            }
        }

        if (busChannelGroup.hasHandle())
        {
            FMOD.VECTOR listenerPos = new FMOD.VECTOR();
            listenerPos.x = Mathf.Cos(Time.time) * rotationRadius;
            listenerPos.y = 0.0f;
            listenerPos.z = Mathf.Sin(Time.time) * rotationRadius;

            FMOD.VECTOR listenerVel = new FMOD.VECTOR();
            listenerVel.x = 0f;
            listenerVel.y = 0f;
            listenerVel.z = 0f;
        }

        GUILayout.EndArea();
    }

    [Button]
    void Initialize()
    {
        Debug.LogFormat("HELLO I'M A BUTTON - my event is named {0}", evtName);

        if (system.hasHandle())
            AudioSystem.CheckError(system.release(), this);

        AudioSystem.CheckError(FMOD.Factory.System_Create(out system), this);
        // Allows up to 32 channels with distance filtering enabled. This system is separate from
        // the Studio system that FMODUnity runs.
        AudioSystem.CheckError(system.init(32, FMOD.INITFLAGS.CHANNEL_DISTANCEFILTER, IntPtr.Zero), this);
        byte[] bytes = new byte[] {0, 20};

        FMOD.CREATESOUNDEXINFO extendedInfo = new FMOD.CREATESOUNDEXINFO();
        // FMOD needs cbsize to hold the struct's own size. With OPENUSER, the fields below
        // describe the raw bytes as 2-channel 16-bit PCM at 48000 Hz.
        extendedInfo.cbsize = Marshal.SizeOf(extendedInfo);
        extendedInfo.numchannels = 2;
        extendedInfo.defaultfrequency = 48000;
        extendedInfo.length = 2;
        extendedInfo.format = FMOD.SOUND_FORMAT.PCM16;

        AudioSystem.CheckError(system.createSound(bytes, FMOD.MODE.OPENUSER | FMOD.MODE.CREATESAMPLE | FMOD.MODE.LOOP_NORMAL, ref extendedInfo, out sound), this);
        AudioSystem.CheckError(system.update(), this);
    }

    [Button]
    void UpdateFMOD()
    {
        AudioSystem.CheckError(system.update(), this);
    }

    [Button]
    void PlaySound()
    {
        Debug.LogFormat("playSound");
        UnityEngine.Assertions.Assert.IsTrue(system.hasHandle(), "the system needs to have a handle!");
        // The sound starts paused so that mode, pitch and volume are set before any audio plays.
        // The channel is then unpaused and the change is pushed out with update.
        AudioSystem.CheckError(system.playSound(sound, group, true, out channel), this);
        channel.setMode(FMOD.MODE.LOOP_NORMAL | FMOD.MODE.OPENUSER);
        channel.setPitch(0.001f);
        channel.setVolume(0.01f);
        channel.setPaused(false);
        AudioSystem.CheckError(system.update(), this);
    }

    [Button]
    void StopAll()
    {
        Debug.LogFormat("StopAll");
        // The channel is stopped before the system that owns it is released.
        AudioSystem.CheckError(channel.stop(), this);
        AudioSystem.CheckError(system.release(), this);
    }

    [Button]
    void TestInstrument()
    {
        Debug.LogFormat("TestInstrument");
        // Any earlier low-level system is released before a new one is made. The event itself
        // plays through FMODUnity's Studio system.
        if (system.hasHandle())
            AudioSystem.CheckError(system.release(), this);

        AudioSystem.CheckError(FMOD.Factory.System_Create(out system), this);
        AudioSystem.CheckError(system.init(32, FMOD.INITFLAGS.CHANNEL_DISTANCEFILTER, IntPtr.Zero), this);

        testInstrEvtDesc = FMODUnity.RuntimeManager.GetEventDescription(testInstrName);
        if (testInstrEvtInst.isValid())
            CheckError(testInstrEvtInst.release());
        CheckError(testInstrEvtDesc.createInstance(out testInstrEvtInst));

        AudioSystem.CheckError(testInstrEvtInst.start(), this);
        // The flush lets the started instance build its channel group before getChannelGroup reads
        // it.
        AudioSystem.CheckError(FMODUnity.RuntimeManager.StudioSystem.flushCommands(), this);
        FMOD.ChannelGroup group;
        AudioSystem.CheckError(testInstrEvtInst.getChannelGroup(out group), this);

        DebugPrintAllDSPs(group);

        // dsp 2 is an instrument 
        FMOD.DSP_TYPE instrumentDSPType;
        FMOD.DSP_PARAMETER_DESC dpd = new FMOD.DSP_PARAMETER_DESC();
        int numParams = 0;
        group.getDSP(2, out instrumentDsp);
        instrumentDsp.getType(out instrumentDSPType);
        Debug.LogFormat("DSP {0} '{1}'", 2, instrumentDSPType);

        instrumentDsp.getNumParameters(out numParams);
        for (int i = 0; i < numParams; ++i)
        {
            instrumentDsp.getParameterInfo(i, out dpd);
            Debug.LogFormat("- param {0} : {1} '{2}'", i, dpd.type, dpd.name, dpd.label);
        }

        // Started by name so that StopTestInstrument can stop it with the same string.
        StartCoroutine("TestInstrumentCoroutine");
    }

    /// <summary>
    /// Logs the same tree as FMODUtils.GetGroupDetailedInfo, one entry per line: the group summary,
    /// its DSPs in chain order, then each sub-group depth-first.
    /// </summary>
    void DebugPrintAllDSPs(FMOD.ChannelGroup group)
    {
        int numGroups;
        group.getNumGroups(out numGroups);
        int numDsps;
        group.getNumDSPs(out numDsps);
        int numchan;
        string groupName;
        group.getName(out groupName, 20);
        group.getNumChannels(out numchan);

        Debug.LogFormat("group '{0}': subgroups {1}, DSPs {2}, channels {3}", groupName, numGroups, numDsps, numchan);

        int i;
        for (i = 0; i < numDsps; ++i)
        {
            FMOD.DSP dsp;
            group.getDSP(i, out dsp);

            FMOD.DSP_TYPE dspType;
            dsp.getType(out dspType);
    
            Debug.LogFormat("DSP {0} '{1}'", i, dspType);
        }

        for (i = 0; i < numGroups; ++i)
        {
            FMOD.ChannelGroup subGroup;
            group.getGroup(i, out subGroup);
            DebugPrintAllDSPs(subGroup);
        }
    }

    [Button]
    void StopTestInstrument()
    {
        Debug.LogFormat("StopTestInstrument");
        // The coroutine stops before the instance is released, so no more parameter data reaches
        // its DSP.
        StopCoroutine("TestInstrumentCoroutine");
        testInstrEvtInst.stop(FMOD.Studio.STOP_MODE.ALLOWFADEOUT);
        testInstrEvtInst.release();
        system.release();
    }

    IEnumerator TestInstrumentCoroutine()
    {
        while (true)
        {
            // Example: sequence[0] = 12 with transpose 30 gives note 42. Sums above 127 wrap in
            // the default unchecked cast, and an empty sequence makes % throw
            // DivideByZeroException.
            pitch = (sbyte)(sequence[sequenceIdx % sequence.Length] + transpose);
            // Each step rebuilds the buffer from Reset to Finish: one note-on, then parameter 0
            // set to cutoff and parameter 3 set to filterEnabled.
            cmdBuf.Reset(sequence.Length * 3);
            cmdBuf.EnqueueEvent(DSPCoreCmdBuf.EventType.NoteOn, pitch, -1L);
            cmdBuf.SetParameter(0, cutoff, -1L);
            cmdBuf.SetParameter(3, filterEnabled, -1L);
            cmdBuf.Finish();
            // The finished buffer reaches the instrument DSP in a single call, as data parameter
            // 2.
            instrumentDsp.setParameterData(2, cmdBuf.GetBuffer());
            
            yield return new WaitForSeconds(speed);

            // The index advances after the wait and wraps around. With 4 entries, index 3 goes
            // back to 0.
            sequenceIdx = (sequenceIdx+1)%sequence.Length;
        }
    }


    [EditorValidate]
    string CheckStuff ()
    {
        if (string.IsNullOrEmpty(evtName))
        {
            return "evtName is null or empty";
        }
        else
        {
            return null;
        }
    }

    /// <summary>
    /// The label shows the value passed in, so while dragging it lags the slider by one redraw.
    /// Callers compare the returned value with their own to detect a change.
    /// </summary>
    float Slider(string label, float value, float min, float max)
    {
        GUILayout.BeginHorizontal();
        float cur = GUILayout.HorizontalSlider(value, min, max);
        GUILayout.Label(string.Format("{0}: {1}", label, value), GUILayout.Width(150));
        GUILayout.EndHorizontal();
        return cur;
    }

    /// <summary>
    /// Only logs a non-OK result with FMOD's error text and never throws, so the caller carries on.
    /// </summary>
    void CheckError(FMOD.RESULT result)
    {
        if (result != FMOD.RESULT.OK)
        {
            Debug.LogErrorFormat("FMOD Error: {0} {1}", result, FMOD.Error.String(result));
        }
    }
}
