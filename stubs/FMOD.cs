// Stand-in for the FMOD core API (namespace FMOD). FMOD can't be had here; this keeps the engine's state
// (settings, plug-ins, channel groups, DSPs, channels) so that the project's code runs, and renders no audio.
// Handles wrap a reference to a stand-in object: a call on a missing or released one gives ERR_INVALID_HANDLE.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;

namespace FMOD
{
    /// <summary>
    /// This stub has only these seven results, numbered from zero in this order; FMOD's RESULT has
    /// many more codes, so most of its numbers differ from these.
    /// </summary>
    public enum RESULT
    {
        OK,
        ERR_FILE_NOTFOUND,
        ERR_INVALID_HANDLE,
        ERR_INVALID_PARAM,
        ERR_EVENT_NOTFOUND,
        ERR_EVENT_ALREADY_LOADED,
        ERR_STUDIO_NOT_LOADED,
    }

    public static class Error
    {
        public static string String (RESULT errcode)
        {
            switch (errcode)
            {
                case RESULT.OK: return "Nothing went wrong.";
                case RESULT.ERR_FILE_NOTFOUND: return "No file at that path.";
                case RESULT.ERR_INVALID_HANDLE: return "The handle points at nothing live.";
                case RESULT.ERR_INVALID_PARAM: return "An argument is out of range or empty.";
                case RESULT.ERR_EVENT_NOTFOUND: return "No event, bus or parameter by that path or id.";
                case RESULT.ERR_EVENT_ALREADY_LOADED: return "This bank is loaded already.";
                default: return "Nothing is loaded for it yet.";
            }
        }
    }

    /// <summary>
    /// Only two output types and two speaker modes exist here; FMOD's enums list many more, so
    /// their numeric values differ as well.
    /// </summary>
    public enum OUTPUTTYPE { AUTODETECT, NOSOUND }
    public enum SPEAKERMODE { DEFAULT, STEREO }
    public enum PLUGINTYPE { DSP }
    public enum DSP_RESAMPLER { LINEAR }
    public enum DSP_TYPE { UNKNOWN, MIXER, FADER, LOWPASS, ECHO, TRANSCEIVER }
    public enum DSP_PARAMETER_TYPE { FLOAT, INT, DATA }
    public enum DSP_PARAMETER_DATA_TYPE { USER = 0 }
    public enum DSPCONNECTION_TYPE { STANDARD }
    public enum SOUND_FORMAT { PCM16 }
    public enum DEBUG_MODE { CALLBACK }

    [Flags] public enum INITFLAGS : uint { NORMAL = 0, CHANNEL_DISTANCEFILTER = 0x200 }
    [Flags] public enum MODE : uint { LOOP_NORMAL = 0x2, CREATESAMPLE = 0x100, OPENUSER = 0x8 }
    [Flags] public enum DEBUG_FLAGS : uint { WARNING = 0x2 }
    [Flags] public enum SYSTEM_CALLBACK_TYPE : uint { MEMORYALLOCATIONFAILED = 0x4, ERROR = 0x80, OUTPUTUNDERRUN = 0x1000 }

    public delegate RESULT DEBUG_CALLBACK (DEBUG_FLAGS flags, IntPtr file, int line, IntPtr func, IntPtr message);
    public delegate RESULT SYSTEM_CALLBACK (IntPtr system, SYSTEM_CALLBACK_TYPE type, IntPtr commanddata1, IntPtr commanddata2, IntPtr userdata);

    [StructLayout (LayoutKind.Sequential)]
    public struct ERRORCALLBACK_INFO
    {
        public RESULT result;
        public IntPtr functionname;
    }

    public struct ADVANCEDSETTINGS
    {
        public int cbSize;
        public uint randomSeed;
        public DSP_RESAMPLER resamplerMethod;
        public ushort profilePort;
    }

    public struct CPU_USAGE
    {
        public float dsp, stream, geometry, update, convolution1, convolution2;
    }

    public struct DSP_METERING_INFO
    {
        public int numchannels;
        public float[] rmslevel;
    }

    public struct DSP_PARAMETER_DESC
    {
        public DSP_PARAMETER_TYPE type;
        public string name, label;
    }

