/*
 * Tests for AudioDSPCore, which finds a plug-in DSP on its event's channel group, pushes a
 * config's parameters to it, reads the plug-in's sample clock and sends note records through a
 * command buffer. The same DSP is used to test the config blender, the interpolated config, the
 * sequencer and the DSPCoreCmdBuf byte layout. Core builds the example object while it is inactive
 * and activates it once every component is set. Bob and Param read the plug-in's state back, and
 * Received asks the plug-in for the last command buffer it kept. Test methods fill the core and
 * sound fields through Core, and the helpers read them later.
 */
using System;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using FMOD;
using UnityEngine;
using Xunit;

public class DspCoreTests : IDisposable
{
    readonly AudioScene scene = new AudioScene ();
    GameObject core;
    AudioSourceController sound;

    public void Dispose () => scene.Dispose ();

    /// <summary>
    /// Adds an AudioDSPCoreConfig, sets every parameter slot to the same value and returns it cast
    /// with as, which gives null when T is not a compatible type.
    /// </summary>
    static T Config<T> (GameObject go, AudioDSPCore.DSPType type, float value) where T : Component, new()
    {
        var config = go.AddComponent<AudioDSPCoreConfig> ();
        config.config = new AudioDSPCore.Config { dspType = type };
        Array.Fill (config.config.parameters, value);
        return config as T;
    }

    /// <summary>The example's core object: controller, config component, AudioDSPCore, played by AudioSystem.Play.</summary>
    AudioDSPCore Core (Func<GameObject, MonoBehaviour> configComponent, Action<AudioDSPCore> setup = null)
    {
        // Unity runs enable-time code when the object is activated, so the object stays inactive
        // until the controller, the core, its config component and the optional setup are all in
        // place.
        core = scene.Object ("Core", active: false);
        sound = scene.Controller (core, "event:/Core");
        var dspCore = core.AddComponent<AudioDSPCore> ();
        dspCore.audioDspCoreConfigComponent = configComponent (core);
        setup?.Invoke (dspCore);
        core.SetActive (true);
        AudioSystem.Play (sound, null);
        return dspCore;
    }

    DSP Bob ()
    {
        sound.GetEventInstance (0).getChannelGroup (out ChannelGroup group);
        // The plug-in is read at index 1 of the event's channel group.
        group.getDSP (1, out DSP bob);
        return bob;
    }

    static float Param (DSP dsp, int index)
    {
        dsp.getParameterFloat (index, out float value);
        return value;
    }

    /// <summary>The bytes the plug-in kept from its last command buffer.</summary>
    static byte[] Received (DSP dsp)
    {
        // Parameter 0 takes an opcode, and after In_queue_event the data parameter 1 holds the
        // kept buffer. The copy size comes from the length the plug-in returns.
        dsp.setParameterInt (0, (int)AudioDSPCore.Opcode.In_queue_event);
        dsp.getParameterData (1, out IntPtr data, out uint length);
        var bytes = new byte[length];
        Marshal.Copy (data, bytes, 0, (int)length);
        return bytes;
    }

    [Fact]
    public void CoreFindsItsPluginPushesTheConfigReadsTheClockAndSendsNotes ()
    {
        var dspCore = Core (go => Config<AudioDSPCoreConfig> (go, AudioDSPCore.DSPType.BOB, 0.25f), c => c.sendNoteOn = true);
        scene.Frames (3);
        long clock = dspCore.dspTime_smp;
        scene.Frames (70);
        // Each frame advances the clock by one 1024-sample buffer, so 70 frames add 70 × 1024 =
        // 71680 samples.
        Assert.Equal (clock + 70 * 1024, dspCore.dspTime_smp);
        // Parameters 4 and 11 both read 0.25 because Config fills every slot.
        Assert.Equal (0.25f, Param (Bob (), 4));
        Assert.Equal (0.25f, Param (Bob (), 11));
        Assert.Contains ("[ BOB ] -> FADER\n\nInfo: BOB t=", dspCore.DebugInfo ());
        Assert.EndsWith (" n=1", dspCore.DebugInfo ());
        // A reply longer than the buffer is cut to it.
        var bob = Bob ();
        var shortBuffer = new byte[4];
        // Given a 4-byte buffer, GetDataString returns 4, the buffer's size, and not the full
        // reply length.
        Assert.Equal (4, AudioDSPCore.GetDataString (ref bob, AudioDSPCore.Opcode.Out_get_info, shortBuffer, null));

        // NoteOff is private and is called by reflection. It adds a second record (n=2), whose
        // bytes after the 8-byte header start with 'X' and 64, the same second byte a note-on
        // record carries in the buffer test below.
        typeof (AudioDSPCore).GetMethod ("NoteOff", BindingFlags.Instance | BindingFlags.NonPublic).Invoke (dspCore, null);
        Assert.EndsWith (" n=2", dspCore.DebugInfo ());
        Assert.Equal (new byte[] { (byte)'X', 64 }, Received (Bob ())[8..10]);
    }

