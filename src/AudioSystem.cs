/*
 * Wraps FMOD's Studio and low-level systems for a Unity component. Both system handles live in one
 * static AudioStaticState, which Init creates on first use and ShutdownFMOD discards, so every
 * AudioSystem object shares them while the static instance field points at the latest one
 * initialised. Each frame, UpdateEngine applies any change to suspendMixer and then ticks the
 * Studio system. Thin wrappers look up buses, events, plugins and global parameters, and most
 * global-parameter calls record the parameter in a path-sorted list for debug output. Debug
 * readouts derive volume from the master group's head DSP metering, and the described Check
 * overloads log failures through audioLog or Unity's logger.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Threading;
using System.Text;

using UnityEngine;
using FMOD;
using FMOD.Studio;

using FMODUnity;



public class AudioSystem
    : UniverseBehaviour
{
    /// <summary>
    /// Polled by UpdateEngine, which compares it with suspendMixerOld so mixerSuspend or
    /// mixerResume is called once per change rather than every frame; while it is true the Studio
    /// update is skipped.
    /// </summary>
    public bool suspendMixer;


    // Total number of real voices. Virtual voices dont count towards this.
    [Range (8, 128)]
    public int maxRealChannels = 64;


    // Global parameters
    ReferencePool<AudioParameterGlobal> globalParamList = new ReferencePool<AudioParameterGlobal> (128, false) ;

    /// <summary>
    /// Used by AddGlobalParameterDebug to re-sort globalParamList by path after each insertion, so
    /// debug output lists parameters in path order.
    /// </summary>
    AudioParamComparer audioParamComparer = new AudioParamComparer ();



    // The AudioSystem.instance is a singleton that acts as the interface to the audio virtual machine.
    // In fact, multiple instances are handled gracefully by sharing the same underlying implementation.
    static AudioStaticState staticState;
    /// <summary>
    /// Set by every Init call to the object making it and cleared by ShutdownFMOD; the static
    /// logging helpers test it to choose between audioLog and Unity's own logger.
    /// </summary>
    public static AudioSystem instance;
    bool mute;
    /// <summary>
    /// suspendMixerOld holds the suspend state last sent to the low-level mixer, so a transition is
    /// detected only when suspendMixer differs from it.
    /// </summary>
    bool suspendMixerOld;
    bool muteOld;


    /// <summary>
    /// Head DSP of the master channel group, fetched lazily by the metering and debug methods while
    /// hasHandle reports no handle; the default struct value carries none.
    /// </summary>
    DSP mixerHead;

    /// <summary>
    /// The public properties and the private ss/lls shorthands all read the shared static state, so
    /// they need Init to have run and fail with a null reference after ShutdownFMOD.
    /// </summary>
    public FMOD.Studio.System studioSystem
    {
        get { return staticState.ss; }
    }

    public FMOD.System lowLevelSystem
    {
        get { return staticState.lls; }
    }

    FMOD.Studio.System ss
    {
        get { return staticState.ss; }
    }

    FMOD.System lls
    {
        get { return staticState.lls; }
    }


    /// <summary>
    /// Only the first Init, or the first after ShutdownFMOD, creates and initialises the shared
    /// FMOD state with maxRealChannels and the given DSP buffer settings; later calls only take
    /// over the instance field, so their buffer arguments and channel limit go unused.
    /// SetBufferSize is the route for changing buffers afterwards.
    /// </summary>
    public void Init (uint dspBufferSize, int dspBufferCount, int dspSampleRate)
    {
        instance = this;

        if (staticState == null)
        {
            staticState = new AudioStaticState ();
            staticState.Init (maxRealChannels, dspBufferSize, dspBufferCount, dspSampleRate);
        }
        HandleEditorMute ();
    }


    /// <summary>
    /// The suspend/resume transition comes first. On the frame suspendMixer turns true, ss.update
    /// is already skipped, and on the frame it turns false the mixer resumes before the Studio
    /// update runs.
    /// </summary>
    public void UpdateEngine ()
    {
        // Mute/resume state transitions (may stall mixer thread)
        if (suspendMixer != suspendMixerOld)
        {
            if (suspendMixer)
                Check (lls.mixerSuspend (), "LLS suspend mixer", this);
            else
                Check (lls.mixerResume (), "LLS resume mixer", this);
            suspendMixerOld = suspendMixer;
        }

        HandleEditorMute ();

        if (!suspendMixer)
            ss.update ();
    }


    /// <summary>
    /// Asks the Studio system to execute its queued commands now rather than at the next update;
    /// CheckError only turns the result into a bool, which is dropped here.
    /// </summary>
    public void FlushCommands (UnityEngine.Object context)
    {
        CheckError (ss.flushCommands (), context);
    }


    /// <summary>
    /// Queries the current output driver's index, then that driver's info, and returns only its
    /// sample rate; the GUID, speaker mode and channel count are discarded.
    /// </summary>
    public int GetSampleRate (UnityEngine.Object context)
    {
        int sampleRate = -1;
        int driverIdx;
        lls.getDriver (out driverIdx);
        Guid guid;
        SPEAKERMODE mode;
        int channelCount;
        CheckError (lls.getDriverInfo (driverIdx, out guid, out sampleRate, out mode, out channelCount), context);
        return sampleRate;
    }


    public bool SetBufferSize (uint bufSize, int bufferCount)
    {
        return staticState.RestartWithNewBufferSize (bufSize, bufferCount);
    }


    public Bus GetBus (string busPath, UnityEngine.Object context)
    {
        Bus bus;
        CheckError (ss.getBus (busPath, out bus), context);
        return bus;
    }


    /// <summary>
    /// Shuts down the shared static state and clears both statics, so the next Init builds a fresh
    /// state; until then every property or wrapper that reads ss or lls fails.
    /// </summary>
    public void ShutdownFMOD ()
    {
        staticState.Shutdown ();
        staticState = null;
        instance = null;        
    }


    /// <summary>
    /// Mutes by switching the low-level output to NOSOUND and unmutes by restoring the output type
    /// stored in the static state, rather than changing any bus volume.
    /// </summary>
    public void SetMute (bool muteNew)
    {
        mute = muteNew;
        if (mute)
        {
            Check (lls.setOutput (OUTPUTTYPE.NOSOUND), "LLS set output NOSOUND", this);
        }
        else
        {           
            Check (lls.setOutput (staticState.outputType), "LLS set default output", this);
        }
    }


    public bool IsMuted ()
    {
        return mute;
    }


    public void LoadBank (string bankName, bool async = false)
    {
        staticState.LoadBank (bankName, async);
    }


    public void FinishBankLoading ()
    {
    }


    public int GetLoadedBankCount ()
    {
        int cnt = -1;
        
        AudioSystem.Check (ss.getBankCount (out cnt), "Get loaded bank count");
        return cnt;
    }


    /// <summary>
    /// Play and Stop schedule only on a non-null controller that is active and enabled; otherwise
    /// nothing is scheduled for the event.
    /// </summary>
    public static void Play (IEventInstanceController srcCtrl, MonoBehaviour script)
    {
        if (srcCtrl != null && srcCtrl.isActiveAndEnabled)
            srcCtrl.SchedulePlay ();
        CheckSourceEditor (srcCtrl, script);
    }


    public static void Stop (IEventInstanceController srcCtrl, MonoBehaviour script)
    {
        if (srcCtrl != null && srcCtrl.isActiveAndEnabled)
            srcCtrl.ScheduleStop ();
        CheckSourceEditor (srcCtrl, script);
    }


    /// <summary>
    /// Stops every event under the master bus and then flushes, so the Studio system carries out
    /// the stop now instead of waiting for the next UpdateEngine.
    /// </summary>
    public void StopAllImmediately ()
    {
        this.StopAllEvents ();
        this.FlushCommands (this);
    }


    /// <summary>
    /// "bus:/" is the master bus path, so this reaches every event routed through the mix;
    /// IMMEDIATE cuts them without fadeouts.
    /// </summary>
    public void StopAllEvents ()
    {
        Bus masterBus;
        Check(ss.getBus ("bus:/", out masterBus), "Get master bus", this);
        masterBus.stopAllEvents (STOP_MODE.IMMEDIATE);
    }


    public void SetBusMute (string path, bool mute)
    {
        Bus bus;
        Check(ss.getBus (path, out bus), "Get bus", this);
        bus.setMute(mute);
    }


    /// <summary>
    /// Text starting with a brace is parsed as a GUID string by Util.parseID; any other text is
    /// treated as a path and looked up in the loaded banks. Only ERR_EVENT_NOTFOUND throws; other
    /// lookup failures return without an exception.
    /// </summary>
    public FMOD.GUID PathToGUID (string path)
    {
        GUID guid;
        if (path.StartsWith ("{"))
        {
            Util.parseID (path, out guid);
        }
        else
        {
            RESULT res = ss.lookupID (path, out guid);
            if (res == FMOD.RESULT.ERR_EVENT_NOTFOUND)
                throw new FMODUnity.EventNotFoundException (path);
        }
        return guid;
    }


    /// <summary>
    /// This overload logs a failed lookup through Check, with the event's text as description; the
    /// GUID overload below hands back the raw result instead.
    /// </summary>
    public FMOD.Studio.EventDescription GetEventDescription (FMODUnity.EventReference audioEvt, UnityEngine.Object context)
    {
        FMOD.Studio.EventDescription evtDesc;
        AudioSystem.Check (ss.getEventByID (audioEvt.Guid, out evtDesc), "Getting " + audioEvt.ToString (), context);
        return evtDesc;
    }


    public FMOD.RESULT GetEventDescription (FMOD.GUID guid, out FMOD.Studio.EventDescription evtDesc)
    {
        return ss.getEventByID (guid, out evtDesc);
    }


    /// <summary>
    /// Goes through PathToGUID, so an unknown path throws, while the result of getEventByID itself
    /// is not checked.
    /// </summary>
    public FMOD.Studio.EventDescription GetEventDescription (string path)
    {
        FMOD.Studio.EventDescription evtDesc;
        ss.getEventByID (this.PathToGUID(path), out evtDesc);

        return evtDesc;
    }


    /// <summary>
    /// Unlike GetEventDescription(string), this does no brace parsing and reports failure by
    /// returning false instead of throwing. True means lookupID found the path; getEventByID's own
    /// result is not checked. On failure the out value is a default, handle-less description.
    /// </summary>
    public bool TryGetEventDescription (string path, out EventDescription evtDesc)
    {
        FMOD.GUID guid;
        if (ss.lookupID (path, out guid) == RESULT.OK)
        {
            ss.getEventByID (guid, out evtDesc);
            return true;
        }
        else
        {
            evtDesc = new EventDescription ();
            return false;
        }
    }


    /// <summary>
    /// Sets the Studio listener count to one and reports success whatever listenerIdx is passed;
    /// RemoveListener below has an empty body.
    /// </summary>
    public bool AddListener (int listenerIdx)
    {
        ss.setNumListeners (1);
        return true;
    }


    public void RemoveListener (int listenerIdx)
    {

    }


    /// <summary>
    /// Converts the GameObject into 3D attributes via RuntimeUtils and assigns them to the given
    /// listener index.
    /// </summary>
    public void SetListenerLocation (int listenerIdx, GameObject gameObject)
    {
        ss.setListenerAttributes (listenerIdx, RuntimeUtils.To3DAttributes (gameObject));
    }
    

    public FMOD.DSP CreateDSP (FMOD.DSP_TYPE type, UnityEngine.Object context)
    {
        FMOD.DSP dsp;
        AudioSystem.CheckError (lls.createDSPByType (type, out dsp), context);
        return dsp;
    }


    /// <summary>
    /// Returns 0 when the static state has no handle for pluginName; otherwise it asks FMOD for the
    /// plugin's info, passing 40 as the name buffer length, and keeps only the version.
    /// </summary>
    public uint GetPluginVersion (string pluginName)
    {
        uint version = 0;

        uint pluginHandle;
        if (staticState.GetPluginHandle (pluginName, out pluginHandle))
        {
            PLUGINTYPE pluginType;
            string name;
            AudioSystem.Check (lls.getPluginInfo (pluginHandle, out pluginType, out name, 40, out version));
        }
        return version;
    }




    /// <summary>
    /// On success the parameter is built from its description's id and registered for debug
    /// display. On failure Check logs the path, and a parameter with a default id is returned
    /// unregistered, so callers still get an object back.
    /// </summary>
    public AudioParameterGlobal GetGlobalParameter (string path)
    {
        PARAMETER_DESCRIPTION paramDesc;
        if (AudioSystem.Check (ss.getParameterDescriptionByName (path, out paramDesc), "Getting global parameter " + path))
        {
            AudioParameterGlobal param = new AudioParameterGlobal (paramDesc.id, path);
            AddGlobalParameterDebug (param);
            return param;
        }
        else
        {
            return new AudioParameterGlobal (new FMOD.Studio.PARAMETER_ID (), path);
        }
    }


    /// <summary>
    /// Both setters use the one-argument Check, which logs nothing, so a failed set only shows as a
    /// false return that is dropped; the parameter is still recorded for debug output.
    /// </summary>
    public void SetGlobalParameter (AudioParameterGlobal param, float value)
    {
        AudioSystem.Check (ss.setParameterByID (param.id, value));
        AddGlobalParameterDebug (param);
    }

    
    public void SetGlobalParameterByLabel (AudioParameterGlobal param, string value)
    {
        AudioSystem.Check (ss.setParameterByIDWithLabel (param.id, value));
        AddGlobalParameterDebug (param);
    }

    
    /// <summary>
    /// Returns the finalValue out parameter, or -1 when the query fails, so a parameter whose value
    /// is -1 can't be told apart from an error. This overload does not record the parameter for
    /// debug.
    /// </summary>
    public float GetGlobalParameterValue (FMOD.Studio.PARAMETER_ID paramId)
    {
        float value;
        float finalValue = -1f;
        if (ss.getParameterByID (paramId, out value, out finalValue) == RESULT.OK)
            return finalValue;
        else
            return -1.0f;
    }



    /// <summary>
    /// Same query as the PARAMETER_ID overload, but it also records the parameter in the debug list
    /// before testing the result.
    /// </summary>
    internal float GetGlobalParameterValue (AudioParameterGlobal param)
    {
        float value;
        float finalValue = -1f;
        RESULT result = ss.getParameterByID (param.id, out value, out finalValue);
        this.AddGlobalParameterDebug (param);
        if (result == RESULT.OK)
            return finalValue;
        else
            return -1.0f;
    }


    public string[] GetPluginNames ()
    {
        return staticState.pluginNames;
    }


#region other

    /// <summary>
    /// GetGlobalParameter already records a parameter it finds, and the path check makes the second
    /// add harmless. When the lookup fails, this call is what records the default-id parameter.
    /// </summary>
    public void DebugWatchGlobalParameter (string path)
    {
        AddGlobalParameterDebug (GetGlobalParameter (path));
    }


    public void HandleEditorMute ()
    {
    }


    static void CheckSourceEditor (IEventInstanceController srcCtrl, MonoBehaviour script)
    {
    }


    public AudioLog audioLog
    {
        get { return staticState.audioLog; }
    }


    public void LogBankLoadingState (string header)
    {
        LogNormal (staticState.GetBankLoadingStateDebug (header));

    }


    /// <summary>
    /// A linear scan by path keeps the list free of duplicates; each new entry triggers a full
    /// re-sort, so GlobalParametersToDebugString prints parameters in path order.
    /// </summary>
    void AddGlobalParameterDebug (AudioParameterGlobal param)
    {
        int cnt = globalParamList.count;
        for (int i = 0; i < cnt; i++)
        {
            if (globalParamList.Get (i).path == param.path) return;
        }
        globalParamList.Add (param);

        // This is very slow, but it's only for debugging.
        globalParamList.Sort_SLOW (audioParamComparer);
    }


    /// <summary>
    /// Cached overlay text and the unscaled time it was built, so the text is rebuilt at most every
    /// 0.25 s even though OnGUI can run several times per frame.
    /// </summary>
    string lastDebugText;
    float lastDebugUpdate;

    /// <summary>
    /// Draws a draggable 300x150 window with id 0, whose contents come from DrawDebugOverlay.
    /// </summary>
    void OnGUI ()
    {
        GUI.Window (0, new Rect (10, 10, 300, 150), DrawDebugOverlay, "Audio");
    }


    void DrawDebugOverlay (int windowID)
    {
        // Uses unscaled time, so pausing or slowing Time.timeScale doesn't stop the overlay
        // refreshing.
        if (lastDebugUpdate + 0.25f < Time.unscaledTime)
        {
            // Lazily get the mixer head so that effects have had a chance to reset themselves into DSP architecture
            if (mixerHead.hasHandle () == false)
            {
                ChannelGroup channelGroup;
                lls.getMasterChannelGroup (out channelGroup);
                channelGroup.getDSP (0, out mixerHead);

                // This sets the RMS to a global state. Other uses
                // of metering will mess with RMS measurements. Therefore we
                // just reenable it always.
                mixerHead.setMeteringEnabled (false, true);
            }

            StringBuilder builder = new StringBuilder ();
            FMOD.Studio.CPU_USAGE cpuUsageUpdate;
            FMOD.CPU_USAGE cpuUsageDsp;
            ss.getCPUUsage (out cpuUsageUpdate, out cpuUsageDsp);
            builder.AppendFormat ("CPU: dsp = {0:F1}%, studio = {1:F1}%\n", cpuUsageDsp.dsp, cpuUsageUpdate.update);
            int currentAlloc, maxAlloc;
            Memory.GetStats (out currentAlloc, out maxAlloc);
            // Shifting right by 20 divides the byte counts by 1,048,576 with truncation, so
            // 3,500,000 bytes shows as 3MB.
            builder.AppendFormat ("MEMORY: cur = {0}MB, max = {1}MB\n", currentAlloc >> 20, maxAlloc >> 20);
            int numRealVoicesPlaying, numVoicesPlaying;
            lls.getChannelsPlaying (out numVoicesPlaying, out numRealVoicesPlaying);
            builder.AppendFormat ("CHANNELS: real = {0}, total = {1}\n", numRealVoicesPlaying, numVoicesPlaying);
            DSP_METERING_INFO meteringInfo;
            mixerHead.getMeteringInfo (IntPtr.Zero, out meteringInfo);
            // Combines the per-channel RMS levels as the square root of their mean square, scales
            // by sqrt 2 and converts to dB. For example, stereo levels 0.5 and 0 give sqrt(0.25/2)
            // = 0.354, times 1.414 = 0.5, about -6.0 dB. Zero channels give NaN, which fails the >
            // 0 test and becomes -80 dB.
            float rms = 0;
            for (int ch = 0; ch<meteringInfo.numchannels; ch++)
            {
                rms += meteringInfo.rmslevel[ch] * meteringInfo.rmslevel[ch];
            }
            rms = Mathf.Sqrt (rms / meteringInfo.numchannels);
            float rmsDb = (rms > 0) ? 20.0f * Mathf.Log10 (rms * Mathf.Sqrt (2.0f)) : -80.0f;
            if (rmsDb > 10) // safety precaution
                rmsDb = 10;
            builder.AppendFormat ("VOLUME: RMS = {0:f2}db\n", rmsDb);
            
            lastDebugText = builder.ToString ();
            lastDebugUpdate = Time.unscaledTime;
        }
        GUI.Label (new Rect (10, 40, 290, 100), lastDebugText);
        // Lets the window be moved by dragging anywhere inside it.
        GUI.DragWindow ();
    }

    /// <summary>
    /// Same lazy mixer-head fetch and RMS-to-dB conversion as the overlay, with the same -80 dB
    /// floor and 10 dB cap, but appended to str on every call instead of being cached.
    /// </summary>
    public void GetMeteringInfo (MutableString str)
    {
        if (mixerHead.hasHandle () == false)
        {
            ChannelGroup channelGroup;
            lls.getMasterChannelGroup (out channelGroup);
            channelGroup.getDSP (0, out mixerHead);

            // This sets the RMS to a global state. Other uses
            // of metering will mess with RMS measurements. Therefore we
            // just reenable it always.
            mixerHead.setMeteringEnabled (false, true);
        }
        DSP_METERING_INFO meteringInfo;
        mixerHead.getMeteringInfo (IntPtr.Zero, out meteringInfo);
        float rms = 0;
        for (int ch = 0; ch < meteringInfo.numchannels; ch++)
        {
            rms += meteringInfo.rmslevel[ch] * meteringInfo.rmslevel[ch];
        }
        rms = Mathf.Sqrt (rms / meteringInfo.numchannels);
        float rmsDb = (rms > 0) ? 20.0f * Mathf.Log10 (rms * Mathf.Sqrt (2.0f)) : -80.0f;
        if (rmsDb > 10) // safety precaution
            rmsDb = 10;
        str.Add ("\n  Volume RMS (dB): ");
        str.AddFloat (rmsDb, 4, 2);
    }


    /// <summary>
    /// Reports the current output driver's sample rate, speaker mode name and channel count.
    /// </summary>
    public void DebugGetDriverInfo (MutableString str)
    {
        int driverIdx;
        lls.getDriver (out driverIdx);

        int rate;
        SPEAKERMODE mode;
        int numChannels;
        Guid guid;
        lls.getDriverInfo (driverIdx, out guid, out rate, out mode, out numChannels);


        str.Add ("\n  sample rate    :", rate);
        str.Add ("\n  speaker mode   : ");
        str.Add (EnumNames<FMOD.SPEAKERMODE>.GetName ((int)mode));
        str.Add ("\n  channel count  :", numChannels);
    }


    /// <summary>
    /// Builds the full multi-line status report into str from fresh queries on each call; only the
    /// mixer head handle is kept between calls.
    /// </summary>
    public void ToDebugString (MutableString str)
    {
        if (mixerHead.hasHandle () == false)
        {
            ChannelGroup channelGroup;
            lls.getMasterChannelGroup (out channelGroup);
            channelGroup.getDSP (0, out mixerHead);

            // This sets the RMS to a global state. Other uses
            // of metering will mess with RMS measurements. Therefore we
            // just reenable it always.
            mixerHead.setMeteringEnabled (false, true);
        }


        // Grab a snapshot of data
        uint version;
        
        lls.getVersion (out version);
        OUTPUTTYPE outputType;
        int sampleRate;
        SPEAKERMODE speakerMode;
        int numSpeakers;

        str.Add ("\n  FMOD version   : ");
        // Prints the major version, then two fields built from single masked nibbles. For example,
        // 0x00020207 appears as 2.02.07: (version>>8)&15 is 2, padded to "02"; (version>>4)&15 is
        // 0; version&15 is 7.
        str.AddIntRightJustified ((int)version >> 16, 1);
        str.AddChar ('.');
        str.AddIntZeroPad ((int)version >> 8 & 15, 2);
        str.AddChar ('.');
        str.AddIntZeroPad ((int)version >> 4 & 15, 1);
        str.AddIntZeroPad ((int)version & 15, 1);

        // speakerMode and numSpeakers are read here and again inside the buffer block below, where
        // the rate is also re-read for the latency estimate.
        lls.getOutput (out outputType);
        lls.getSoftwareFormat (out sampleRate, out speakerMode, out numSpeakers);
        string outputTypeName = EnumNames<OUTPUTTYPE>.GetName ((int)outputType);
        string speakerModeName = EnumNames<FMOD.SPEAKERMODE>.GetName ((int)speakerMode);

        str.Add ("\n  Output type    : ");
        str.AddStringFixed (outputTypeName, 9);

        str.Add ("\n  Sample rate    : ");
        str.AddInt (sampleRate);

        str.Add ("\n  SPEAKERMODE    : ");
        str.AddStringFixed (speakerModeName, 9);


        {
            uint dspBufferSizeFrames;
            int dspBufferCount;
            lls.getDSPBufferSize (out dspBufferSizeFrames, out dspBufferCount);

            int rate;
            lls.getSoftwareFormat (out rate, out speakerMode, out numSpeakers);

            // With 1024 frames, 4 buffers and 48000 Hz the latency is
            // (4 - 1.5) * 1024 * 1000 / 48000 + 0.5, truncated to 53 ms.
            float msPerFrame = 1000.0f / rate;
            int latency = (int)((dspBufferCount - 1.5f) * dspBufferSizeFrames * msPerFrame + 0.5f);

            str.Add ("\n  DSP buffers    : ");
            str.AddInt (dspBufferCount);
            str.Add ("x");
            str.AddInt ((int)dspBufferSizeFrames);
            str.Add ("\n  - avg. latency : ");
            str.AddInt (latency);
            str.Add (" ms");
        }

        FMOD.Studio.CPU_USAGE cpu_usage;
        FMOD.CPU_USAGE cpu_usage_dsp;
        ss.getCPUUsage (out cpu_usage, out cpu_usage_dsp);
        str.Add ("\n  CPU usage");
        str.Add ("\n    DSP (MIXER)  :", cpu_usage_dsp.dsp);
        str.Add (" %");
        str.Add ("\n    STREAM       :", cpu_usage_dsp.stream);
        str.Add (" %");
        str.Add ("\n    STUDIO_UPDATE:", cpu_usage.update);
        str.Add (" %");
        str.Add ("\n    CONVOLUTION1 :", cpu_usage_dsp.convolution1);
        str.Add (" %");
        str.Add ("\n    CONVOLUTION2 :", cpu_usage_dsp.convolution2);
        str.Add (" %");
        str.Add ("\n    GEOMETRY     :", cpu_usage_dsp.geometry);
        str.Add (" %");
        str.Add ("\n    update       :", cpu_usage_dsp.update);
        str.Add (" %");

        int currentAlloc;
        int maxAlloc;
        Memory.GetStats (out currentAlloc, out maxAlloc);
        str.Add ("\n  Memory     cur : ", currentAlloc >> 20);
        str.Add ("MB");
        str.Add ("\n             max : ", maxAlloc >> 20);
        str.Add ("MB");

        int maxRealVoicesAllowed;
        lls.getSoftwareChannels (out maxRealVoicesAllowed);
        int numVoicesPlaying;
        int numRealVoicesPlaying;
        lls.getChannelsPlaying (out numVoicesPlaying, out numRealVoicesPlaying);
        str.Add ("\n  Chan. real/max : ");
        str.AddIntRightJustified (numRealVoicesPlaying, 3);
        str.AddChar ('/');
        str.AddIntRightJustified (maxRealVoicesAllowed, 3);
        str.Add ("\n    Tot. inc virt: ");
        str.AddIntRightJustified (numVoicesPlaying, 3);

        BUFFER_USAGE bufferUsage;
        ss.getBufferUsage (out bufferUsage);
        str.Add ("\n  Buffer usage");
        str.Add ("\n    current     :", bufferUsage.studiohandle.currentusage);
        str.Add ("\n    max         :", bufferUsage.studiohandle.peakusage);


        FMOD.ADVANCEDSETTINGS advancedSettings = new FMOD.ADVANCEDSETTINGS ();
        lls.getAdvancedSettings (ref advancedSettings);
        str.Add ("\n  Profile Port  : ", advancedSettings.profilePort);
        // The error counters are static on AudioStaticState, so they are shared by all AudioSystem
        // objects.
        str.Add ("\n  Buffer underruns     ", AudioStaticState.errorCountBufferUnderrun);
        str.Add ("\n  Err # sched. in past ", AudioStaticState.errorCountSchedulePast);
        str.Add ("\n  Err # WASAPI starvat.", AudioStaticState.errorCountWASAPIStarvation);
        str.AddChar ('\n');// Write banks info

        // Banks come from the static state's debug record, not from FMOD's own bank list; loading
        // states are printed as integer enum values.
        int bankCnt = staticState.debugInfo.banks.count;
            
        if (bankCnt == 0)
        {
            str.Add ("\nNo banks loaded!");
        }
        else
        {
            str.Add ("\nBanks");
            for (int i = 0; i < bankCnt; i++)
            {
                AudioStaticState.BankInfo binfo = staticState.debugInfo.banks[i];
                Bank bank = binfo.bank;
                string name = binfo.name;

                LOADING_STATE loadingState = new LOADING_STATE ();
                LOADING_STATE sampleLoadingState = new LOADING_STATE ();
                int eventCount = 0;
                bank.getLoadingState (out loadingState);
                bank.getSampleLoadingState (out sampleLoadingState);
                bank.getEventCount (out eventCount);

                str.Add ("\n");
                str.AddInt (i);
                str.Add (".'");
                str.Add (name);
                str.Add ("'\n    loadingState       :");
                str.AddInt ((int)loadingState);
                str.Add ("\n    sampleloadingState :");
                str.AddInt ((int)sampleLoadingState);
                str.Add ("\n    events             : ");
                str.AddInt (eventCount);
            }
            str.Add ("\n");
        }


        // Appends a newline through MutableString's += operator, then the plugin initialisation
        // text kept by the static state.
        str += "\n";
        str += staticState.GetPluginInitInfo ();
    }

    /// <summary>
    /// Queries each tracked parameter's current value live on every call rather than caching it;
    /// the result of getParameterByID is not checked.
    /// </summary>
    public void GlobalParametersToDebugString (MutableString str)
    {
        str.Add ("\n\nGlobal param:");
        for (int i = 0, n = globalParamList.count; i < n; i++)
        {
            // for each param, get value and print to info panel
            str.Add ("\n  ");
            str.AddStringFixed (globalParamList.Get (i).path, 18);
            str.Add (" ");
            float value = 0, finalValue = 0;
            ss.getParameterByID (globalParamList.Get (i).id, out value, out finalValue);
            str.AddFloat (finalValue, 4, 2);
        }
    }

    /// <summary>
    /// Returns a fixed message instead of failing when no static state exists, as before Init or
    /// after ShutdownFMOD.
    /// </summary>
    [EditorInfo]
    public string ToDebugString_garbage ()
    {
        if (staticState == null)
            return "static state is null";
        return staticState.ToDebugString_garbage ();
    }
#endregion

#region FMOD error checking

    /// <summary>
    /// CheckError and the one-argument Check only report whether result is OK; they log nothing, so
    /// CheckError's context is not used.
    /// </summary>
    public static bool CheckError (FMOD.RESULT result, UnityEngine.Object context)
    {
        if (result != RESULT.OK)
            return false;
        return true;
    }


    public static bool Check (FMOD.RESULT result)
    {
        if (result != RESULT.OK)
            return false;
        return true;
    }


    /// <summary>
    /// Both described overloads log the description, the result name and FMOD's text for it as an
    /// error and return false on any non-OK result; only the second passes a context object.
    /// </summary>
    public static bool Check (FMOD.RESULT result, string description)
    {
        if (result != RESULT.OK)
        {
            string message = string.Format ("FMOD Error: {0}: {1} {2}", description, result, FMOD.Error.String (result));
            Log (LogType.Error, null, message);
            return false;
        }
        return true;
    }


    public static bool Check (FMOD.RESULT result, string description, UnityEngine.Object context)
    {
        if (result != RESULT.OK)
        {            
            string message = string.Format ("FMOD Error: {0}: {1} {2}", description, result, FMOD.Error.String (result));            
            Log (LogType.Error, context, message);
            return false;
        }
        return true;
    }
#endregion



#region Logging

    /// <summary>
    /// Each logging helper routes the same way: through the current instance's audioLog once Init
    /// has set one, otherwise straight to Unity's logger.
    /// </summary>
    public static void LogNormal (string message)
    {
        {
            if (instance != null)
            {                
                instance.audioLog.Log (message, LogType.Log);
            }
            else
            {             
                UnityEngine.Debug.Log (message);
            }
        }
    }


    public static void Log (LogType logType, string message)
    {
        if (instance != null)
        {
            instance.audioLog.Log (message, logType);
        }
        else
        {
            UnityEngine.Debug.unityLogger.Log (logType, message);
        }
    }


    public static void LogNotification (string message)
    {
        {
            if (instance != null)
            {
                instance.audioLog.LogNotification (message);
            }
            else
            {                
                UnityEngine.Debug.Log (message);
            }
        }
    }


    public static void Log (LogType logType, UnityEngine.Object context, string message)
    {
        if (instance != null)
        {            
            instance.audioLog.Log (context, message, logType);
        }
        else
        {
            UnityEngine.Debug.unityLogger.Log (logType, message, context);
        }
    }


    /// <summary>
    /// Logs "&lt;actionName&gt;: &lt;elapsed&gt; ms" at Log level through LogFormat.
    /// </summary>
    public static void LogProfile (UnityEngine.Object context, string actionName, DebugUtils.Timer timer)
    {
        LogFormat (LogType.Log, context, "{0}: {1} ms", actionName, timer.elapsedMilliseconds);
    }


    // Called from anywhere to log something
    public static void LogFormat (LogType logType, UnityEngine.Object context, string format, params object[] args)
    {
        // The message is formatted in both branches, so a format string that doesn't match args
        // throws FormatException before anything is logged.
        if (instance != null)
        {
            string s = string.Format (format, args);
            instance.audioLog.Log (context, s, logType);
        }
        else
        {
            UnityEngine.Debug.unityLogger.Log (logType, string.Format (format, args), context);
        }
    }

    #endregion


    /// <summary>
    /// Orders parameters by string.CompareTo on their paths, which is culture-sensitive.
    /// </summary>
    class AudioParamComparer : IComparer<AudioParameterGlobal>
    {
        public int Compare (AudioParameterGlobal a, AudioParameterGlobal b)
        {
            return a.path.CompareTo (b.path);
        }
    }
}