    public struct CREATESOUNDEXINFO
    {
        public int cbsize;
        public uint length;
        public int numchannels;
        public int defaultfrequency;
        public SOUND_FORMAT format;
    }

    public struct VECTOR
    {
        public float x, y, z;
    }

    public struct ATTRIBUTES_3D
    {
        public VECTOR position, velocity, forward, up;
    }

    public struct GUID
    {
        public int Data1, Data2, Data3, Data4;

        internal GUID (Guid guid)
        {
            var b = guid.ToByteArray ();
            Data1 = BitConverter.ToInt32 (b, 0);
            Data2 = BitConverter.ToInt32 (b, 4);
            Data3 = BitConverter.ToInt32 (b, 8);
            Data4 = BitConverter.ToInt32 (b, 12);
        }

        internal Guid ToGuid () => new Guid (new[] { Data1, Data2, Data3, Data4 }.SelectMany (BitConverter.GetBytes).ToArray ());
        public bool IsNull => Data1 == 0 && Data2 == 0 && Data3 == 0 && Data4 == 0;
        public override string ToString () => ToGuid ().ToString ("B");
    }

    public static class Util
    {
        public static RESULT parseID (string idString, out GUID id)
        {
            bool ok = Guid.TryParse (idString, out Guid guid);
            id = new GUID (guid);
            return ok ? RESULT.OK : Obj.Fail (null, RESULT.ERR_INVALID_PARAM);
        }
    }

    public static class MarshalHelper
    {
        public static object PtrToStructure (IntPtr ptr, Type structureType) => Marshal.PtrToStructure (ptr, structureType);
    }

    public static class Debug
    {
        static DEBUG_CALLBACK callback;

        /// <summary>
        /// Flags, mode and file name are ignored, and every report reaches the callback as a
        /// warning; FMOD filters its debug output by the flags given.
        /// </summary>
        public static RESULT Initialize (DEBUG_FLAGS flags, DEBUG_MODE mode, DEBUG_CALLBACK callback, string filename)
        {
            Debug.callback = callback;
            return RESULT.OK;
        }

        internal static void Report (string message)
        {
            IntPtr text = Marshal.StringToHGlobalAnsi (message);
            callback?.Invoke (DEBUG_FLAGS.WARNING, IntPtr.Zero, 0, IntPtr.Zero, text);
            Marshal.FreeHGlobal (text);
        }
    }

    /// <summary>Bytes of bank data held now by every Studio system, and the peak.</summary>
    public static class Memory
    {
        internal static int current, peak;

        public static RESULT GetStats (out int currentalloced, out int maxalloced, bool blocking = true)
        {
            currentalloced = current;
            maxalloced = peak;
            return RESULT.OK;
        }

        internal static void Hold (int bytes)
        {
            current += bytes;
            peak = Math.Max (peak, current);
        }
    }

    public static class Factory
    {
        public static RESULT System_Create (out System system)
        {
            system = new System { o = new CoreObj () };
            return RESULT.OK;
        }
    }

    internal class Obj
    {
        internal bool alive = true;
        internal CoreObj core;

        internal static bool Live (Obj o) => o != null && o.alive;

        /// <summary>Reports a failed call to the system's callback and the debug callback, and returns the result.</summary>
        internal static RESULT Fail (Obj o, RESULT result, [CallerMemberName] string function = "")
        {
            (o?.core ?? CoreObj.last)?.ReportError (result, function);
            Debug.Report (function + " failed: " + Error.String (result));
            return result;
        }

        internal static RESULT Bad (Obj o, [CallerMemberName] string function = "") => Fail (o, RESULT.ERR_INVALID_HANDLE, function);
        internal static RESULT Check (Obj o, [CallerMemberName] string function = "") => Live (o) ? RESULT.OK : Bad (o, function);

        /// <summary>The item at index of a live object's list; an index outside it fails with ERR_INVALID_PARAM.</summary>
        internal static RESULT At<T> (Obj o, List<T> list, int index, out T item, [CallerMemberName] string function = "") where T : class
        {
            item = null;
            if (!Live (o)) return Bad (o, function);
            if (index < 0 || index >= list.Count)
                return Fail (o, RESULT.ERR_INVALID_PARAM, function);
            item = list[index];
            return RESULT.OK;
        }
    }

