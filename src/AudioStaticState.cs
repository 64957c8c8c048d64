/*
 * Sets up and runs the FMOD audio engine for a Unity app: Init creates the Studio system, applies
 * output, channel, buffer and advanced settings before initializing it, then loads DSP plugins
 * from the plugin folder. LoadBank reads bank files from streaming assets and keeps each one in
 * DebugInfo so later debug strings can report its loading state. Two static native callbacks count
 * known warnings and underruns into the static counters and log errors. Shutdown releases the
 * systems; RestartWithNewBufferSize pairs Shutdown with a fresh Init. Most FMOD calls go through
 * Check, which turns a RESULT into a bool.
 */
using FMOD;
using FMOD.Studio;

using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Threading;

using UnityEngine;

using Debug = UnityEngine.Debug;

public class AudioStaticState
{
    /// <summary>
    /// Bitwise union of the three core-system events that SysCallback is registered for;
    /// MEMORYALLOCATIONFAILED has no case of its own there and reaches the default branch that logs
    /// every argument.
    /// </summary>
    const SYSTEM_CALLBACK_TYPE systemCallbackTypes = SYSTEM_CALLBACK_TYPE.MEMORYALLOCATIONFAILED
                                                     | SYSTEM_CALLBACK_TYPE.ERROR
                                                     | SYSTEM_CALLBACK_TYPE.OUTPUTUNDERRUN;

    // Access from AudioSystem only
    internal FMOD.Studio.System ss;
    /// <summary>
    /// Core system taken from ss by getCoreSystem in Init, so it lives only as long as ss; Shutdown
    /// releases ss and only clears this handle.
    /// </summary>
    internal FMOD.System lls;

    // Access from AudioSystem only
    internal string[] pluginNames = {"BOB.dll", "modnet.dll", "weather.dll", "wither.dll", "wobble.dll", "K88.dll"};

    /// <summary>
    /// Read back with getOutput after initialize, so it holds the output FMOD actually picked
    /// rather than the AUTODETECT request.
    /// </summary>
    OUTPUTTYPE defaultOutput;
    internal OUTPUTTYPE outputType => defaultOutput;

    static Thread mainThread;

    internal DebugInfo debugInfo = new DebugInfo();

    /// <summary>
    /// Static so they can be read without an instance; the native callbacks increment them and Init
    /// resets all three to zero, so counts restart with every restart.
    /// </summary>
    public static int errorCountSchedulePast, errorCountWASAPIStarvation, errorCountBufferUnderrun;

    internal AudioLog audioLog;

    internal AudioStaticState()
    {
    }

    /// <summary>
    /// Debug info that needs to be accessed in the inspector. Shouldn't be accessed in edit mode!
    /// </summary>
    internal class DebugInfo
    {
        /// <summary>
        /// The log of initialization, should be accessed once. Not part of log.
        /// (possibly store as separate owned object)
        /// (also could hold handles and names of plugins)
        /// </summary>
        internal string pluginInitInfo;

        /// <summary>
        /// Accessed once after initialization to not allocate repeatedly.
        /// </summary>
        internal ValuePool<BankInfo> banks = new ValuePool<BankInfo>(4);
    }

    /// <summary>
    /// Pairs a loaded bank handle with the file name given to LoadBank (not the full path), for the
    /// debug listings.
    /// </summary>
    internal struct BankInfo
    {
        public string name;
        public Bank bank;

        public BankInfo(Bank bank, string name)
        {
            this.bank = bank;
            this.name = name;
        }
    }