    [Fact]
    public void DspTypeThatNoPluginProvidesIsNotFound ()
    {
        // The console is captured around Core and three frames so the not-found error can be read.
        // Because the DSP is not found, the clock stays at -1 and parameter 4 of the plug-in stays
        // at 0.
        var console = new StringWriter ();
        var stdout = Console.Out;
        Console.SetOut (console);
        var dspCore = Core (go => Config<AudioDSPCoreConfig> (go, AudioDSPCore.DSPType.WITHER, 0.25f));
        scene.Frames (3);
        Console.SetOut (stdout);

        Assert.Contains ("[Error] Core: Couldn't find DSP 'WITHER' on event instance", console.ToString ());
        Assert.EndsWith ("dsp.hasHandle is FALSE", dspCore.DebugInfo ());
        Assert.Equal (-1, dspCore.dspTime_smp);
        Assert.Equal (0f, Param (Bob (), 4));
    }

    [Fact]
    public void BlenderWeighsConfigsByDistanceWithTheDefaultFillingTheRest ()
    {
        // Near and Other type are created inactive and get their configs before activation. Only
        // Near shares the default's BOB type, so Other type is left out of the weights.
        var near = scene.Object ("Near", active: false);
        Config<AudioDSPCoreConfig> (near, AudioDSPCore.DSPType.BOB, 1f);
        var otherType = scene.Object ("Other type", active: false);
        Config<AudioDSPCoreConfig> (otherType, AudioDSPCore.DSPType.K88, 5f);
        otherType.SetActive (true);
        near.SetActive (true);
        var defaultConfig = Config<AudioDSPCoreConfig> (scene.Object ("Default"), AudioDSPCore.DSPType.BOB, 0f);

        var blenderObject = scene.Object ("Blender", active: false);
        var blender = blenderObject.AddComponent<AudioDSPCoreConfigBlender> ();
        blender.defaultConfig = defaultConfig;
        blender.usePlayerPos = false;
        blenderObject.SetActive (true);
        var info = typeof (AudioDSPCoreConfigBlender).GetMethod ("RuntimeDebugInfo", BindingFlags.Instance | BindingFlags.NonPublic);

        (string weights, float value) At (float distance)
        {
            blenderObject.transform.position = new Vector3 (distance, 0, 0);
            scene.Frames (1);
            return ((string)info.Invoke (blender, null), blender.GetConfig ().parameters[0]);
        }

        // Near's weight is 1.00 at distance 20, 0.50 at 40 and 0.00 at 60, and the default always
        // takes the rest: 0.00, 0.50 and 1.00. The default is listed with distance -1, and the
        // blended value moves from 1 to 0 between the near and far readings.
        var within = At (20);
        Assert.Equal (1f, within.value);
        Assert.Contains ("Near                    : dist     20.0 weight   1.00", within.weights);
        Assert.Contains ("Default                 : dist     -1.0 weight   0.00", within.weights);
        Assert.DoesNotContain ("Other type", within.weights);
        var between = At (40);
        Assert.Contains ("Near                    : dist     40.0 weight   0.50", between.weights);
        Assert.Contains ("Default                 : dist     -1.0 weight   0.50", between.weights);
        Assert.InRange (between.value, 0.01f, 0.99f);
        var beyond = At (60);
        Assert.Equal (0f, beyond.value);
        Assert.Contains ("Near                    : dist     60.0 weight   0.00", beyond.weights);
        Assert.Contains ("Default                 : dist     -1.0 weight   1.00", beyond.weights);

        // A default outside the pool still gets the last slot when every pooled config shares its type.
        otherType.SetActive (false);
        defaultConfig.gameObject.SetActive (false);
        // CacheAllConfigs is private and rebuilds the pool. It is called again so that the
        // deactivated objects drop out before the next reading.
        typeof (AudioDSPCoreConfigBlender).GetMethod ("CacheAllConfigs", BindingFlags.Instance | BindingFlags.NonPublic).Invoke (blender, null);
        Assert.Equal (1f, At (20).value);
    }