    internal class PluginObj
    {
        internal uint handle;
        internal string name;
        internal uint version;
        internal int parameters;
    }

    internal class CoreObj : Obj
    {
        internal static CoreObj last;
        internal const uint version = 0x00010002;

        internal OUTPUTTYPE output = OUTPUTTYPE.AUTODETECT;
        internal int softwareChannels = 64, sampleRate = 48000, rawSpeakers, numBuffers = 4;
        internal uint bufferLength = 1024;
        internal SPEAKERMODE speakerMode = SPEAKERMODE.DEFAULT;
        internal ADVANCEDSETTINGS advanced;
        internal string pluginPath = "";
        internal SYSTEM_CALLBACK callback;
        internal SYSTEM_CALLBACK_TYPE callbackMask;
        internal bool suspended;
        internal readonly ChannelGroupObj master;
        internal readonly List<PluginObj> plugins = new List<PluginObj> ();
        internal readonly List<ChannelObj> playing = new List<ChannelObj> ();

        internal CoreObj ()
        {
            core = this;
            last = this;
            master = new ChannelGroupObj (this, "Master", null, DSP_TYPE.FADER.ToString ());
        }

        /// <summary>No device here: AUTODETECT resolves to NOSOUND.</summary>
        internal void Initialize ()
        {
            if (output == OUTPUTTYPE.AUTODETECT)
                output = OUTPUTTYPE.NOSOUND;
        }

        internal void ReportError (RESULT result, string function)
        {
            if (!alive || callback == null || (callbackMask & SYSTEM_CALLBACK_TYPE.ERROR) == 0)
                return;
            IntPtr name = Marshal.StringToHGlobalAnsi (function);
            IntPtr info = Marshal.AllocHGlobal (Marshal.SizeOf<ERRORCALLBACK_INFO> ());
            Marshal.StructureToPtr (new ERRORCALLBACK_INFO { result = result, functionname = name }, info, false);
            // The system argument is zero here; FMOD passes the handle of the system that raised
            // the error.
            callback (IntPtr.Zero, SYSTEM_CALLBACK_TYPE.ERROR, info, IntPtr.Zero, IntPtr.Zero);
            Marshal.FreeHGlobal (info);
            Marshal.FreeHGlobal (name);
        }

        /// <summary>A DSP_TYPE name gives a built-in DSP, a loaded plug-in's name a plug-in DSP; null for neither.</summary>
        internal DSPObj CreateDSP (string name)
        {
            if (Enum.TryParse (name, out DSP_TYPE type))
                return new DSPObj (this, type, null);
            var plugin = plugins.Find (p => p.name == name);
            return plugin != null ? new DSPObj (this, DSP_TYPE.UNKNOWN, plugin) : null;
        }

        internal void Release ()
        {
            // Only the system and its channels are marked dead, so channel groups and DSPs it made
            // stay live and keep answering; FMOD's release frees every object the system created.
            alive = false;
            foreach (var channel in playing.ToArray ())
                channel.Stop ();
        }
    }

    internal class ChannelGroupObj : Obj
    {
        internal string name;
        internal ChannelGroupObj parent;
        internal readonly List<ChannelGroupObj> children = new List<ChannelGroupObj> ();
        internal readonly List<DSPObj> dsps = new List<DSPObj> ();
        internal readonly List<ChannelObj> channels = new List<ChannelObj> ();

        internal ChannelGroupObj (CoreObj core, string name, ChannelGroupObj parent, params string[] chain)
        {
            this.core = core;
            this.name = name;
            Attach (parent);
            foreach (var dsp in chain.Select (core.CreateDSP).Where (d => d != null))
                Add (dsps.Count, dsp);
        }

        internal void Attach (ChannelGroupObj newParent)
        {
            parent?.children.Remove (this);
            parent = newParent;
            parent?.children.Add (this);
        }

        internal void Add (int index, DSPObj dsp)
        {
            dsps.Insert (index, dsp);
            dsp.group = this;
        }
    }

    internal class ChannelObj : Obj
    {
        internal ChannelGroupObj group;
        internal bool paused;
        internal MODE mode;
        internal float pitch = 1f, volume = 1f;
        internal readonly List<DSPObj> dsps = new List<DSPObj> ();