    /// <summary>
    /// Defaults give 64 real channels, 4 DSP buffers of 1024 samples at 48000 Hz; each call
    /// replaces ss, lls, the log and the thread used by SysCallback.
    /// </summary>
    internal void Init(int maxRealChannels = 64, uint dspBufferSize = 1024, int dspBufferCount = 4, int dspSampleRate = 48000)
    {
        // SysCallback compares against this thread and ignores callbacks that arrive on any other.
        mainThread = Thread.CurrentThread;

        audioLog = new AudioLog(null);

        // Time to initialize FMOD!
        Check(FMOD.Debug.Initialize(DEBUG_FLAGS.WARNING, DEBUG_MODE.CALLBACK, logCallback, null), "FMOD Debug init");
        // The debug callback is installed first so that messages raised while the systems are
        // created already reach logCallback.
        Check(FMOD.Studio.System.create(out ss), "FMOD Studio System create");
        Check(ss.getCoreSystem(out lls), "FMOD Get Low Level System");

        // low level system callback
        Check(lls.setCallback(SysCallback, systemCallbackTypes), "Set FMOD system callback");

        // Reset before the settings calls so counts from an earlier run, such as before
        // RestartWithNewBufferSize, are not carried over.
        errorCountSchedulePast = errorCountWASAPIStarvation = errorCountBufferUnderrun = 0;

        // Passed to initialize as its channel count, separate from the real software channels set
        // below.
        Int32 numVirtualTracks = 128;

        // The cast keeps only the low 32 bits of the tick count, so the seed differs between runs.
        uint seed = (uint)System.DateTime.Now.Ticks;

        ADVANCEDSETTINGS advSettings = new ADVANCEDSETTINGS
                                       {
                                           cbSize = 64 * 1024,
                                           randomSeed = seed,
                                           resamplerMethod = DSP_RESAMPLER.LINEAR
                                       };

        // Initialization order strings:
        // https://qa.fmod.com/t/embedded-plugin-support-and-load-order/13119/16

        SetThreadAttributes();

        // 3. Set hardware info
        Check(lls.setOutput(OUTPUTTYPE.AUTODETECT), "LLS set output");
        // Output, channel, format, buffer and advanced settings are accepted by the core system
        // only before ss.initialize, so they must stay above it.
        Check(lls.setSoftwareChannels(maxRealChannels), "LLS set channels");
        Check(lls.setSoftwareFormat(dspSampleRate, SPEAKERMODE.STEREO, 0), "LLS set format");
        Check(lls.setDSPBufferSize(dspBufferSize, dspBufferCount), "LLS set DSP buffer");

        // 4. Set advanced settings
        Check(lls.setAdvancedSettings(ref advSettings), "LLS set advanced settings");

        // 5. Initialize
        FMOD.INITFLAGS initFlags = FMOD.INITFLAGS.NORMAL;

        // With deferred callbacks, Studio callbacks are delivered during the Studio update rather
        // than from FMOD's own threads.
        FMOD.Studio.INITFLAGS studioInitFlags = FMOD.Studio.INITFLAGS.DEFERRED_CALLBACKS;
        Check(ss.initialize(numVirtualTracks, studioInitFlags, initFlags, IntPtr.Zero), "Studio init");

        // Queried after initialize, because only then has the autodetected output been chosen.
        Check(lls.getOutput(out defaultOutput), "LLS get output");

        // after init
        if (ArePluginsSupported)
            LoadPlugins();
    }

    /// <summary>
    /// Loads a bank from the designated bank path. Adds the bank to the info list for debugging.
    /// </summary>
    internal bool LoadBank(string bankName, bool async = false)
    {
        bool success = false;

        Bank bank = default;

        using (var timer = DebugUtils.GetTimer())
        {
            // For a name "a.bank" this yields streamingAssetsPath + "/Desktop" + separator +
            // "a.bank".
            string path = GetBankPath() + System.IO.Path.DirectorySeparatorChar + bankName;

            success = Check(ss.loadBankFile(path, LOAD_BANK_FLAGS.NORMAL, out bank),
                            "Studio Load Bank '" + path + "'");

            // &= makes the result true only when both the file load and the start of sample
            // loading succeed.
            success &= Check(bank.loadSampleData(), "Start loading sample data for '" + bankName + "'");

            // Added whether or not loading succeeded, so debug listings also show failed banks;
            // entries remain until Shutdown clears them.
            debugInfo.banks.Add(new BankInfo(bank, bankName));

            long elapsedMilliseconds = timer.elapsedMilliseconds;

            // In blocking mode flushSampleLoading waits for the sample data started above; its
            // result is logged but not folded into the return value.
            if (!async)
                Check(ss.flushSampleLoading(), "Flush sample loading");
        }

        return success;
    }

    /// <returns>True on reinit, false if parameters were left unchanged.</returns>
    internal bool RestartWithNewBufferSize(uint bufsize, int bufcount)
    {
        // Compared against the live values; with 1024 x 4 running, a request of 512 x 4 differs
        // and triggers a restart, while 1024 x 4 returns false.
        Check(lls.getDSPBufferSize(out uint oldBufsize, out int oldBufcount), "LLS get DSP buffer size");

        // reinit audio
        if (bufsize != oldBufsize || bufcount != oldBufcount)
        {
            Shutdown();
            // Init runs again with 64 channels and the default 48000 Hz rate, whatever values the
            // previous Init used.
            Init(64, bufsize, bufcount);
            return true;
        }

        return false;
    }