    [Fact]
    public void InterpolatedConfigLerpsBySliderOrEnvelopeAndRefusesMixedTypes ()
    {
        AudioDSPCoreConfigInterpolated interpolated = null;
        Core (go =>
        {
            interpolated = go.AddComponent<AudioDSPCoreConfigInterpolated> ();
            interpolated.configA = Config<AudioDSPCoreConfig> (go, AudioDSPCore.DSPType.BOB, 0f);
            interpolated.configB = Config<AudioDSPCoreConfig> (go, AudioDSPCore.DSPType.BOB, 10f);
            interpolated.lerp = 0.3f;
            return interpolated;
        });
        scene.Frames (3);
        // A lerp of 0.3 between all-0 and all-10 configs gives 3 in every slot.
        Assert.Equal (3f, Param (Bob (), 4), 4);

        var envelope = scene.Object ("Envelope").AddComponent<AudioEnvelope> ();
        envelope.envelope = new AudioEnvelope.Envelope { curve = new AnimationCurve (new Keyframe (0, 0.8f), new Keyframe (1, 0.8f)) };
        interpolated.lerpEnvelope = envelope;
        interpolated.useEnvelope = true;
        scene.Frames (1);
        // With useEnvelope set, the envelope's flat 0.8 curve replaces the slider, giving 8.
        Assert.Equal (8f, Param (Bob (), 4), 4);

        var result = new AudioDSPCore.Config { dspType = AudioDSPCore.DSPType.BOB };
        var wither = new AudioDSPCore.Config { dspType = AudioDSPCore.DSPType.WITHER };
        // The two configs have different types, so Lerp leaves the result's parameters at their
        // initial 0.
        AudioDSPCore.Lerp (0.5f, interpolated.configB.config, wither, result);
        Assert.Equal (0f, result.parameters[0]);
    }

    [Fact]
    public void SequencerSendsEachPassAheadOfTheClock ()
    {
        AudioDSPCore dspCore = Core (go => Config<AudioDSPCoreConfig> (go, AudioDSPCore.DSPType.BOB, 0f));
        var score = core.AddComponent<AudioSequencerScore> ();
        // Resizing to 10 and then to 4 does not shorten notes: all ten entries remain, with the
        // rest note kept at index 1.
        score.notes[1] = AudioSequencer.restNote;
        score.resizeScore (10);
        score.resizeScore (4);
        Assert.Equal (new[] { 0, AudioSequencer.restNote, 5, 7, 0, 10, 2, 15, 0, 0 }, score.notes);
        // The sequencer starts once the clock is past a whole pass: its first pass starts at the clock.
        scene.Frames (200);
        var sequencer = core.AddComponent<AudioSequencer> ();
        sequencer.score = score;

        scene.Frames (1);
        long start = dspCore.dspTime_smp;
        scene.Frames (3);
        Assert.EndsWith (" n=14", dspCore.DebugInfo ());
        // The buffer has an 8-byte header followed by 16-byte records: type at +0, value at +1 and
        // time at +8. The first record is 'N' with 40 at start, followed by 'X' at start+12000 and
        // a record with 45 at start+48000. After 14 records, a '!' at 8 + 14 × 16 = 232 closes the
        // buffer.
        byte[] pass = Received (Bob ());
        Assert.Equal ((byte)'N', pass[8]);
        Assert.Equal (40, pass[9]);
        Assert.Equal (start, BitConverter.ToInt64 (pass, 16));
        Assert.Equal ((byte)'X', pass[24]);
        Assert.Equal (start + 12000L, BitConverter.ToInt64 (pass, 32));
        Assert.Equal (45, pass[8 + 32 + 1]);
        Assert.Equal (start + 48000L, BitConverter.ToInt64 (pass, 8 + 32 + 8));
        Assert.Equal ((byte)'!', pass[8 + 14 * 16]);

        // The next pass goes out in the frame whose clock reading comes within bufTime of it.
        while (dspCore.dspTime_smp + AudioSequencer.bufTime < start + 192000)
        {
            Assert.EndsWith (" n=14", dspCore.DebugInfo ());
            scene.Frames (1);
        }
        Assert.EndsWith (" n=28", dspCore.DebugInfo ());
        Assert.Equal (start + 192000L, BitConverter.ToInt64 (Received (Bob ()), 16));
    }

    [Fact]
    public void CommandBufferRecordsFollowTheHandshake ()
    {
        var cmdBuf = new DSPCoreCmdBuf ();
        cmdBuf.Reset (2);
        cmdBuf.EnqueueEvent (DSPCoreCmdBuf.EventType.NoteOn, 64, 1000L);
        cmdBuf.SetParameter (3, 0.5f, 2000L);
        cmdBuf.Finish ();
        byte[] bytes = cmdBuf.GetBuffer ();

        // The header's eight ASCII bytes are compared exactly.
        Assert.Equal ("Syltefar", System.Text.Encoding.ASCII.GetString (bytes, 0, 8));
        Assert.Equal (new byte[] { (byte)'N', 64, 0, 0 }, bytes[8..12]);
        Assert.Equal (1000L, BitConverter.ToInt64 (bytes, 16));
        // Records are 16 bytes, so the 'P' record starts at 24 with its float at 28, and the '!'
        // after the second record is at 8 + 2 × 16 = 40.
        Assert.Equal ((byte)'P', bytes[24]);
        Assert.Equal (0.5f, BitConverter.ToSingle (bytes, 28));
        Assert.Equal ((byte)'!', bytes[40]);
    }
}