        internal ChannelObj (ChannelGroupObj group)
        {
            core = group.core;
            this.group = group;
            group.channels.Add (this);
            core.playing.Add (this);
            dsps.Add (new DSPObj (core, DSP_TYPE.FADER, null));
        }

        /// <summary>Real up to the software channel count, virtual past it.</summary>
        internal bool isVirtual => core.playing.IndexOf (this) >= core.softwareChannels;

        internal void Stop ()
        {
            alive = false;
            group.channels.Remove (this);
            core.playing.Remove (this);
        }
    }

    internal class SoundObj : Obj
    {
        internal byte[] data;
        internal MODE mode;
        internal CREATESOUNDEXINFO info;
    }

    /// <summary>
    /// A plug-in DSP speaks the project's protocol: parameter 0 the opcode, 1 the data, 2-3 built-in floats,
    /// 4 on the config floats. Replies are written to unmanaged memory that the DSP owns.
    /// </summary>
    internal class DSPObj : Obj
    {
        internal DSP_TYPE type;
        internal PluginObj plugin;
        internal ChannelGroupObj group;
        internal readonly float[] values;
        internal readonly Dictionary<int, byte[]> data = new Dictionary<int, byte[]> ();
        internal readonly List<DSPObj> inputs = new List<DSPObj> ();
        internal int opcode;
        internal long clock;
        internal int records;
        IntPtr memory;
        int memorySize;

        internal DSPObj (CoreObj core, DSP_TYPE type, PluginObj plugin)
        {
            this.core = core;
            this.type = type;
            this.plugin = plugin;
            // Built-in DSPs get no parameters here, so every parameter call on them fails with
            // ERR_INVALID_PARAM; FMOD's built-in effects, such as the lowpass, echo and fader,
            // have their own parameters.
            values = new float[plugin?.parameters ?? 0];
        }

        internal string name => plugin?.name ?? type.ToString ();

        /// <summary>With opcode 0 the data is a command buffer: an 8-byte handshake, then 16-byte records up to '!'.</summary>
        internal void SetData (int index, byte[] bytes)
        {
            data[index] = (byte[])bytes.Clone ();
            if (opcode != 0)
                return;
            for (int offset = 8; offset < bytes.Length && bytes[offset] != (byte)'!'; offset += 16)
                records++;
        }

        /// <summary>Opcode 2 gives the 8-byte sample clock, 1 an info text, 0 the bytes last set.</summary>
        internal IntPtr GetData (int index, out uint length)
        {
            byte[] reply;
            if (opcode == 2)
                reply = BitConverter.GetBytes (clock);
            else if (opcode == 1)
                reply = Encoding.ASCII.GetBytes (string.Format ("{0} t={1} n={2}", name, clock, records));
            else
                data.TryGetValue (index, out reply);
            reply = reply ?? new byte[0];
            if (reply.Length > memorySize)
            {
                Marshal.FreeHGlobal (memory);
                memorySize = Math.Max (reply.Length, 32);
                memory = Marshal.AllocHGlobal (memorySize);
            }
            Marshal.Copy (reply, 0, memory, reply.Length);
            length = (uint)reply.Length;
            return memory;
        }

        internal void Release ()
        {
            alive = false;
            Marshal.FreeHGlobal (memory);
            memory = IntPtr.Zero;
            memorySize = 0;
        }
    }

    public struct System
    {
        internal CoreObj o;

        public bool hasHandle () => o != null;
        public void clearHandle () => o = null;

        public RESULT release ()
        {
            if (!Obj.Live (o)) return Obj.Bad (o);
            o.Release ();
            return RESULT.OK;
        }

        public RESULT init (int maxchannels, INITFLAGS flags, IntPtr extradriverdata)
        {
            if (!Obj.Live (o)) return Obj.Bad (o);
            o.Initialize ();
            return RESULT.OK;
        }

        /// <summary>
        /// Only checks the handle: nothing is mixed, no channel ends and no callback fires, whereas
        /// FMOD's update carries out this pending work.
        /// </summary>
        public RESULT update () => Obj.Check (o);

        public RESULT setCallback (SYSTEM_CALLBACK callback, SYSTEM_CALLBACK_TYPE callbackmask)
        {
            if (!Obj.Live (o)) return Obj.Bad (o);
            o.callback = callback;
            o.callbackMask = callbackmask;
            return RESULT.OK;
        }