    /// <summary>
    /// Loads the plugins and fills in debug information.
    /// </summary>
    void LoadPlugins()
    {
        int pluginCount = pluginNames.Length;

        string pluginDir = GetPluginPath();

        // Plugin names below are loaded relative to this folder.
        Check(lls.setPluginPath(pluginDir), "LLS set plugin path '" + pluginDir + "'");

        debugInfo.pluginInitInfo = "FMOD Plugins:\nDir: " + pluginDir;

        for (int i = 0; i < pluginCount; i++)
        {
            // Load DLL from plugin path
            string pluginName = pluginNames[i];

            uint handle = 0;
            // Failure is logged here but the loop carries on, so every listed name gets a line in
            // the plugin info.
            bool loaded = Check(lls.loadPlugin(pluginName, out handle), "LLS load plugin " + pluginName);

            // Build plugin info
            string fullDllPath = pluginDir + "/" + pluginName;
            DateTime modificationTime = System.IO.File.GetLastWriteTime(fullDllPath);
            // A plugin that did not load may have no file to read a version from.
            string fileVersion = loaded ? FileVersionInfo.GetVersionInfo(fullDllPath).FileVersion : "";

            string displayedName = pluginName;

            // displayedName starts as the file name and is replaced by the name the plugin reports
            // when its info can be read.
            bool success = VerifyPlugin(lls, debugInfo, handle, out var versionStr, ref displayedName, out string status);

            // Only a failed getPluginInfo reaches here; a failed DSP creation still returns true
            // and keeps its own status.
            if (!success)
                status = "Couldn't load!";

            // Each plugin adds two lines, the reported name left-padded to 7 characters with
            // version and status, then the file name padded to 11 with the file version.
            debugInfo.pluginInitInfo +=
                string.Format("\n {0,-7} {1} {2}\n'{3,-11}' v.:{4}", displayedName, versionStr, status, pluginName,
                              fileVersion);
        }
    }

    /// <summary>
    /// Returns true whenever getPluginInfo succeeds; status then reads "verified." only when a DSP
    /// can be created and exposes a USER data parameter, else "create failed!" or stays "N/A".
    /// </summary>
    static bool VerifyPlugin(FMOD.System lls, DebugInfo debugInfo, uint handle,
                             out string versionStr, ref string displayedName, out string status)
    {
        versionStr = "";
        status = "N/A";

        // The name is read into a buffer of 40 characters.
        if (Check(lls.getPluginInfo(handle, out PLUGINTYPE pluginType, out var name, 40, out uint pluginVersion)))
        {
            versionStr = AudioDSPCore.Parse32bitVersionNumber(pluginVersion);
            displayedName = name;

            // Check pluginSetDataParam is available; if already initialized, should fail
            Check(lls.createDSPByPlugin(handle, out DSP dsp));
            // A DSP without a handle means createDSPByPlugin produced nothing to inspect.
            if (dsp.hasHandle())
            {
                // plugin reference
                const DSP_PARAMETER_DATA_TYPE paramDataType = DSP_PARAMETER_DATA_TYPE.USER;
                Check(dsp.getDataParameterIndex((int)paramDataType, out int paramIndex));
                // An index of -1 means the DSP has no USER data parameter; status then stays "N/A"
                // and an error is appended to the init info.
                if (paramIndex != -1)
                {
                    status = "verified.";
                }
                else
                {
                    debugInfo.pluginInitInfo += " Error: Couldn't get data param (plugin probably couldn't be loaded!)";
                }
            }
            else
            {
                status = "create failed!";
            }

            // Runs on both branches; its result is ignored.
            Check(dsp.release());

            return true;
        }

        return false;
    }

    internal void Shutdown()
    {
        // The valid check makes a second Shutdown skip the release, since the handles are cleared
        // here.
        if (ss.isValid())
        {
            // Banks are unloaded before release so they are gone before the system is freed.
            ss.unloadAll();

            ss.release();
            ss.clearHandle();

            lls.clearHandle();
        }

        // Runs even when the system was not valid, so bank listings are emptied in every case.
        debugInfo.banks.Clear();

        audioLog.Close();
    }

