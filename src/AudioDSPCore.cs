/*
 * Drives one DSP effect on an FMOD Studio event instance from a Unity object. Each frame, Update
 * pulls a Config from the attached config component. Until the DSP is found, it gets the event
 * instance from the IEventInstanceController and searches that instance's DSP chain for a DSP
 * named after the config's DSPType. Once the handle is held, every frame it reads the DSP's sample
 * time and, while the event plays, copies the config's parameters onto the DSP. Commands, info and
 * time all pass through one convention: an Opcode written to integer parameter 0, then a payload
 * read or written on data parameter 1.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;
using FMOD;
using FMODUnity;
using UnityEngine;
using UnityEngine.Profiling;
using FMOD.Studio;
using Debug = UnityEngine.Debug;

public class AudioDSPCore : UniverseBehaviour
{
    /// <summary>
    /// The DSP expects this selector in parameter 0 before parameter 1 is touched. The In_ value
    /// pairs with setParameterData (SendData), and the Out_ values pair with getParameterData
    /// (GetDataString, GetDataInt64).
    /// </summary>
    public enum Opcode : Int32
    {
        In_queue_event = 0,
        Out_get_info = 1,
        Out_get_time = 2,
    };

    /// <summary>
    /// DSP parameters 0 to 3 are not driven from the config. Config parameter k is written to DSP
    /// parameter k + 4.
    /// </summary>
    public const int builtInParamCount = 4;

    public bool sendNoteOn;

    public int eventInstanceIdx;

    [RequireInterface(typeof(IAudioDSPCoreConfigComponent))]
    public MonoBehaviour audioDspCoreConfigComponent;

    /// <summary>
    /// Stays -1 until the DSP has been found; dspTime_smp exposes it.
    /// </summary>
    long time_smp = -1;
    bool noteOnSent;
    /// <summary>
    /// Set by FindDSPAndGetDataParameterIdx to the DSP's position in the channel group chain.
    /// DebugInfo uses it to bracket that entry.
    /// </summary>
    int dspIdx = -1;

    DSP dsp;
    IEventInstanceController eic;

    private int dataParamIdx;

    [Serializable]
    public class Config {

        public const int maxParamCount = 16;
        public DSPType dspType;
        public float[] parameters = new float[maxParamCount];

        /// <summary>
        /// Copies element by element into this object's own array, so two configs never end up
        /// sharing one array. Both arrays need at least maxParamCount entries.
        /// </summary>
        public void CopyFrom(Config other)
        {
            dspType = other.dspType;
            for (int i = 0; i < maxParamCount; ++i)
            {
                parameters[i] = other.parameters[i];
            }
        }

        /// <summary>
        /// Eases otherWeight01 with MathUtils.EaseInOut01 and the easing value, then passes it as
        /// the interpolation factor between this config's value and other's for every parameter.
        /// dspType is left unchanged.
        /// </summary>
        public void BlendWith(Config other, float otherWeight01, float easing)
        {
            for (int i = 0; i < maxParamCount; ++i)
            {
                var otherWeightEased = MathUtils.EaseInOut01(otherWeight01, easing);
                parameters[i] = MathUtils.Lerp(otherWeightEased, parameters[i], other.parameters[i]);
            }
        }
    }

    [NonSerialized]
    Config currentConfig;


    /// <summary>
    /// ToString of a member is used as the DSP name to search for on the event instance, so each
    /// member name must match a DSP name in the chain.
    /// </summary>
    public enum DSPType: int
    {
        BOB,
        CIRCVERB,
        WEATHER,
        WITHER,
        WOBBLE,
        K88,
        UNKNOWN
    }

    /// <summary>
    /// Caps the info text read by DebugInfo at 32 bytes.
    /// </summary>
    byte[] dataBuffer = new byte[32];
    EventInstance evtInstance;
    DSPCoreCmdBuf cmdBuf = new DSPCoreCmdBuf();

    void Start()
    {
        eic = gameObject.GetComponentWithInterface<IEventInstanceController>();
    }

    void Update()
    {

        if (audioDspCoreConfigComponent != null)
        {
            var dspConfigComp = audioDspCoreConfigComponent as IAudioDSPCoreConfigComponent;
            if (dspConfigComp != null)
            {
                currentConfig = dspConfigComp.GetConfig();
            }
        }

        PLAYBACK_STATE state;

        // Look for the DSPs inserted by the AudioDSPCoreCtrl on the instance!
        if (currentConfig != null && !dsp.hasHandle() && eic.isReady)
        {
            // get FMOD EventInstance
            if (!evtInstance.hasHandle())
            {
                // Cached once valid, so the controller is asked only until it returns a handle.
                evtInstance = eic.GetEventInstance(eventInstanceIdx);
            }

            if (evtInstance.hasHandle())
            {
                evtInstance.getPlaybackState(out state);

                // The search runs only while the event is starting or playing. This is also the
                // only place the instance's 3D position is set from this object.
                if (state == PLAYBACK_STATE.PLAYING || state == PLAYBACK_STATE.STARTING)
                {
                    AudioSystem.CheckError(evtInstance.set3DAttributes(RuntimeUtils.To3DAttributes(gameObject)), this);

                    // Besides returning the index, this assigns the dsp and dspIdx fields through
                    // out parameters. Once dsp has a handle, the search block above stops running.
                    dataParamIdx = FindDSPAndGetDataParameterIdx(evtInstance, currentConfig.dspType);
                }
            }
        }

        if (dsp.hasHandle())
        {
            time_smp = GetDataInt64(ref dsp, Opcode.Out_get_time);

            evtInstance.getPlaybackState(out state);

            if (state == PLAYBACK_STATE.PLAYING || state == PLAYBACK_STATE.STARTING)
            {
                UpdateDSPParams();
            }

            // Sends at most one NoteOn per component lifetime, and only after the first second of
            // game time while the event is PLAYING.
            if (Time.time > 1.0f && !noteOnSent && state == PLAYBACK_STATE.PLAYING && sendNoteOn)
            {
                NoteOn();
                noteOnSent = true;
            }
        }
    }

    public long dspTime_smp
    {
        get
        {
            return time_smp;
        }
    }

    /// <summary>
    /// Writes DSP parameter i from config parameter i − 4, for i from 4 to the DSP's reported
    /// count. The DSP must not report more than maxParamCount + 4 parameters, or the config index
    /// goes past its array.
    /// </summary>
    public void UpdateDSPParams()
    {
        int numParams = 0;
        AudioSystem.CheckError(dsp.getNumParameters(out numParams), this);

        // index 0-3 are reserved for built-in parameters
        for (int i = builtInParamCount; i < numParams; ++i)
        {
            AudioSystem.CheckError(
                // NOTE- dsp params start after built-in params
                dsp.setParameterFloat(i, currentConfig.parameters[(i-builtInParamCount)]),
                this
            );
        }
    }

    /// <summary>
    /// The buffer is expected to be reset, filled and finished before this call, as NoteOn does.
    /// </summary>
    public void SendCommands(DSPCoreCmdBuf cmdBuf)
    {
        SendData(Opcode.In_queue_event, cmdBuf.GetBuffer());
    }

    public DSPType GetDSPType()
    {
        // Returns UNKNOWN when there is no config component or it does not implement the
        // interface.
        var config = GetConfig();

        if (config != null)
        {
            return config.dspType;
        }
        return DSPType.UNKNOWN;
    }

    public Config GetConfig()
    {
        if (audioDspCoreConfigComponent != null)
        {
            var dspConfigComp = audioDspCoreConfigComponent as IAudioDSPCoreConfigComponent;
            if (dspConfigComp != null)
            {
                return dspConfigComp.GetConfig();
            }
        }
        return null;
    }
    
    

    /// <summary>
    /// All three configs must share a dspType; otherwise it logs an error and leaves result
    /// untouched. Only the parameters are written, never dspType.
    /// </summary>
    public static void Lerp(float lerp01, Config a, Config b, Config result)
    {
        if ((a.dspType != b.dspType) || (b.dspType != result.dspType))
        {
            Debug.LogError("Different DSP types, can't interpolate!");
            return;
        }
        for (int i = 0; i < Config.maxParamCount; ++i)
        {
            result.parameters[i] = MathUtils.Lerp(lerp01, a.parameters[i], b.parameters[i]);
        }
    }

    public static string GetVersionString(string pluginName)
    {
        return AudioDSPCore.Parse32bitVersionNumber(
            // this requires the fmod studio bank be loaded
            AudioSystem.instance.GetPluginVersion(pluginName)
        );
    }

    /// <summary>
    /// Top 8 bits give major, the next byte gives minor, and the low 16 bits give patch. For
    /// example, 0x01020003 traces to major 1, minor 2, patch 3, giving "1.2.3".
    /// </summary>
    public static string Parse32bitVersionNumber(uint version)
    {
        uint major = version >> 24;
        uint minor = (version >> 16) & 0xff;
        uint patch = version & 0xffff;

        return string.Format("{0}.{1}.{2}", major, minor, patch);
    }

    // Returns index to data parameter on the DSP or -1 if DSP couldn't be found
    int FindDSPAndGetDataParameterIdx(EventInstance ei, AudioDSPCore.DSPType type)
    {
        // Stays -1 when the instance is invalid or no DSP with that name is found.
        int dataParamIdx = -1;
        if (evtInstance.isValid())
        {
            string dspName = type.ToString();

            // Look for the volumetric DSPs inserted by the AudioDSPCoreCtrl on the instance!
            if (FMODUtils.FindDSPOnEventInstance(ei, dspName, out dsp, out dspIdx, this))
            {
                // Asks the found DSP which of its parameters carries USER-type data.
                AudioSystem.CheckError(dsp.getDataParameterIndex((int)FMOD.DSP_PARAMETER_DATA_TYPE.USER, out dataParamIdx), this);
            }
            else
            {
                Debug.LogErrorFormat(this, "Couldn't find DSP '{0}' on event instance", dspName);
            }
        }
        return dataParamIdx;
    }

    /// <summary>
    /// Selects the opcode, then copies the DSP's returned data into buf. It copies and returns the
    /// smaller of buf's length and the reported size; with a 32-byte buf and 50 reported bytes, 32
    /// are copied and 32 is returned.
    /// </summary>
    public static int GetDataString(ref DSP d, Opcode opcode, byte[] buf, Component debugContext)
    {
        IntPtr ptrVoid = default;
        uint n = default;
        AudioSystem.CheckError(
            d.setParameterInt(0, (int)opcode),
            debugContext
        );
        AudioSystem.CheckError(
            d.getParameterData(1, out ptrVoid, out n),
            debugContext
        );

        int count = buf.Length;
        Marshal.Copy(ptrVoid, buf, 0, Mathf.Min(count,(int)n));
        return Mathf.Min(count,(int)n);
    }

    /// <summary>
    /// Same opcode-then-read sequence as GetDataString, but it reads the first 8 bytes at the
    /// returned pointer as a long.
    /// </summary>
    long GetDataInt64(ref DSP d, Opcode opcode)
    {
        IntPtr ptrVoid = default;
        uint n = default;
        AudioSystem.CheckError(
            d.setParameterInt(0, (int)opcode),
            this
        );
        AudioSystem.CheckError(
            d.getParameterData(1, out ptrVoid, out n),
            this
        );

        return Marshal.ReadInt64(ptrVoid);
    }

    /// <summary>
    /// The opcode must be set before the data, because the DSP interprets parameter 1 according to
    /// the opcode currently in parameter 0.
    /// </summary>
    void SendData(Opcode opcode, byte[] data)
    {
        AudioSystem.CheckError(
            dsp.setParameterInt(0, (int)opcode),
            this
        );
        AudioSystem.CheckError(
            dsp.setParameterData(1, data),
            this
        );
    }

    [Button]
    void NoteOn()
    {
        Debug.Log("AudioDSPCore " + name + " NoteOn");

        // Reuses the cmdBuf field: it resets it, queues a single event, finishes it, then sends it
        // with In_queue_event.
        cmdBuf.Reset(1);
        cmdBuf.EnqueueEvent(DSPCoreCmdBuf.EventType.NoteOn, 64, -1L);
        cmdBuf.Finish();
        SendCommands(cmdBuf);
    }

    [Button]
    void NoteOff()
    {
        cmdBuf.Reset(1);
        cmdBuf.EnqueueEvent(DSPCoreCmdBuf.EventType.NoteOff, 64, -1L);
        cmdBuf.Finish();
        SendCommands(cmdBuf);
    }

    [RuntimeInfo]
    public string DebugInfo()
    {
        PLAYBACK_STATE state;
        if (evtInstance.isValid())
        {
            var r = evtInstance.getPlaybackState(out state);

            if (r == FMOD.RESULT.OK)
            {
                var str = String.Format("evtInstance playback state: {0}\n", state);

                // get ChannelGroup for EventInstance! (ripped from FMOD StudioSystem.cs:814 Fetch3DLocation)
                ChannelGroup g;
                AudioSystem.CheckError(
                    evtInstance.getChannelGroup(out g),
                    this
                );

                // print info about the event

                // scan through the DSP chain on this event
                int nDSP;
                AudioSystem.CheckError(
                    g.getNumDSPs(out nDSP),
                    this
                );
                var chainDsp = default(DSP);
                var chainStr = "";
                
                // Each new entry is put in front of the string, so the chain reads from the
                // highest index down to index 0.
                for (int i=0; i<nDSP; ++i)
                {
                    AudioSystem.CheckError(
                        g.getDSP(i, out chainDsp),
                        this
                    );
                    var tempStr = "";
                    uint tempUInt = default;
                    var tempInt = default(int);
                    chainDsp.getInfo(out tempStr, out tempUInt, out tempInt, out tempInt, out tempInt);
                    if (i == dspIdx)
                    {
                        tempStr = String.Format("[ {0} ]", tempStr);
                    }

                    if (i == 0)
                    {
                        chainStr = tempStr;
                    }
                    else
                    {
                        chainStr = String.Format("{0} -> ", tempStr) + chainStr;
                    }
                }
                
                str = str + chainStr + "\n";

                if (dsp.hasHandle())
                {
                    // The returned length bounds the ASCII decode, so stale bytes past it in
                    // dataBuffer are not shown.
                    int len = GetDataString(ref dsp, Opcode.Out_get_info, dataBuffer, this);
                    var dataStr = Encoding.ASCII.GetString(dataBuffer, 0, len);

                    str += String.Format("\nInfo: {0}" , dataStr);
                }
                else
                {
                    str += "dsp.hasHandle is FALSE";
                }

                return str;
            }
            else {
                return String.Format("FMOD Error: {0} {1}", r, FMOD.Error.String(r));
            }
        }
        return "evtInstance is not valid";
    }

}