        public RESULT setOutput (OUTPUTTYPE output)
        {
            if (!Obj.Live (o)) return Obj.Bad (o);
            o.output = output;
            return RESULT.OK;
        }

        public RESULT getOutput (out OUTPUTTYPE output)
        {
            output = o?.output ?? OUTPUTTYPE.AUTODETECT;
            return Obj.Check (o);
        }

        public RESULT setSoftwareChannels (int numsoftwarechannels)
        {
            if (!Obj.Live (o)) return Obj.Bad (o);
            o.softwareChannels = numsoftwarechannels;
            return RESULT.OK;
        }

        public RESULT getSoftwareChannels (out int numsoftwarechannels)
        {
            numsoftwarechannels = o?.softwareChannels ?? 0;
            return Obj.Check (o);
        }

        public RESULT setSoftwareFormat (int samplerate, SPEAKERMODE speakermode, int numrawspeakers)
        {
            if (!Obj.Live (o)) return Obj.Bad (o);
            o.sampleRate = samplerate;
            o.speakerMode = speakermode;
            o.rawSpeakers = numrawspeakers;
            return RESULT.OK;
        }

        public RESULT getSoftwareFormat (out int samplerate, out SPEAKERMODE speakermode, out int numrawspeakers)
        {
            samplerate = o?.sampleRate ?? 0;
            speakermode = o?.speakerMode ?? SPEAKERMODE.DEFAULT;
            numrawspeakers = o?.rawSpeakers ?? 0;
            return Obj.Check (o);
        }

        public RESULT setDSPBufferSize (uint bufferlength, int numbuffers)
        {
            if (!Obj.Live (o)) return Obj.Bad (o);
            o.bufferLength = bufferlength;
            o.numBuffers = numbuffers;
            return RESULT.OK;
        }

        public RESULT getDSPBufferSize (out uint bufferlength, out int numbuffers)
        {
            bufferlength = o?.bufferLength ?? 0;
            numbuffers = o?.numBuffers ?? 0;
            return Obj.Check (o);
        }

        public RESULT setAdvancedSettings (ref ADVANCEDSETTINGS settings)
        {
            if (!Obj.Live (o)) return Obj.Bad (o);
            o.advanced = settings;
            return RESULT.OK;
        }

        public RESULT getAdvancedSettings (ref ADVANCEDSETTINGS settings)
        {
            if (!Obj.Live (o)) return Obj.Bad (o);
            settings = o.advanced;
            return RESULT.OK;
        }

        public RESULT getVersion (out uint version)
        {
            version = CoreObj.version;
            return Obj.Check (o);
        }

        public RESULT getDriver (out int driver)
        {
            driver = 0;
            return Obj.Check (o);
        }

        /// <summary>One driver, reporting the software format.</summary>
        public RESULT getDriverInfo (int id, out Guid guid, out int systemrate, out SPEAKERMODE speakermode, out int speakermodechannels)
        {
            guid = Guid.Empty;
            getSoftwareFormat (out systemrate, out speakermode, out _);
            speakermodechannels = speakermode == SPEAKERMODE.STEREO ? 2 : 0;
            if (!Obj.Live (o)) return Obj.Bad (o);
            return id == 0 ? RESULT.OK : Obj.Fail (o, RESULT.ERR_INVALID_PARAM);
        }

        /// <summary>Counts the playing channels: real up to the software channel count, the rest virtual.</summary>
        public RESULT getChannelsPlaying (out int channels, out int realchannels)
        {
            // Start order alone decides which channels are real; FMOD makes the quietest or
            // lowest-priority channels virtual.
            channels = o?.playing.Count ?? 0;
            realchannels = Math.Min (channels, o?.softwareChannels ?? 0);
            return Obj.Check (o);
        }

        public RESULT mixerSuspend ()
        {
            if (!Obj.Live (o)) return Obj.Bad (o);
            o.suspended = true;
            return RESULT.OK;
        }

        public RESULT mixerResume ()
        {
            if (!Obj.Live (o)) return Obj.Bad (o);
            o.suspended = false;
            return RESULT.OK;
        }