    internal bool GetPluginHandle(string pluginName, out uint handle)
    {
        handle = 0u;
        int count = -1;
        // If the count cannot be read it stays -1 and the loop body never runs, giving false.
        Check(lls.getNumPlugins(PLUGINTYPE.DSP, out count));
        for (int i = 0; i < count; i++)
        {
            // Stops at the first handle that cannot be read; when no name matches, handle keeps
            // the last value read rather than 0.
            if (!Check(lls.getPluginHandle(PLUGINTYPE.DSP, i, out handle)))
                return false;

            Check(lls.getPluginInfo(handle, out var type, out string name, 40, out var version));
            if (name == pluginName)
                return true;
        }

        return false;
    }

    private static void SetThreadAttributes() { }

    /// <summary>
    /// Always true, so Init always calls LoadPlugins.
    /// </summary>
    static bool ArePluginsSupported
        => true;

    /// <summary>
    /// Joined with "/", which names the folder on every host, as LoadPlugins does for file names.
    /// </summary>
    private static string GetPluginPath() => Application.dataPath + "/Plugins/x86_64";

    /// <summary>
    /// LoadBank appends the platform separator and the bank file name to this folder.
    /// </summary>
    private static string GetBankPath() => Application.streamingAssetsPath + "/Desktop";

    /// <summary>
    /// The attribute lets this static method be called back from native code under AOT compilation.
    /// </summary>
    [AOT.MonoPInvokeCallback(typeof(DEBUG_CALLBACK))]
    static RESULT logCallback(DEBUG_FLAGS flags, IntPtr file, int line, IntPtr func, IntPtr message)
    {
        // The message text is identified by hash, and each counter matches either of two fixed
        // values; any other message is dropped.
        int hashcode = Marshal.PtrToStringAnsi(message).GetHashCode();
        if (hashcode == 1194203509 || hashcode == -416931979)
        {
            errorCountSchedulePast++;
        }
        else if (hashcode == 789801159 || hashcode == -180214457)
        {
            errorCountWASAPIStarvation++;
        }

        // Returns OK in every case, so FMOD carries on after each debug message.
        return RESULT.OK;
    }

    [AOT.MonoPInvokeCallback(typeof(SYSTEM_CALLBACK))]
    static RESULT SysCallback(IntPtr system, SYSTEM_CALLBACK_TYPE type, IntPtr commanddata1, IntPtr commanddata2, IntPtr userdata)
    {
        // Callbacks on other threads return at once, so they neither log nor count underruns.
        if (Thread.CurrentThread != mainThread)
            return RESULT.OK;

        try
        {
            string msg = string.Empty;
            switch (type)
            {
                case (SYSTEM_CALLBACK_TYPE.ERROR):
                    // For ERROR, commanddata1 points at an ERRORCALLBACK_INFO holding the failing
                    // result and the function name.
                    ERRORCALLBACK_INFO info = (ERRORCALLBACK_INFO)MarshalHelper.PtrToStructure(commanddata1, typeof(ERRORCALLBACK_INFO));
                    msg = string.Format("[FMOD LLS] error: {0} in {1}", info.result, Marshal.PtrToStringAnsi(info.functionname));
                    break;
                case (SYSTEM_CALLBACK_TYPE.OUTPUTUNDERRUN):
                    // Underruns are only counted; msg stays empty so nothing is logged.
                    errorCountBufferUnderrun++;
                    break;
                default:
                    msg = String.Format("[FMOD LLS] callback:\nArguments:" +
                                                   $"\n - system: {system}" +
                                                   $"\n - type: {type}" +
                                                   $"\n - commanddata1: {commanddata1}" +
                                                   $"\n - commanddata2: {commanddata2} " +
                                                   $"\n - userdata: {userdata}");
                    break;
            }
            // Empty for underruns, so only errors and other callback types are logged.
            if (msg.Length > 0)
                AudioSystem.Log(LogType.Error, null, msg);
        }
        catch (Exception e)
        {
            // Caught here so an exception does not pass back into the native caller.
            Debug.LogException(e);
        }
        return RESULT.OK;
    }

    internal string GetPluginInitInfo()
    {
        return debugInfo.pluginInitInfo;
    }

    /// <summary>
    /// Returns true only for RESULT.OK and logs a failure with its description. Callers decide
    /// whether to act on a failure.
    /// </summary>
    static bool Check(RESULT result, string description)
    {
        if (result != RESULT.OK)
        {
            // On failure the returned bool comes from AudioSystem.Check.
            return AudioSystem.Check(result, description);
        }

        return true;
    }

