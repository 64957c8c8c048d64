/*
 * xUnit tests that run the audio engine inside an AudioScene harness and check what it reports
 * about itself: debug texts, the on-screen overlay, the log and console output, channel
 * virtualization, DSP graph helpers, channel group paths and parameter lookup. xUnit builds a new
 * class instance for every test, so each test gets its own scene and Dispose tears it down
 * afterwards. Playing is the shared way to get a running event instance. Text turns any method
 * that writes into a MutableString into a plain string, so the output can be compared.
 */
using System;
using System.IO;
using FMOD;
using FMOD.Studio;
using UnityEngine;
using Xunit;

public class DiagnosticsTests : IDisposable
{
    readonly AudioScene scene = new AudioScene ();
    AudioSystem audio => scene.audio;

    public void Dispose () => scene.Dispose ();

    /// <summary>
    /// Runs one frame before Play and two after it. As StartTests shows, a controller is not ready
    /// until a frame has run, and its instance is STARTING one frame after Play and PLAYING the
    /// next, so the returned instance (index 0) is playing when the caller inspects it.
    /// </summary>
    EventInstance Playing (string eventPath)
    {
        var controller = scene.Controller (scene.Object (eventPath), eventPath);
        scene.Frames (1);
        AudioSystem.Play (controller, null);
        scene.Frames (2);
        return controller.GetEventInstance (0);
    }

    static string Text (Action<MutableString> write)
    {
        var str = new MutableString ();
        write (str);
        return str.ToString ();
    }

    [Fact]
    public void DebugTextsShowTheEngineState ()
    {
        Playing ("event:/Move");
        // The static dump is checked only by fragments with Contains, so sections that are not
        // asserted may change freely; each fragment, with its padding and newlines, must still
        // match exactly.
        string info = Text (audio.ToDebugString);
        Assert.Contains ("\n  FMOD version   : 1.00.02\n  Output type    : NOSOUND  \n  Sample rate    : 48000", info);
        Assert.Contains ("\n  DSP buffers    : 4x1024\n  - avg. latency : 53 ms", info);
        Assert.Contains ("\n  Chan. real/max :   1/ 64\n    Tot. inc virt:   1", info);
        Assert.Contains ("\n    current     :1\n    max         :1", info);
        Assert.Contains ("\nBanks\n0.'Master.bank'\n    loadingState       :2\n    sampleloadingState :2\n    events             : 6", info);
        Assert.Contains ("\nFMOD Plugins:\nDir: " + Application.dataPath + "/Plugins/x86_64\n BOB     1.1.3 verified.", info);

        // These two texts and the plug-in list are compared exactly, so any change in spacing,
        // order or added output fails them; the plug-in names must come back in this order.
        Assert.Equal ("\n  Volume RMS (dB): -80.00", Text (audio.GetMeteringInfo));
        Assert.Equal ("\n  sample rate    :48000\n  speaker mode   : STEREO\n  channel count  :2", Text (audio.DebugGetDriverInfo));
        Assert.Equal (new[] { "BOB.dll", "modnet.dll", "weather.dll", "wither.dll", "wobble.dll", "K88.dll" }, audio.GetPluginNames ());

        // The second dump format returns a string directly and states the same driver, bank and
        // plug-in facts in a different layout.
        string garbage = audio.ToDebugString_garbage ();
        Assert.Contains ("\nDriver info:\n - rate: 48000\n - speaker mode: STEREO\n - channel count: 2", garbage);
        // The bank path is left-aligned in a 28-character field by the interpolation alignment, so
        // the expected text carries trailing spaces up to that width.
        Assert.Contains ($"\nBanks:\n- 0: '{"bank:/Master",-28}' [bank:LOADED,samples:LOADED] 6 events", garbage);
        Assert.Contains ("\n - CIRCVERB  : DSP 1.2.1", garbage);
    }

    [Fact]
    public void DebugTextsTellWhenNoBankIsLoaded ()
    {
        // The field scene is disposed first, so the only live scene is the one built without its
        // bank.
        scene.Dispose ();
        using var empty = new AudioScene (loadBank: false);
        Assert.Contains ("\nNo banks loaded!", Text (empty.audio.ToDebugString));
        Assert.Contains ("\nNo banks loaded!", empty.audio.ToDebugString_garbage ());
    }

    [Fact]
    public void OverlayDrawsTheMixerStateOnTheScreenEveryQuarterSecond ()
    {
        // The overlay still shows zero channels after Playing's three frames, so it was drawn
        // before the event started and was not redrawn since; fifteen more frames bring a redraw
        // that shows the playing channel.
        scene.Frames (16);
        Playing ("event:/Move");
        Assert.Contains ("\nCHANNELS: real = 0, total = 0\n", GUI.screen);
        scene.Frames (15);
        Assert.Contains ("Audio\nCPU: dsp = 0.0%, studio = 0.0%\nMEMORY: cur = 0MB, max = 0MB\nCHANNELS: real = 1, total = 1\nVOLUME: RMS = -80.00db", GUI.screen);
    }