        public RESULT getMasterChannelGroup (out ChannelGroup channelgroup)
        {
            channelgroup = new ChannelGroup { o = o?.master };
            return Obj.Check (o);
        }

        public RESULT setPluginPath (string path)
        {
            if (!Obj.Live (o)) return Obj.Bad (o);
            o.pluginPath = path;
            return RESULT.OK;
        }

        /// <summary>Reads the placeholder of a native plug-in: JSON with its name, version and parameter count.</summary>
        public RESULT loadPlugin (string filename, out uint handle, uint priority = 0)
        {
            handle = 0;
            if (!Obj.Live (o)) return Obj.Bad (o);
            string path = Path.Combine (o.pluginPath, filename);
            if (!File.Exists (path))
                return Obj.Fail (o, RESULT.ERR_FILE_NOTFOUND);
            var json = JsonDocument.Parse (File.ReadAllText (path)).RootElement;
            handle = (uint)(0x10000 + o.plugins.Count);
            o.plugins.Add (new PluginObj
            {
                handle = handle,
                name = json.GetProperty ("name").GetString (),
                version = json.GetProperty ("version").GetUInt32 (),
                parameters = json.GetProperty ("parameters").GetInt32 (),
            });
            return RESULT.OK;
        }

        public RESULT getNumPlugins (PLUGINTYPE plugintype, out int numplugins)
        {
            numplugins = o?.plugins.Count ?? 0;
            return Obj.Check (o);
        }

        public RESULT getPluginHandle (PLUGINTYPE plugintype, int index, out uint handle)
        {
            var result = Obj.At (o, o?.plugins, index, out var plugin);
            handle = plugin?.handle ?? 0;
            return result;
        }

        /// <summary>The name is cut to the buffer length given, less its terminating zero.</summary>
        public RESULT getPluginInfo (uint handle, out PLUGINTYPE plugintype, out string name, int namelen, out uint version)
        {
            plugintype = PLUGINTYPE.DSP;
            name = null;
            version = 0;
            if (!Obj.Live (o)) return Obj.Bad (o);
            var plugin = o.plugins.Find (p => p.handle == handle);
            if (plugin == null)
                return Obj.Fail (o, RESULT.ERR_INVALID_PARAM);
            name = plugin.name.Length < namelen ? plugin.name : plugin.name.Substring (0, namelen - 1);
            version = plugin.version;
            return RESULT.OK;
        }

        public RESULT createDSPByPlugin (uint handle, out DSP dsp)
        {
            dsp = new DSP ();
            if (!Obj.Live (o)) return Obj.Bad (o);
            var plugin = o.plugins.Find (p => p.handle == handle);
            if (plugin == null)
                return Obj.Fail (o, RESULT.ERR_INVALID_PARAM);
            dsp.o = new DSPObj (o, DSP_TYPE.UNKNOWN, plugin);
            return RESULT.OK;
        }

        public RESULT createDSPByType (DSP_TYPE type, out DSP dsp)
        {
            dsp = new DSP { o = Obj.Live (o) ? new DSPObj (o, type, null) : null };
            return Obj.Check (o);
        }

        public RESULT createSound (byte[] data, MODE mode, ref CREATESOUNDEXINFO exinfo, out Sound sound)
        {
            sound = new Sound ();
            if (!Obj.Live (o)) return Obj.Bad (o);
            // Any mode without OPENUSER fails here; FMOD also accepts sound files held in memory
            // when OPENMEMORY is given.
            if ((mode & MODE.OPENUSER) == 0 || exinfo.length > data.Length)
                return Obj.Fail (o, RESULT.ERR_INVALID_PARAM);
            sound.o = new SoundObj { core = o, data = data.Take ((int)exinfo.length).ToArray (), mode = mode, info = exinfo };
            return RESULT.OK;
        }

        /// <summary>Plays into the channel group given, or the master group when none is given.</summary>
        public RESULT playSound (Sound sound, ChannelGroup channelgroup, bool paused, out Channel channel)
        {
            channel = new Channel ();
            if (!Obj.Live (o) || !Obj.Live (sound.o)) return Obj.Bad (o);
            // A channel here plays until it is stopped or the system is released, even when the
            // sound does not loop; in FMOD a channel ends by itself when a one-shot sound
            // finishes.
            channel.o = new ChannelObj (channelgroup.o ?? o.master) { paused = paused, mode = sound.o.mode };
            return RESULT.OK;
        }
    }

