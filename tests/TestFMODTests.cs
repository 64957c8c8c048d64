/*
 * Runs a TestFMOD component inside an AudioScene and checks its inspector panel, its low-level
 * sound path and its instrument DSP. Each test builds a fresh scene in the constructor, and
 * Dispose tears it down. Private methods and fields are reached through reflection. Frames advance
 * the scene so that GUI presses and timed notes take effect before each assertion.
 */
using System;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using FMOD;
using UnityEngine;
using Xunit;

public class TestFMODTests : IDisposable
{
    readonly AudioScene scene = new AudioScene ();
    readonly TestFMOD test;

    public TestFMODTests ()
    {
        var go = scene.Object ("Test", active: false);
        test = go.AddComponent<TestFMOD> ();
        test.evtName = "event:/Move";
        test.testInstrName = "event:/Instrument";
        test.sequence = new[] { 0, 5, 7 };
        test.transpose = 30;
        test.cutoff = 500f;
        test.filterEnabled = 1f;
        go.SetActive (true);
    }

    public void Dispose () => scene.Dispose ();

    /// <summary>The inspector's buttons and fields, reached by reflection as the editor does.</summary>
    object Call (string method) => typeof (TestFMOD).GetMethod (method, BindingFlags.Instance | BindingFlags.NonPublic).Invoke (test, null);
    /// <summary>
    /// Reads a private field by name and casts it to T, which throws if the field is missing or has
    /// another type.
    /// </summary>
    T Field<T> (string field) => (T)typeof (TestFMOD).GetField (field, BindingFlags.Instance | BindingFlags.NonPublic).GetValue (test);

    void Press (string caption)
    {
        GUI.Press (caption);
        // Three frames let the click be handled and the screen text redrawn before the caller
        // asserts on it.
        scene.Frames (3);
    }

    [Fact]
    public void PanelInitsPlaysStopsAndSetsPitchAndVolume ()
    {
        scene.Frames (1);
        // Before Init, the panel text from "[Init]" onward holds only the three buttons, with no
        // state or slider lines.
        Assert.Equal ("[Init]\n[Play]\n[Stop]", GUI.screen.Substring (GUI.screen.IndexOf ("[Init]")));
        Press ("Init");
        Assert.Contains ("eventDescription loadingState: LOADED\nevtInstance playbackState: STOPPED\n[Init]\n[Play]\n[Stop]\npitch: 1\nvolume: 1", GUI.screen);
        Press ("Play");
        Assert.Contains ("evtInstance playbackState: PLAYING", GUI.screen);

        GUI.SetSlider (0, 2f);
        GUI.SetSlider (1, 5f);
        scene.Frames (2);
        Assert.Contains ("pitch: 2\nvolume: 2", GUI.screen);
        // Pitch is read back from the live event instance to check that the slider reached FMOD
        // and not just the label.
        Field<FMOD.Studio.EventInstance> ("evtInstance").getPitch (out float pitch, out _);
        Assert.Equal (2f, pitch);
        Press ("Stop");
        Assert.Contains ("evtInstance playbackState: STOPPED", GUI.screen);

        // Init again releases the instance it replaces.
        var first = Field<FMOD.Studio.EventInstance> ("evtInstance");
        Press ("Init");
        Assert.False (first.isValid ());
    }

    [Fact]
    public void LowLevelSoundPlaysAndStops ()
    {
        Call ("Initialize");
        Call ("UpdateFMOD");
        Call ("PlaySound");
        var system = Field<FMOD.System> ("system");
        system.getChannelsPlaying (out int channels, out _);
        Assert.Equal (1, channels);
        Call ("StopAll");
        // Once StopAll has run, the system handle is no longer valid, so any further call on it
        // reports an invalid handle.
        Assert.Equal (RESULT.ERR_INVALID_HANDLE, system.getChannelsPlaying (out _, out _));
    }

    [Fact]
    public void InstrumentReceivesANoteEverySpeedSeconds ()
    {
        var console = new StringWriter ();
        var stdout = Console.Out;
        // Console output is captured only while Initialize and TestInstrument run, so the log
        // assertions see just their lines.
        Console.SetOut (console);
        Call ("Initialize");
        var lowLevel = Field<FMOD.System> ("system");
        Call ("TestInstrument");
        Console.SetOut (stdout);
        Assert.Contains ("[Log] group 'Instrument': subgroups 0, DSPs 3, channels 1\n[Log] DSP 0 'FADER'\n[Log] DSP 1 'ECHO'\n[Log] DSP 2 'UNKNOWN'\n", console.ToString ());
        Assert.Contains ("[Log] - param 1 : DATA 'data'\n", console.ToString ());

        var instrument = Field<DSP> ("instrumentDsp");
        sbyte[] notes = new sbyte[4];
        for (int step = 0; step < 4; step++)
        {
            // Parameter 2 holds the last note message as a byte block made of 16-byte records,
            // with tags at offsets 8, 24, 40 and 56.
            instrument.getParameterData (2, out IntPtr data, out uint length);
            var bytes = new byte[length];
            Marshal.Copy (data, bytes, 0, (int)length);
            notes[step] = (sbyte)bytes[9];
            Assert.Equal ("NPP!", new string (new[] { (char)bytes[8], (char)bytes[24], (char)bytes[40], (char)bytes[56] }));
            // Offsets 28 and 44 carry the cutoff of 500 and the filterEnabled of 1 that the
            // constructor set.
            Assert.Equal (500f, BitConverter.ToSingle (bytes, 28));
            Assert.Equal (1f, BitConverter.ToSingle (bytes, 44));
            // Thirteen frames go by between reads, so each read sees the next note.
            scene.Frames (13);
        }
        // Each note is transpose plus the current sequence step, and the sequence wraps: 30+0,
        // 30+5, 30+7, then 30+0 again.
        Assert.Equal (new sbyte[] { 30, 35, 37, 30 }, notes);

        Call ("StopTestInstrument");
        var info = new byte[32];
        int n = AudioDSPCore.GetDataString (ref instrument, AudioDSPCore.Opcode.Out_get_info, info, null);
        // Five notes of three records each went out before the stop, none after it, and the stopped
        // instance is released.
        Assert.EndsWith (" n=15", System.Text.Encoding.ASCII.GetString (info, 0, n));
        int sequenceIdx = Field<int> ("sequenceIdx");
        scene.Frames (30);
        // An unchanged sequenceIdx after 30 more frames shows that no note is sent after the stop.
        Assert.Equal (sequenceIdx, Field<int> ("sequenceIdx"));
        Assert.False (Field<FMOD.Studio.EventInstance> ("testInstrEvtInst").isValid ());
        Assert.Equal (RESULT.ERR_INVALID_HANDLE, lowLevel.update ());
    }

    [Fact]
    public void CheckStuffReportsAnEmptyEventName ()
    {
        Assert.Null (Call ("CheckStuff"));
        test.evtName = "";
        Assert.Equal ("evtName is null or empty", Call ("CheckStuff"));
    }
}
