/*
 * Tests for movement-driven sound. AudioMove turns an object's speed into a "speed" parameter and
 * starts and stops a move loop with start and stop one-shots. The file also covers its IIR and
 * median filters, AudioRotate doing the same for turning, and an AudioEnvelope driving an event
 * parameter and its meter drawing. Mover wires the three controllers and fixed thresholds into
 * AudioMove on an inactive object, applies the caller's setup and then activates it. Walk moves it
 * at a given speed, and Speed reads the parameter back from the move controller.
 */
using System;
using FMOD.Studio;
using UnityEngine;
using Xunit;

public class MovementTests : IDisposable
{
    readonly AudioScene scene = new AudioScene ();
    GameObject mover;
    AudioSourceController move, start, stop;

    public void Dispose () => scene.Dispose ();

    /// <summary>A mover as the example joins it: three controllers and AudioMove, set before activation.</summary>
    AudioMove Mover (Action<AudioMove> setup)
    {
        mover = scene.Object ("Mover", active: false);
        move = scene.Controller (mover, "event:/Move");
        start = scene.Controller (mover, "event:/MoveStart");
        stop = scene.Controller (mover, "event:/MoveStop");
        var audioMove = mover.AddComponent<AudioMove> ();
        audioMove.moveSound = move;
        audioMove.startSound = start;
        audioMove.stopSound = stop;
        // sleepFrames 0 and stopThreshold 0.5 are the base for every test; the setup callback runs
        // after them and can override them.
        audioMove.sleepFrames = 0;
        audioMove.stopThreshold = 0.5f;
        setup (audioMove);
        mover.SetActive (true);
        return audioMove;
    }

    /// <summary>
    /// Each frame moves the object by speed × dt along x, so a walk at 3 is measured as 3 units per
    /// second.
    /// </summary>
    void Walk (int frames, float speed) => scene.Frames (frames, i => mover.transform.position += new Vector3 (speed * AudioScene.dt, 0, 0));

    float Speed ()
    {
        new AudioParameter (move, "speed", null).GetValue (out float value);
        return value;
    }

    [Fact]
    public void MoveSoundFollowsSpeedAndStartsAndStopsWithOneShots ()
    {
        var audioMove = Mover (m => { m.autoStartAndStop = true; m.transform.position = new Vector3 (5, 0, 0); });
        // Standing away from the origin, the first frame only takes the first reading.
        scene.Frames (2);
        Assert.Equal (PLAYBACK_STATE.STOPPED, AudioScene.State (move));
        Walk (3, 3f);
        Assert.Equal (PLAYBACK_STATE.PLAYING, AudioScene.State (move));
        Assert.Equal (PLAYBACK_STATE.PLAYING, AudioScene.State (start));
        Assert.Equal (PLAYBACK_STATE.STOPPED, AudioScene.State (stop));
        Assert.Equal (3f, Speed (), 3);
        Assert.Equal (3f, audioMove.GetCurrentSpeed (), 3);

        // Three frames at rest take the speed under the 0.5 threshold, which stops the loop and
        // plays the stop one-shot.
        Walk (3, 0f);
        Assert.Equal (PLAYBACK_STATE.STOPPED, AudioScene.State (move));
        Assert.Equal (PLAYBACK_STATE.PLAYING, AudioScene.State (stop));
    }

    [Fact]
    public void DisableEventStopsTheSoundAtSpeedAndEnableRestartsIt ()
    {
        var disable = new UniverseEvent ();
        var enable = new UniverseEvent ();
        Mover (m => { m.autoStartAndStop = true; m.evtDisable = disable; m.evtEnable = enable; });
        Walk (3, 3f);
        // Raising the disable event stops the loop even while the object keeps moving, and the
        // enable event lets movement start it again.
        disable.Raise (null);
        Walk (2, 3f);
        Assert.Equal (PLAYBACK_STATE.STOPPED, AudioScene.State (move));
        enable.Raise (null);
        Walk (3, 3f);
        Assert.Equal (PLAYBACK_STATE.PLAYING, AudioScene.State (move));
    }

    [Fact]
    public void ManualEventsDecideWithoutAutoStart ()
    {
        var manualStart = new UniverseEvent ();
        var manualStop = new UniverseEvent ();
        Mover (m => { m.evtManualStart = manualStart; m.evtManualStop = manualStop; });
        // Without autoStartAndStop, movement alone starts nothing. The manual start plays the loop
        // even at speed 0, and the manual stop ends it while the object still moves.
        Walk (3, 3f);
        Assert.Equal (PLAYBACK_STATE.STOPPED, AudioScene.State (move));
        manualStart.Raise (null);
        Walk (3, 0f);
        Assert.Equal (PLAYBACK_STATE.PLAYING, AudioScene.State (move));
        manualStop.Raise (null);
        Walk (2, 3f);
        Assert.Equal (PLAYBACK_STATE.STOPPED, AudioScene.State (move));
    }

    [Fact]
    public void NoOneShotsInThe70FramesAfterReEnabling ()
    {
        var audioMove = Mover (m => m.autoStartAndStop = true);
        scene.Frames (1);
        // After disabling and enabling, movement restarts the loop but not the start one-shot; the
        // one-shot plays again only after 70 frames have passed.
        audioMove.enabled = false;
        audioMove.enabled = true;
        Walk (3, 3f);
        Assert.Equal (PLAYBACK_STATE.PLAYING, AudioScene.State (move));
        Assert.Equal (PLAYBACK_STATE.STOPPED, AudioScene.State (start));
        Walk (70, 0f);
        Walk (3, 3f);
        Assert.Equal (PLAYBACK_STATE.PLAYING, AudioScene.State (start));
    }

