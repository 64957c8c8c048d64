// Stand-in for the FMOD Studio API (namespace FMOD.Studio). Banks are the stand-in's plain JSON files;
// commands (start, stop, bus locks and stops) are queued and applied by update or flushCommands, as in FMOD.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace FMOD.Studio
{
    /// <summary>
    /// Imitates the FMOD Studio API over JSON bank files. A System handle wraps a studio object
    /// that holds the loaded banks, buses, event instances and global parameters. Starting,
    /// stopping and releasing instances, and locking or stopping buses, are queued as commands and
    /// run only by update or flushCommands. update first moves started instances to playing, and
    /// advances their DSP clocks when the mixer is not suspended.
    /// </summary>
    public enum LOADING_STATE { UNLOADED, LOADING, LOADED }
    public enum PLAYBACK_STATE { PLAYING, STOPPED, STARTING }
    public enum STOP_MODE { ALLOWFADEOUT, IMMEDIATE }
    public enum LOAD_BANK_FLAGS { NORMAL }
    [Flags] public enum INITFLAGS : uint { DEFERRED_CALLBACKS = 0x8 }

    public struct PARAMETER_ID
    {
        public uint data1, data2;
    }

    public struct PARAMETER_DESCRIPTION
    {
        public string name;
        public PARAMETER_ID id;
        public float minimum, maximum;
    }

    public struct CPU_USAGE
    {
        public float update;
    }

    public struct BUFFER_INFO
    {
        public int currentusage, peakusage;
    }

    public struct BUFFER_USAGE
    {
        public BUFFER_INFO studiohandle;
    }

    internal class ParamDef
    {
        internal PARAMETER_DESCRIPTION desc;
        internal string[] labels;
        internal float value;

        internal ParamDef Clone () => (ParamDef)MemberwiseClone ();

        internal static ParamDef Parse (JsonElement json, uint id)
        {
            var p = new ParamDef ();
            p.desc.name = json.GetProperty ("name").GetString ();
            p.desc.id = new PARAMETER_ID { data1 = id };
            p.desc.minimum = json.GetProperty ("min").GetSingle ();
            p.desc.maximum = json.GetProperty ("max").GetSingle ();
            p.labels = json.TryGetProperty ("labels", out var labels) ? labels.EnumerateArray ().Select (l => l.GetString ()).ToArray () : new string[0];
            p.value = p.desc.minimum;
            return p;
        }

        static RESULT Find (Obj owner, List<ParamDef> list, PARAMETER_ID id, out ParamDef p, string function)
        {
            p = list.Find (d => d.desc.id.data1 == id.data1);
            return p != null ? RESULT.OK : Obj.Fail (owner, RESULT.ERR_INVALID_PARAM, function);
        }

        internal static RESULT Set (Obj owner, List<ParamDef> list, PARAMETER_ID id, float value, [CallerMemberName] string function = "")
        {
            var result = Find (owner, list, id, out var p, function);
            if (p != null)
                p.value = value;
            return result;
        }

        /// <summary>An unknown label fails and leaves the value as it was.</summary>
        internal static RESULT SetLabel (Obj owner, List<ParamDef> list, PARAMETER_ID id, string label, [CallerMemberName] string function = "")
        {
            var result = Find (owner, list, id, out var p, function);
            if (p == null)
                return result;
            int index = Array.IndexOf (p.labels, label);
            if (index < 0)
                return Obj.Fail (owner, RESULT.ERR_INVALID_PARAM, function);
            p.value = index;
            return RESULT.OK;
        }

        /// <summary>The value as set, and the final value clamped to the parameter's range.</summary>
        internal static RESULT Get (Obj owner, List<ParamDef> list, PARAMETER_ID id, out float value, out float finalValue, [CallerMemberName] string function = "")
        {
            var result = Find (owner, list, id, out var p, function);
            value = p?.value ?? 0f;
            finalValue = p != null ? Math.Clamp (p.value, p.desc.minimum, p.desc.maximum) : 0f;
            return result;
        }

        internal static RESULT FindByName (Obj owner, List<ParamDef> list, string name, out PARAMETER_DESCRIPTION desc, [CallerMemberName] string function = "")
        {
            var p = list.Find (d => string.Equals (d.desc.name, name, StringComparison.OrdinalIgnoreCase));
            desc = p?.desc ?? new PARAMETER_DESCRIPTION ();
            return p != null ? RESULT.OK : Obj.Fail (owner, RESULT.ERR_EVENT_NOTFOUND, function);
        }
    }

    internal class BankObj : Obj
    {
        internal string file, path;
        internal int size;
        internal LOADING_STATE sampleState = LOADING_STATE.UNLOADED;
        internal readonly List<EventObj> events = new List<EventObj> ();
    }

    internal class EventObj : Obj
    {
        internal StudioObj studio;
        internal Guid guid;
        internal string path, bus;
        internal BankObj bank;
        internal List<ParamDef> parameters;
        internal string[] dsps;
    }

    internal class BusObj : Obj
    {
        internal StudioObj studio;
        internal string path;
        internal bool mute, locked;
        internal ChannelGroupObj group;
    }

    internal class InstanceObj : Obj
    {
        internal StudioObj studio;
        internal EventObj desc;
        internal PLAYBACK_STATE state = PLAYBACK_STATE.STOPPED;
        internal List<ParamDef> parameters;
        internal float pitch = 1f, volume = 1f;
        internal ATTRIBUTES_3D attributes;
        internal ChannelGroupObj group;
        ChannelObj voice;

        internal bool playing => state == PLAYBACK_STATE.STARTING || state == PLAYBACK_STATE.PLAYING;

        /// <summary>A group named after the event under its bus's group, its DSP chain built from the event's "dsps".</summary>
        internal void Begin ()
        {
            var busGroup = studio.buses.Find (b => b.path == desc.bus)?.group ?? core.master;
            if (group == null)
                group = new ChannelGroupObj (core, desc.path.Substring (desc.path.LastIndexOf ('/') + 1), busGroup, desc.dsps);
            else
                group.Attach (busGroup);
            if (!playing)
                voice = new ChannelObj (group);
            state = PLAYBACK_STATE.STARTING;
        }

        internal void End ()
        {
            if (playing)
            {
                voice.Stop ();
                group.Attach (null);
            }
            state = PLAYBACK_STATE.STOPPED;
            if (!alive && group != null)
                group.dsps.ForEach (d => d.Release ());
        }
    }

    internal class StudioObj : Obj
    {
        internal static StudioObj last;

        internal readonly List<BankObj> banks = new List<BankObj> ();
        internal readonly List<BusObj> buses = new List<BusObj> ();
        internal readonly List<InstanceObj> instances = new List<InstanceObj> ();
        internal readonly List<ParamDef> globals = new List<ParamDef> ();
        internal readonly List<Action> commands = new List<Action> ();
        internal ATTRIBUTES_3D[] listeners = new ATTRIBUTES_3D[1];
        internal uint nextParameterId;
        internal int liveHandles, peakHandles;

        internal StudioObj ()
        {
            core = new CoreObj ();
            last = this;
        }

        internal IEnumerable<EventObj> events => banks.SelectMany (b => b.events);

        internal void Flush ()
        {
            var queued = commands.ToArray ();
            commands.Clear ();
            foreach (var command in queued)
                command ();
        }

        internal void FinishSampleLoading ()
        {
            foreach (var bank in banks.Where (b => b.sampleState == LOADING_STATE.LOADING))
                bank.sampleState = LOADING_STATE.LOADED;
        }

        /// <summary>Started instances play, their DSP clocks advance by the buffer length unless the mixer is suspended, then the queue runs.</summary>
        internal void Update ()
        {
            foreach (var instance in instances.Where (i => i.playing))
            {
                if (instance.state == PLAYBACK_STATE.PLAYING && !core.suspended)
                    instance.group.dsps.ForEach (d => d.clock += core.bufferLength);
                instance.state = PLAYBACK_STATE.PLAYING;
            }
            FinishSampleLoading ();
            Flush ();
        }

        internal BankObj Load (string file)
        {
            string text = File.ReadAllText (file);
            var json = JsonDocument.Parse (text).RootElement;
            var bank = new BankObj { core = core, file = file, path = "bank:/" + Path.GetFileNameWithoutExtension (file), size = text.Length };
            foreach (var busPath in json.GetProperty ("buses").EnumerateArray ().Select (b => b.GetString ()))
            {
                if (buses.Exists (b => b.path == busPath))
                    continue;
                string parentPath = busPath.Substring (0, busPath.LastIndexOf ('/'));
                var parent = buses.Find (b => b.path.TrimEnd ('/') == parentPath)?.group ?? core.master;
                var group = busPath == "bus:/" ? core.master : new ChannelGroupObj (core, busPath.Substring (busPath.LastIndexOf ('/') + 1), parent, DSP_TYPE.FADER.ToString ());
                buses.Add (new BusObj { core = core, studio = this, path = busPath, group = group });
            }
            foreach (var e in json.GetProperty ("events").EnumerateArray ())
            {
                bank.events.Add (new EventObj
                {
                    core = core,
                    studio = this,
                    bank = bank,
                    guid = Guid.Parse (e.GetProperty ("id").GetString ()),
                    path = e.GetProperty ("path").GetString (),
                    bus = e.GetProperty ("bus").GetString (),
                    parameters = e.GetProperty ("parameters").EnumerateArray ().Select (p => ParamDef.Parse (p, ++nextParameterId)).ToList (),
                    dsps = e.GetProperty ("dsps").EnumerateArray ().Select (d => d.GetString ()).ToArray (),
                });
            }
            if (json.TryGetProperty ("parameters", out var parameters))
                globals.AddRange (parameters.EnumerateArray ().Select (p => ParamDef.Parse (p, ++nextParameterId)));
            banks.Add (bank);
            Memory.Hold (bank.size);
            return bank;
        }

        internal void UnloadAll ()
        {
            foreach (var bank in banks)
            {
                bank.alive = false;
                bank.events.ForEach (e => e.alive = false);
                Memory.Hold (-bank.size);
            }
            banks.Clear ();
            buses.Clear ();
            globals.Clear ();
        }
    }

    public struct System
    {
        internal StudioObj o;

        public static RESULT create (out System system)
        {
            system = new System { o = new StudioObj () };
            return RESULT.OK;
        }

        public bool isValid () => Obj.Live (o);
        public void clearHandle () => o = null;

        public RESULT getCoreSystem (out FMOD.System coresystem)
        {
            coresystem = new FMOD.System { o = o?.core };
            return Obj.Check (o);
        }

        /// <summary>
        /// maxchannels and all the flags are ignored by this stub, which only initializes the core.
        /// FMOD uses these arguments to configure the system.
        /// </summary>
        public RESULT initialize (int maxchannels, INITFLAGS studioflags, FMOD.INITFLAGS flags, IntPtr extradriverdata)
        {
            if (!Obj.Live (o)) return Obj.Bad (o);
            o.core.Initialize ();
            return RESULT.OK;
        }

        public RESULT release ()
        {
            if (!Obj.Live (o)) return Obj.Bad (o);
            o.UnloadAll ();
            o.instances.ForEach (i => i.alive = false);
            o.core.Release ();
            o.alive = false;
            return RESULT.OK;
        }

        public RESULT update ()
        {
            if (!Obj.Live (o)) return Obj.Bad (o);
            o.Update ();
            return RESULT.OK;
        }

        public RESULT flushCommands ()
        {
            if (!Obj.Live (o)) return Obj.Bad (o);
            o.Flush ();
            return RESULT.OK;
        }

        public RESULT flushSampleLoading ()
        {
            if (!Obj.Live (o)) return Obj.Bad (o);
            o.FinishSampleLoading ();
            return RESULT.OK;
        }

        public RESULT loadBankFile (string filename, LOAD_BANK_FLAGS flags, out Bank bank)
        {
            bank = new Bank ();
            if (!Obj.Live (o)) return Obj.Bad (o);
            if (!File.Exists (filename))
                return Obj.Fail (o, RESULT.ERR_FILE_NOTFOUND);
            if (o.banks.Exists (b => b.file == filename))
                return Obj.Fail (o, RESULT.ERR_EVENT_ALREADY_LOADED);
            bank.o = o.Load (filename);
            return RESULT.OK;
        }

        public RESULT unloadAll ()
        {
            if (!Obj.Live (o)) return Obj.Bad (o);
            o.UnloadAll ();
            return RESULT.OK;
        }

        public RESULT getBankCount (out int count)
        {
            count = o?.banks.Count ?? 0;
            return Obj.Check (o);
        }

        public RESULT getBankList (out Bank[] array)
        {
            array = Obj.Live (o) ? o.banks.Select (b => new Bank { o = b }).ToArray () : null;
            return Obj.Check (o);
        }

        /// <summary>Events and buses; a bus's id is made from its path.</summary>
        public RESULT lookupID (string path, out GUID id)
        {
            id = new GUID ();
            if (!Obj.Live (o)) return Obj.Bad (o);
            var evt = o.events.FirstOrDefault (e => e.path == path);
            if (evt != null)
                id = new GUID (evt.guid);
            else if (o.buses.Exists (b => b.path == path))
                id = new GUID (new Guid (MD5.HashData (Encoding.UTF8.GetBytes (path))));
            else
                return Obj.Fail (o, RESULT.ERR_EVENT_NOTFOUND);
            return RESULT.OK;
        }

        public RESULT getEventByID (GUID id, out EventDescription _event)
        {
            var guid = id.ToGuid ();
            _event = new EventDescription { o = o?.events.FirstOrDefault (e => e.guid == guid) };
            if (!Obj.Live (o)) return Obj.Bad (o);
            return _event.o != null ? RESULT.OK : Obj.Fail (o, RESULT.ERR_EVENT_NOTFOUND);
        }

        public RESULT getBus (string path, out Bus bus)
        {
            bus = new Bus { o = o?.buses.Find (b => b.path == path) };
            if (!Obj.Live (o)) return Obj.Bad (o);
            return bus.o != null ? RESULT.OK : Obj.Fail (o, RESULT.ERR_EVENT_NOTFOUND);
        }

        public RESULT setNumListeners (int numlisteners)
        {
            if (!Obj.Live (o)) return Obj.Bad (o);
            if (numlisteners < 1 || numlisteners > 8)
                return Obj.Fail (o, RESULT.ERR_INVALID_PARAM);
            Array.Resize (ref o.listeners, numlisteners);
            return RESULT.OK;
        }

        public RESULT setListenerAttributes (int listener, ATTRIBUTES_3D attributes)
        {
            if (!Obj.Live (o)) return Obj.Bad (o);
            if (listener < 0 || listener >= o.listeners.Length)
                return Obj.Fail (o, RESULT.ERR_INVALID_PARAM);
            o.listeners[listener] = attributes;
            return RESULT.OK;
        }

        public RESULT getListenerAttributes (int listener, out ATTRIBUTES_3D attributes)
        {
            attributes = new ATTRIBUTES_3D ();
            if (!Obj.Live (o)) return Obj.Bad (o);
            if (listener < 0 || listener >= o.listeners.Length)
                return Obj.Fail (o, RESULT.ERR_INVALID_PARAM);
            attributes = o.listeners[listener];
            return RESULT.OK;
        }

        public RESULT getParameterDescriptionByName (string name, out PARAMETER_DESCRIPTION parameter)
        {
            parameter = new PARAMETER_DESCRIPTION ();
            return Obj.Live (o) ? ParamDef.FindByName (o, o.globals, name, out parameter) : Obj.Bad (o);
        }

        /// <summary>
        /// ignoreseekspeed is ignored in this stub, so the value is always set at once. In FMOD,
        /// unless that flag is set, the parameter moves toward the new value at its seek speed.
        /// </summary>
        public RESULT setParameterByID (PARAMETER_ID id, float value, bool ignoreseekspeed = false) =>
            Obj.Live (o) ? ParamDef.Set (o, o.globals, id, value) : Obj.Bad (o);

        public RESULT setParameterByIDWithLabel (PARAMETER_ID id, string label, bool ignoreseekspeed = false) =>
            Obj.Live (o) ? ParamDef.SetLabel (o, o.globals, id, label) : Obj.Bad (o);

        public RESULT getParameterByID (PARAMETER_ID id, out float value, out float finalvalue)
        {
            value = finalvalue = 0f;
            return Obj.Live (o) ? ParamDef.Get (o, o.globals, id, out value, out finalvalue) : Obj.Bad (o);
        }

        /// <summary>
        /// This stub always reports zero CPU usage for both studio and core. FMOD fills these
        /// structures with measured figures.
        /// </summary>
        public RESULT getCPUUsage (out CPU_USAGE usage, out FMOD.CPU_USAGE usage_core)
        {
            usage = new CPU_USAGE ();
            usage_core = new FMOD.CPU_USAGE ();
            return Obj.Check (o);
        }

        /// <summary>Live event instance handles now and at the peak.</summary>
        public RESULT getBufferUsage (out BUFFER_USAGE usage)
        {
            usage = new BUFFER_USAGE ();
            if (!Obj.Live (o)) return Obj.Bad (o);
            usage.studiohandle.currentusage = o.liveHandles;
            usage.studiohandle.peakusage = o.peakHandles;
            return RESULT.OK;
        }
    }

    public struct Bank
    {
        internal BankObj o;

        public RESULT loadSampleData ()
        {
            if (!Obj.Live (o)) return Obj.Bad (o);
            if (o.sampleState == LOADING_STATE.UNLOADED)
                o.sampleState = LOADING_STATE.LOADING;
            return RESULT.OK;
        }

        public RESULT getLoadingState (out LOADING_STATE state)
        {
            state = Obj.Live (o) ? LOADING_STATE.LOADED : LOADING_STATE.UNLOADED;
            return Obj.Check (o);
        }

        public RESULT getSampleLoadingState (out LOADING_STATE state)
        {
            state = Obj.Live (o) ? o.sampleState : LOADING_STATE.UNLOADED;
            return Obj.Check (o);
        }

        public RESULT getEventCount (out int count)
        {
            count = o?.events.Count ?? 0;
            return Obj.Check (o);
        }

        public RESULT getPath (out string path)
        {
            path = o?.path;
            return Obj.Check (o);
        }
    }

    public struct EventDescription
    {
        internal EventObj o;

        public bool hasHandle () => o != null;
        public bool isValid () => Obj.Live (o);

        public RESULT getID (out GUID id)
        {
            id = o != null ? new GUID (o.guid) : new GUID ();
            return Obj.Check (o);
        }

        public RESULT getPath (out string path)
        {
            path = o?.path;
            return Obj.Check (o);
        }

        public RESULT getParameterDescriptionCount (out int count)
        {
            count = o?.parameters.Count ?? 0;
            return Obj.Check (o);
        }

        public RESULT getParameterDescriptionByIndex (int index, out PARAMETER_DESCRIPTION parameter)
        {
            var result = Obj.At (o, o?.parameters, index, out var p);
            parameter = p?.desc ?? new PARAMETER_DESCRIPTION ();
            return result;
        }

        public RESULT getParameterDescriptionByName (string name, out PARAMETER_DESCRIPTION parameter)
        {
            parameter = new PARAMETER_DESCRIPTION ();
            return Obj.Live (o) ? ParamDef.FindByName (o, o.parameters, name, out parameter) : Obj.Bad (o);
        }

        public RESULT getSampleLoadingState (out LOADING_STATE state)
        {
            state = o?.bank.sampleState ?? LOADING_STATE.UNLOADED;
            return Obj.Check (o);
        }

        public RESULT createInstance (out EventInstance instance)
        {
            instance = new EventInstance ();
            if (!Obj.Live (o)) return Obj.Bad (o);
            var studio = o.studio;
            var inst = new InstanceObj { core = o.core, studio = studio, desc = o, parameters = o.parameters.Select (p => p.Clone ()).ToList () };
            studio.instances.Add (inst);
            studio.peakHandles = Math.Max (studio.peakHandles, ++studio.liveHandles);
            instance.o = inst;
            return RESULT.OK;
        }
    }

    public struct EventInstance
    {
        internal InstanceObj o;

        public bool hasHandle () => o != null;
        public bool isValid () => Obj.Live (o);

        public RESULT start ()
        {
            if (!Obj.Live (o)) return Obj.Bad (o);
            o.studio.commands.Add (o.Begin);
            return RESULT.OK;
        }

        /// <summary>
        /// The stop mode is ignored here, so both modes stop the instance outright at the next
        /// flush. FMOD's ALLOWFADEOUT lets the event fade out first.
        /// </summary>
        public RESULT stop (STOP_MODE mode)
        {
            if (!Obj.Live (o)) return Obj.Bad (o);
            o.studio.commands.Add (o.End);
            return RESULT.OK;
        }

        /// <summary>The handle is gone at once; the instance is destroyed once it has stopped.</summary>
        public RESULT release ()
        {
            if (!Obj.Live (o)) return Obj.Bad (o);
            var inst = o;
            inst.alive = false;
            inst.studio.liveHandles--;
            inst.studio.commands.Add (() =>
            {
                if (!inst.playing)
                    inst.End ();
            });
            return RESULT.OK;
        }

        public RESULT getDescription (out EventDescription description)
        {
            description = new EventDescription { o = o?.desc };
            return Obj.Check (o);
        }

        public RESULT getPlaybackState (out PLAYBACK_STATE state)
        {
            state = o?.state ?? PLAYBACK_STATE.STOPPED;
            return Obj.Check (o);
        }

        /// <summary>Only while starting or playing: the group exists while the instance plays.</summary>
        public RESULT getChannelGroup (out ChannelGroup group)
        {
            group = new ChannelGroup ();
            if (!Obj.Live (o)) return Obj.Bad (o);
            if (!o.playing)
                return Obj.Fail (o, RESULT.ERR_STUDIO_NOT_LOADED);
            group.o = o.group;
            return RESULT.OK;
        }

        public RESULT set3DAttributes (ATTRIBUTES_3D attributes)
        {
            if (!Obj.Live (o)) return Obj.Bad (o);
            o.attributes = attributes;
            return RESULT.OK;
        }

        public RESULT get3DAttributes (out ATTRIBUTES_3D attributes)
        {
            attributes = o?.attributes ?? new ATTRIBUTES_3D ();
            return Obj.Check (o);
        }

        /// <summary>
        /// finalpitch always equals the set pitch in this stub. In FMOD the final value also
        /// includes automation and modulation.
        /// </summary>
        public RESULT getPitch (out float pitch, out float finalpitch)
        {
            pitch = finalpitch = o?.pitch ?? 0f;
            return Obj.Check (o);
        }

        public RESULT setPitch (float pitch)
        {
            if (!Obj.Live (o)) return Obj.Bad (o);
            o.pitch = pitch;
            return RESULT.OK;
        }

        /// <summary>
        /// finalvolume always equals the set volume in this stub. In FMOD the final value also
        /// includes automation and modulation.
        /// </summary>
        public RESULT getVolume (out float volume, out float finalvolume)
        {
            volume = finalvolume = o?.volume ?? 0f;
            return Obj.Check (o);
        }

        public RESULT setVolume (float volume)
        {
            if (!Obj.Live (o)) return Obj.Bad (o);
            o.volume = volume;
            return RESULT.OK;
        }

        /// <summary>
        /// ignoreseekspeed is ignored here too: the instance's parameter takes the new value at
        /// once instead of moving at its seek speed as in FMOD.
        /// </summary>
        public RESULT setParameterByID (PARAMETER_ID id, float value, bool ignoreseekspeed = false) =>
            Obj.Live (o) ? ParamDef.Set (o, o.parameters, id, value) : Obj.Bad (o);

        public RESULT setParameterByIDWithLabel (PARAMETER_ID id, string label, bool ignoreseekspeed = false) =>
            Obj.Live (o) ? ParamDef.SetLabel (o, o.parameters, id, label) : Obj.Bad (o);

        public RESULT getParameterByID (PARAMETER_ID id, out float value, out float finalvalue)
        {
            value = finalvalue = 0f;
            return Obj.Live (o) ? ParamDef.Get (o, o.parameters, id, out value, out finalvalue) : Obj.Bad (o);
        }
    }

    public struct Bus
    {
        internal BusObj o;

        /// <summary>Queued: stops the instances whose bus is this one or under it.</summary>
        public RESULT stopAllEvents (STOP_MODE stopmode)
        {
            if (!Obj.Live (o)) return Obj.Bad (o);
            var bus = o;
            bus.studio.commands.Add (() =>
            {
                string prefix = bus.path.TrimEnd ('/') + "/";
                foreach (var instance in bus.studio.instances.Where (i => i.desc.bus == bus.path || i.desc.bus.StartsWith (prefix)))
                    instance.End ();
            });
            return RESULT.OK;
        }

        /// <summary>
        /// Mute is only a stored flag here and never reaches the bus's channel group. In FMOD,
        /// muting a bus silences its output.
        /// </summary>
        public RESULT setMute (bool mute)
        {
            if (!Obj.Live (o)) return Obj.Bad (o);
            o.mute = mute;
            return RESULT.OK;
        }

        public RESULT getMute (out bool mute)
        {
            mute = o?.mute ?? false;
            return Obj.Check (o);
        }

        /// <summary>Queued: the bus's group can be had once the lock has been applied.</summary>
        public RESULT lockChannelGroup ()
        {
            if (!Obj.Live (o)) return Obj.Bad (o);
            var bus = o;
            bus.studio.commands.Add (() => bus.locked = true);
            return RESULT.OK;
        }

        public RESULT getChannelGroup (out ChannelGroup group)
        {
            group = new ChannelGroup ();
            if (!Obj.Live (o)) return Obj.Bad (o);
            if (!o.locked)
                return Obj.Fail (o, RESULT.ERR_STUDIO_NOT_LOADED);
            group.o = o.group;
            return RESULT.OK;
        }
    }
}