    public struct Sound
    {
        internal SoundObj o;
    }

    public struct Channel
    {
        internal ChannelObj o;

        public RESULT stop ()
        {
            if (!Obj.Live (o)) return Obj.Bad (o);
            o.Stop ();
            return RESULT.OK;
        }

        public RESULT setPaused (bool paused)
        {
            if (!Obj.Live (o)) return Obj.Bad (o);
            o.paused = paused;
            return RESULT.OK;
        }

        public RESULT setMode (MODE mode)
        {
            if (!Obj.Live (o)) return Obj.Bad (o);
            o.mode = mode;
            return RESULT.OK;
        }

        public RESULT setPitch (float pitch)
        {
            if (!Obj.Live (o)) return Obj.Bad (o);
            o.pitch = pitch;
            return RESULT.OK;
        }

        public RESULT setVolume (float volume)
        {
            if (!Obj.Live (o)) return Obj.Bad (o);
            o.volume = volume;
            return RESULT.OK;
        }

        public RESULT isVirtual (out bool isvirtual)
        {
            isvirtual = Obj.Live (o) && o.isVirtual;
            return Obj.Check (o);
        }

        public RESULT getNumDSPs (out int numdsps)
        {
            numdsps = o?.dsps.Count ?? 0;
            return Obj.Check (o);
        }
    }

    public struct ChannelGroup
    {
        internal ChannelGroupObj o;

        public bool hasHandle () => o != null;

        public RESULT getName (out string name, int namelen)
        {
            name = o == null ? null : o.name.Length < namelen ? o.name : o.name.Substring (0, namelen - 1);
            return Obj.Check (o);
        }

        /// <summary>The root group has no parent: the call fails there.</summary>
        public RESULT getParentGroup (out ChannelGroup group)
        {
            var self = o;
            group = new ChannelGroup { o = self?.parent };
            if (!Obj.Live (self)) return Obj.Bad (self);
            return self.parent != null ? RESULT.OK : Obj.Fail (self, RESULT.ERR_INVALID_HANDLE);
        }

        public RESULT getNumGroups (out int numgroups)
        {
            numgroups = o?.children.Count ?? 0;
            return Obj.Check (o);
        }

        public RESULT getGroup (int index, out ChannelGroup group)
        {
            var result = Obj.At (o, o?.children, index, out var child);
            group = new ChannelGroup { o = child };
            return result;
        }

        public RESULT getNumChannels (out int numchannels)
        {
            numchannels = o?.channels.Count ?? 0;
            return Obj.Check (o);
        }

        public RESULT getChannel (int index, out Channel channel)
        {
            var result = Obj.At (o, o?.channels, index, out var item);
            channel = new Channel { o = item };
            return result;
        }

        public RESULT getNumDSPs (out int numdsps)
        {
            numdsps = o?.dsps.Count ?? 0;
            return Obj.Check (o);
        }

        public RESULT getDSP (int index, out DSP dsp)
        {
            var result = Obj.At (o, o?.dsps, index, out var item);
            dsp = new DSP { o = item };
            return result;
        }

        public RESULT addDSP (int index, DSP dsp)
        {
            if (!Obj.Live (o) || !Obj.Live (dsp.o)) return Obj.Bad (o);
            if (index < 0 || index > o.dsps.Count)
                return Obj.Fail (o, RESULT.ERR_INVALID_PARAM);
            o.Add (index, dsp.o);
            return RESULT.OK;
        }

        public RESULT removeDSP (DSP dsp)
        {
            if (!Obj.Live (o)) return Obj.Bad (o);
            if (!o.dsps.Remove (dsp.o))
                return Obj.Fail (o, RESULT.ERR_INVALID_PARAM);
            dsp.o.group = null;
            return RESULT.OK;
        }
    }

    public struct DSPConnection
    {
        internal DSPObj input;
    }

    public struct DSP
    {
        internal DSPObj o;

        RESULT Parameter (int index, [CallerMemberName] string function = "")
        {
            if (!Obj.Live (o)) return Obj.Bad (o, function);
            return index >= 0 && index < o.values.Length ? RESULT.OK : Obj.Fail (o, RESULT.ERR_INVALID_PARAM, function);
        }