    [Fact]
    public void FailedChecksAndDebugCallsReachTheLogOrTheConsole ()
    {
        // Muting an unknown bus makes the bus lookup fail its result check, and that writes the
        // FMOD error with the engine's message to the log.
        audio.SetBusMute ("bus:/Nothing", true);
        AudioDebug.LogError ("an error");
        AudioDebug.LogNotification ("a notification");
        AudioSystem.LogProfile (null, "profiled", DebugUtils.GetTimer ());
        string log = AudioScene.ReadLog ();
        Assert.Contains ("FMOD Error: Get bus: ERR_EVENT_NOTFOUND No event, bus or parameter by that path or id.\n", log);
        Assert.Contains ("an error\n", log);
        // Notifications are written with a blank line before and after them.
        Assert.Contains ("\n\na notification\n\n", log);
        Assert.Matches ("profiled: [0-9]+ ms\n", log);

        // Once FMOD is shut down, checks and debug calls reach the console with [Error] and
        // [Warning] prefixes. Console.Out is swapped only for the two calls and then put back
        // before the assert.
        audio.ShutdownFMOD ();
        var console = new StringWriter ();
        var stdout = Console.Out;
        Console.SetOut (console);
        AudioSystem.Check (RESULT.ERR_FILE_NOTFOUND, "Open");
        AudioDebug.LogWarningFormat (null, "warned {0}", 3);
        Console.SetOut (stdout);
        Assert.Equal ("[Error] FMOD Error: Open: ERR_FILE_NOTFOUND No file at that path.\n[Warning] warned 3\n", console.ToString ());
    }

    [Fact]
    public void ChannelCountsTellRealFromVirtual ()
    {
        // With a single software channel the first event gets the real channel and the second
        // becomes virtual; a stopped and flushed instance reports -1 for both counts.
        audio.lowLevelSystem.setSoftwareChannels (1);
        var first = Playing ("event:/Move");
        var second = Playing ("event:/Pulse");
        FMODUtils.GetVirtualizationInfo (first, out int real, out int virt);
        Assert.Equal ((1, 0), (real, virt));
        FMODUtils.GetVirtualizationInfo (second, out real, out virt);
        Assert.Equal ((0, 1), (real, virt));
        first.stop (FMOD.Studio.STOP_MODE.IMMEDIATE);
        audio.FlushCommands (null);
        FMODUtils.GetVirtualizationInfo (first, out real, out virt);
        Assert.Equal ((-1, -1), (real, virt));
    }

    [Fact]
    public void DspsAreInsertedFoundConnectedAndDisconnected ()
    {
        var pulse = Playing ("event:/Pulse");
        pulse.getChannelGroup (out ChannelGroup group);
        // Inserting the mixer makes the group list three DSPs, FADER, MIXER and LOWPASS, in that
        // order.
        var mixer = FMODUtils.InsertMixerDSPInChannelGroup (group, null);
        Assert.Equal ("group 'Pulse': subgroups 0, DSPs 3, channels 1\nDSP 0 'FADER'\nDSP 1 'MIXER'\nDSP 2 'LOWPASS'", FMODUtils.GetGroupDetailedInfo (group));
        Assert.True (FMODUtils.FindDSPOnEventInstanceMasterBus (pulse, DSP_TYPE.LOWPASS, out DSP lowpass, null));
        Assert.False (FMODUtils.FindDSPOnChannelGroup (group, DSP_TYPE.TRANSCEIVER, out DSP none, null));
        // A failed search returns false and leaves the out DSP without a handle.
        Assert.False (none.hasHandle ());

        var move = Playing ("event:/Move");
        FMODUtils.ConnectEventInstanceToDSP (move, mixer, null);
        mixer.getNumInputs (out int inputs);
        Assert.Equal (1, inputs);
        // Connecting Move gives the mixer one input. Disconnecting Pulse takes one DSP off its
        // group, leaving two.
        FMODUtils.DisconnectEventInstanceFromMix (pulse, null);
        group.getNumDSPs (out int dsps);
        Assert.Equal (2, dsps);
    }

    [Fact]
    public void TransceiverIsFoundOnTheBusAndUpTheParentChain ()
    {
        var move = Playing ("event:/Move");
        // Before a transceiver exists, neither the bus search nor the search upward from the
        // instance finds one.
        Assert.False (FMODUtils.FindTransceiverOnBus ("bus:/SFX", out DSP transceiver, null));
        Assert.False (FMODUtils.FindTransceiverOnEventInstanceRecursive (move, out transceiver, null));

        var busGroup = FMODUtils.GetBusChannelGroup (audio.GetBus ("bus:/SFX", null), null);
        // Adding the transceiver at index 0 of the SFX bus group makes both searches succeed; the
        // recursive one reaches it from Move's instance, whose group sits under SFX as the path
        // test below shows.
        busGroup.addDSP (0, audio.CreateDSP (DSP_TYPE.TRANSCEIVER, null));
        Assert.True (FMODUtils.FindTransceiverOnBus ("bus:/SFX", out transceiver, null));
        Assert.True (FMODUtils.FindTransceiverOnEventInstanceRecursive (move, out DSP fromInstance, null));
        fromInstance.getType (out DSP_TYPE type);
        Assert.Equal (DSP_TYPE.TRANSCEIVER, type);
    }

    [Fact]
    public void ChannelGroupPathsRunFromTheRootDown ()
    {
        var move = Playing ("event:/Move");
        Assert.Equal ("Master/SFX/Move", FMODUtils.GetEventInstanceChannelGroupPath (move, null));
        // A default ChannelGroup has no handle and prints as "[null]"; a stopped and flushed
        // instance yields a bracketed error text, not an exception.
        Assert.Equal ("[null]", FMODUtils.GetChannelGroupPath (new ChannelGroup ()));
        move.stop (FMOD.Studio.STOP_MODE.IMMEDIATE);
        audio.FlushCommands (null);
        Assert.Equal ("[GetEventInstanceChannelGroupPath error: Nothing is loaded for it yet.]", FMODUtils.GetEventInstanceChannelGroupPath (move, null));
    }

    [Fact]
    public void ParameterIndexIsFoundByName ()
    {
        var move = audio.GetEventDescription ("event:/Move");
        // Parameter indices count from zero, so "Surface" is the second one; an unknown name gives
        // -1.
        Assert.Equal (1, FMODUtils.GetParameterIdx (move, "Surface"));
        Assert.Equal (-1, FMODUtils.GetParameterIdx (move, "nothing"));
    }
}