    /// <summary>
    /// Silent overload: any non-OK result gives false with no logging, for calls whose failure is
    /// reported through a status text instead.
    /// </summary>
    static bool Check(RESULT result)
    {
        if (result != RESULT.OK)
        {
            return false;
        }

        return true;
    }

    public string GetBankLoadingStateDebug(string header)
    {
        // This local shadows the field, so the bank list is reached through this.debugInfo.
        string debugInfo = header;
        // (header may include plugin load status)

        for (int bankIndex = 0, count = this.debugInfo.banks.count; bankIndex < count; bankIndex++)
        {
            var info = this.debugInfo.banks[bankIndex];

            // Results are ignored; a handle that never loaded reports whatever state FMOD gives
            // it.
            info.bank.getLoadingState(out var bankState);
            info.bank.getSampleLoadingState(out var sampleState);
            debugInfo += string.Format("\nBank {0,-24} state: {1} sample loading state: {2}",
                                       info.name, bankState, sampleState);
        }

        return debugInfo;
    }

    internal string ToDebugString_garbage()
    {
        // WARNING: THIS CODE ALLOCATES!!

        // LLS diag
        uint version = 0;
        lls.getVersion(out version);
        // version is later reused for each plugin's version inside the plugin loop.
        var sVersion = AudioDSPCore.Parse32bitVersionNumber(version);
        string sDiagnostics = "Info";

        // LLS driver info
        int driverIndex = 0;
        lls.getDriver(out driverIndex);
        int sampleRate = 0;
        SPEAKERMODE speakerMode = SPEAKERMODE.DEFAULT;
        int channels = 0;
        Guid guid = new Guid();
        // Describes the driver currently selected by getDriver.
        lls.getDriverInfo(driverIndex, out guid, out sampleRate, out speakerMode, out channels);
        sDiagnostics += "\nSystem version: " + sVersion;
        sDiagnostics += string.Format("\nDriver info:\n - rate: {0}\n - speaker mode: {1}\n - channel count: {2}", sampleRate, speakerMode, channels);

        // Studio system diag

        // Sound banks
        {
            Bank[] banks;
            // A null array is reported separately from an empty bank list.
            ss.getBankList(out banks);
            if (banks == null)
            {
                sDiagnostics += "\nCouldn't get bank list";
            }
            else
            {
                int length = banks.Length;
                if (length == 0)
                {
                    sDiagnostics += "\nNo banks loaded!";
                }
                else
                {
                    sDiagnostics += "\nBanks:";
                    for (int i = 0; i < length; ++i)
                    {
                        Bank bank = banks[i];
                        LOADING_STATE state;
                        bank.getLoadingState(out state);
                        LOADING_STATE sampleState;
                        bank.getSampleLoadingState(out sampleState);
                        int count;
                        bank.getEventCount(out count);
                        string path;
                        bank.getPath(out path);
                        // Each bank line gives its index, path padded to 28, bank and sample
                        // loading states and its event count.
                        sDiagnostics += $"\n- {i}: '{path,-28}' [bank:{state},samples:{sampleState}] {count} events";
                    }
                }
            }
        }

        // Plugins
        sDiagnostics += "\nPlugins:";
        int numPlugins;
        lls.getNumPlugins(PLUGINTYPE.DSP, out numPlugins);
        for (int pluginIndex = 0; pluginIndex < numPlugins; pluginIndex++)
        {
            uint handle;
            lls.getPluginHandle(PLUGINTYPE.DSP, pluginIndex, out handle);

            PLUGINTYPE type;
            string name;
            // Plugin names here are read into a 32-character buffer, not 40 as elsewhere.
            lls.getPluginInfo(handle, out type, out name, 32, out version);
            // Names starting with "FMOD" are skipped, so only the other DSP plugins are listed.
            if (name.StartsWith("FMOD"))
                continue;

            sDiagnostics +=
                string.Format("\n - {0,-10}: {1} {2}", name, type, AudioDSPCore.Parse32bitVersionNumber(version));
        }

        // CPU usage
        FMOD.Studio.CPU_USAGE studioCPU;
        FMOD.CPU_USAGE llsCPU;
        ss.getCPUUsage(out studioCPU, out llsCPU);
        sDiagnostics += "\nCPU usage FIXME";

        return sDiagnostics;
    }
}