    [Fact]
    public void IirFilterRisesAndFallsWithItsOwnCutoffs ()
    {
        // The 25 Hz upward cutoff lets the speed reach 2.8 to 2.95 within two moving frames. The
        // 0.5 Hz downward cutoff keeps it above 2.8 one frame after the object stops.
        Mover (m => { m.autoStartAndStop = true; m.useFilterIIR = true; m.upFilter_hz = 25f; m.downFilter_hz = 0.5f; });
        scene.Frames (1);
        Walk (1, 3f);
        Walk (1, 3f);
        float rising = Speed ();
        Walk (10, 3f);
        Assert.InRange (rising, 2.8f, 2.95f);
        Walk (1, 0f);
        Assert.InRange (Speed (), 2.8f, 2.9f);
    }

    [Fact]
    public void MedianFiltersRemoveSpikesShorterThanHalfTheirWindow ()
    {
        var median3 = new FilterMedian3 ();
        var median5 = new FilterMedian ();
        median5.EnsureSize (5);
        float[] input = { 3, 3, 3, 3, 3, 30, 3, 3, 3, 3, 30, 30, 3, 3, 3 };
        // The 3-wide filter outputs 0 for its first sample. It removes the single spike, but the
        // two-sample spike passes one sample late. The 5-wide filter removes both spikes, and
        // calling EnsureSize(5) again before each sample does not restart it.
        float[] out3 = Array.ConvertAll (input, median3.Process);
        float[] out5 = Array.ConvertAll (input, x => { median5.EnsureSize (5); return median5.Process (x); });
        Assert.Equal (new float[] { 0, 3, 3, 3, 3, 3, 3, 3, 3, 3, 3, 30, 30, 3, 3 }, out3);
        Assert.All (out5, y => Assert.Equal (3f, y));

        // A new window size starts the window afresh, also before the old one has filled.
        var shrunk = new FilterMedian ();
        shrunk.EnsureSize (5);
        Array.ForEach (new float[] { 3, 3, 3 }, x => shrunk.Process (x));
        shrunk.EnsureSize (3);
        // After the switch to size 3 the first sample comes straight back, 7, and not a median
        // mixed with older samples.
        Assert.Equal (7f, shrunk.Process (7));
    }

    [Fact]
    public void RotationDrivesTheMoveSound ()
    {
        var turner = scene.Object ("Turner", active: false);
        var sound = scene.Controller (turner, "event:/Move");
        var rotate = turner.AddComponent<AudioRotate> ();
        rotate.moveSound = sound;
        rotate.autoStartAndStop = true;
        rotate.sleepFrames = 0;
        rotate.stopThreshold = 0.5f;
        turner.SetActive (true);
        // At rest, also on the first frame: nothing starts.
        scene.Frames (2);
        Assert.Equal (PLAYBACK_STATE.STOPPED, AudioScene.State (sound));
        float angle = 0;
        // Turning 1.5 degrees each frame sets the rotate sound's speed parameter to 1.5, and two
        // still frames stop it.
        scene.Frames (3, i => turner.transform.rotation = Quaternion.Euler (0, angle += 1.5f, 0));
        Assert.Equal (PLAYBACK_STATE.PLAYING, AudioScene.State (sound));
        new AudioParameter (sound, "speed", null).GetValue (out float degreesPerFrame);
        Assert.Equal (1.5f, degreesPerFrame, 2);

        scene.Frames (2);
        Assert.Equal (PLAYBACK_STATE.STOPPED, AudioScene.State (sound));
    }

    [Fact]
    public void EnvelopeDrivesItsParameterAndOscilloscope ()
    {
        var trigger = new UniverseEvent ();
        var envelopeObject = scene.Object ("Envelope", active: false);
        var envelope = envelopeObject.AddComponent<AudioEnvelope> ();
        envelope.triggerEvent = trigger;
        envelope.envelope = new AudioEnvelope.Envelope { duration = 1f, curve = new AnimationCurve (new Keyframe (0, 0), new Keyframe (0.5f, 1), new Keyframe (1, 0)) };
        envelopeObject.SetActive (true);

        var pulseObject = scene.Object ("Pulse", active: false);
        var pulse = scene.Controller (pulseObject, "event:/Pulse");
        var setter = pulseObject.AddComponent<AudioSetEnvelopeParameter> ();
        setter.envelope = envelope;
        setter.parameterName = "intensity";
        pulseObject.SetActive (true);

        trigger.Raise (null);
        // Fifteen frames bring progress to 0.25 of the one-second envelope, which lies halfway up
        // the rising edge to the 0.5 peak, so the parameter reads 0.5.
        scene.Frames (15);
        var intensity = new AudioParameter (pulse, "intensity", null);
        intensity.GetValue (out float value);
        Assert.Equal (0.5f, value, 3);
        Assert.Equal (0.25f, envelope.envelope.GetProgress01 (), 3);

        scene.Frames (60);
        // Retriggering restarts the envelope, and 30 frames reach progress 0.5, the curve's peak
        // of 1.
        envelope.Trigger ();
        scene.Frames (30);
        intensity.GetValue (out value);
        Assert.Equal (1f, value, 3);

        // The inspector calls the marked method each frame; five frames at the peak reach the right edge.
        var pixels = new Color[400 * 100];
        var render = typeof (AudioSetEnvelopeParameter).GetMethod ("RenderMeterMedianFiltered", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic);
        for (int i = 0; i < 5; i++)
            render.Invoke (setter, new object[] { pixels });
        Assert.Equal (1f, pixels[4 + 4 * 400].g, 3);
        Assert.True (pixels[(4 + 389) + (4 + 91) * 400].g > 0.5f);
        Assert.True (pixels[(4 + 389) + 4 * 400].g < 0.01f);
    }
}