        public bool hasHandle () => o != null;

        public RESULT release ()
        {
            if (!Obj.Live (o)) return Obj.Bad (o);
            o.Release ();
            return RESULT.OK;
        }

        public RESULT getType (out DSP_TYPE type)
        {
            type = o?.type ?? DSP_TYPE.UNKNOWN;
            return Obj.Check (o);
        }

        public RESULT getInfo (out string name, out uint version, out int channels, out int configwidth, out int configheight)
        {
            name = o?.name;
            version = o?.plugin?.version ?? CoreObj.version;
            channels = configwidth = configheight = 0;
            return Obj.Check (o);
        }

        public RESULT getNumParameters (out int numparams)
        {
            numparams = o?.values.Length ?? 0;
            return Obj.Check (o);
        }

        public RESULT getParameterInfo (int index, out DSP_PARAMETER_DESC desc)
        {
            desc = new DSP_PARAMETER_DESC ();
            var result = Parameter (index);
            if (result != RESULT.OK) return result;
            // Types and names are fixed by index rather than read from the plug-in; FMOD returns
            // the descriptions the plug-in declares, with its own names and labels.
            desc.type = index == 0 ? DSP_PARAMETER_TYPE.INT : index == 1 ? DSP_PARAMETER_TYPE.DATA : DSP_PARAMETER_TYPE.FLOAT;
            desc.name = index == 0 ? "opcode" : index == 1 ? "data" : "param" + index;
            desc.label = "";
            return RESULT.OK;
        }

        /// <summary>The plug-in's data parameter is 1; built-in types have none (-1).</summary>
        public RESULT getDataParameterIndex (int datatype, out int index)
        {
            index = o?.plugin != null && datatype == (int)DSP_PARAMETER_DATA_TYPE.USER ? 1 : -1;
            return Obj.Check (o);
        }

        /// <summary>
        /// The parameter's type is not checked, so any index accepts an int, float or data call;
        /// FMOD fails a call whose type does not match the parameter.
        /// </summary>
        public RESULT setParameterInt (int index, int value)
        {
            var result = Parameter (index);
            if (result != RESULT.OK) return result;
            if (index == 0)
                o.opcode = value;
            o.values[index] = value;
            return RESULT.OK;
        }

        public RESULT setParameterFloat (int index, float value)
        {
            var result = Parameter (index);
            if (result != RESULT.OK) return result;
            o.values[index] = value;
            return RESULT.OK;
        }

        public RESULT getParameterFloat (int index, out float value)
        {
            value = 0f;
            var result = Parameter (index);
            if (result != RESULT.OK) return result;
            value = o.values[index];
            return RESULT.OK;
        }

        public RESULT setParameterData (int index, byte[] data)
        {
            var result = Parameter (index);
            if (result != RESULT.OK) return result;
            o.SetData (index, data);
            return RESULT.OK;
        }

        public RESULT getParameterData (int index, out IntPtr data, out uint length)
        {
            data = IntPtr.Zero;
            length = 0;
            var result = Parameter (index);
            if (result != RESULT.OK) return result;
            data = o.GetData (index, out length);
            return RESULT.OK;
        }

        public RESULT setMeteringEnabled (bool inputEnabled, bool outputEnabled) => Obj.Check (o);

        /// <summary>Two channels with no signal: the stand-in renders no audio.</summary>
        public RESULT getMeteringInfo (IntPtr zero, out DSP_METERING_INFO outputInfo)
        {
            outputInfo = new DSP_METERING_INFO { numchannels = 2, rmslevel = new float[32] };
            return Obj.Check (o);
        }

        public RESULT getNumInputs (out int numinputs)
        {
            numinputs = o?.inputs.Count ?? 0;
            return Obj.Check (o);
        }

        public RESULT addInput (DSP input, out DSPConnection connection, DSPCONNECTION_TYPE type)
        {
            connection = new DSPConnection ();
            if (!Obj.Live (o) || !Obj.Live (input.o)) return Obj.Bad (o);
            o.inputs.Add (input.o);
            connection.input = input.o;
            return RESULT.OK;
        }
    }
}
