/*
 * Tests for AudioSystem itself. They cover startup with plug-ins, restart on a new DSP buffer
 * size, shutdown, mixer suspension and bank loading. They also cover event lookup by path or GUID,
 * a controller's play and stop cycle, stop-all and bus mute, event and global parameters, output
 * mute and the listener that follows a microphone object. Each test gets a fresh AudioScene that
 * already has its bank loaded, except where a test replaces it with one that has no bank. Errors
 * are checked through AudioScene.ReadLog and the static debug text.
 */
using System;
using System.IO;
using FMOD;
using FMOD.Studio;
using FMODUnity;
using UnityEngine;
using Xunit;

public class StartTests : IDisposable
{
    readonly AudioScene scene = new AudioScene ();
    AudioSystem audio => scene.audio;

    public void Dispose () => scene.Dispose ();

    [Fact]
    public void EngineStartsWithPluginsRestartsOnBufferChangeAndShutsDown ()
    {
        Assert.Equal (48000, audio.GetSampleRate (null));
        Assert.Equal ("1.1.3", AudioDSPCore.GetVersionString ("BOB"));
        Assert.Contains (" K88     2.0.4 verified.", staticInfo ());

        // Asking for the current 1024 × 4 buffer layout returns false. The 512 × 2 layout returns
        // true and reloads every plug-in.
        Assert.False (audio.SetBufferSize (1024, 4));
        // A plug-in file that is missing is reported, and the rest still load.
        string wither = Application.dataPath + "/Plugins/x86_64/wither.dll";
        // The plug-in file is moved away only for the restart, and finally moves it back even when
        // the assert throws, so later tests still find it.
        File.Move (wither, wither + ".away");
        try { Assert.True (audio.SetBufferSize (512, 2)); }
        finally { File.Move (wither + ".away", wither); }
        Assert.Contains (" wither.dll  Couldn't load!", staticInfo ());
        Assert.Contains ("FMOD Error: LLS load plugin wither.dll: ERR_FILE_NOTFOUND", AudioScene.ReadLog ());
        audio.lowLevelSystem.getDSPBufferSize (out uint length, out int count);
        Assert.Equal ((512u, 2), (length, count));
        Assert.Equal ("2.0.4", AudioDSPCore.GetVersionString ("K88"));

        var studio = audio.studioSystem;
        // Shutdown clears AudioSystem.instance and invalidates the studio handle taken before it.
        audio.ShutdownFMOD ();
        Assert.Null (AudioSystem.instance);
        Assert.False (studio.isValid ());

        // The local function reads the static dump from the current audio system.
        string staticInfo ()
        {
            var str = new MutableString ();
            audio.ToDebugString (str);
            return str.ToString ();
        }
    }

    [Fact]
    public void SuspendedMixerHoldsStudioUpdatesUntilResumed ()
    {
        audio.GetEventDescription ("event:/Move").createInstance (out EventInstance instance);
        instance.start ();
        // While the mixer is suspended, UpdateEngine does not start the queued instance. After
        // resuming, one update takes it to STARTING.
        audio.suspendMixer = true;
        audio.UpdateEngine ();
        instance.getPlaybackState (out PLAYBACK_STATE state);
        Assert.Equal (PLAYBACK_STATE.STOPPED, state);

        audio.suspendMixer = false;
        audio.UpdateEngine ();
        instance.getPlaybackState (out state);
        Assert.Equal (PLAYBACK_STATE.STARTING, state);
    }

    [Fact]
    public void BanksLoadAsyncAndAMissingBankIsRecordedButNotCounted ()
    {
        scene.Dispose ();
        using var fresh = new AudioScene (loadBank: false);
        // The async load shows LOADED with its samples still LOADING, and after one UpdateEngine
        // the samples read LOADED. The absent bank is logged as UNLOADED and is not counted, so
        // the count stays 1.
        fresh.audio.LoadBank ("Master.bank", async: true);
        fresh.audio.LogBankLoadingState ("async");
        fresh.audio.UpdateEngine ();
        fresh.audio.LoadBank ("Missing.bank");
        fresh.audio.LogBankLoadingState ("later");

        Assert.Equal (1, fresh.audio.GetLoadedBankCount ());
        string log = AudioScene.ReadLog ();
        Assert.Contains ($"async\nBank {"Master.bank",-24} state: LOADED sample loading state: LOADING\n", log);
        Assert.Contains ($"later\nBank {"Master.bank",-24} state: LOADED sample loading state: LOADED", log);
        Assert.Contains ($"Bank {"Missing.bank",-24} state: UNLOADED", log);
    }

    [Fact]
    public void EventsResolveByPathOrGuidAndAnUnknownPathThrows ()
    {
        const string moveId = "{5c2f1a9e-3b7d-4e61-9a0c-1d8e2f4b6a71}";
        // PathToGUID accepts either a path or a GUID string and throws EventNotFoundException for
        // an unknown path. The lookup by GUID resolves to the same event path.
        Assert.Equal (moveId, audio.PathToGUID ("event:/Move").ToString ());
        Assert.Equal (moveId, audio.PathToGUID (moveId).ToString ());
        Assert.Throws<EventNotFoundException> (() => audio.PathToGUID ("event:/Nothing"));

        audio.GetEventDescription ("event:/Pulse").getPath (out string path);
        Assert.Equal ("event:/Pulse", path);
        Assert.Equal (RESULT.OK, audio.GetEventDescription (audio.PathToGUID (moveId), out EventDescription byGuid));
        byGuid.getPath (out path);
        Assert.Equal ("event:/Move", path);
        Assert.True (audio.TryGetEventDescription ("event:/Move", out EventDescription move));
        Assert.True (move.isValid ());
        Assert.False (audio.TryGetEventDescription ("event:/Nothing", out EventDescription none));
        Assert.False (none.hasHandle ());

        // An AudioEvent named after construction resolves its GUID from the name. With no
        // serialized GUID it reports SerializedGuidIsNull, and with a 3-byte one
        // SerializedGuidLengthWrong.
        var audioEvent = new AudioEvent ("");
        audioEvent.SetEventName ("event:/Move");
        Assert.Equal (moveId, audioEvent.GetGuid ().ToString ());
        Assert.Equal ("event:/Move", audioEvent.ToDebugString ());
        Assert.Equal (AudioEvent.GuidError.SerializedGuidIsNull, audioEvent.CheckGuidError ());
        audioEvent.serializedGuid = new byte[3];
        Assert.Equal (AudioEvent.GuidError.SerializedGuidLengthWrong, audioEvent.CheckGuidError ());
    }

    [Fact]
    public void ControllerPlaysAndStopsAndFollowsItsObject ()
    {
        var go = scene.Object ("Source");
        var controller = scene.Controller (go, "event:/Move");
        // The controller is not ready until a frame has run. The position set before that frame
        // reaches the instance's 3D attributes.
        Assert.False (controller.isReady);
        AudioSystem.Play (controller, null);
        go.transform.position = new Vector3 (1, 2, 3);
        scene.Frames (1);
        Assert.True (controller.isReady);
        Assert.Equal (PLAYBACK_STATE.STARTING, AudioScene.State (controller));
        scene.Frames (1);
        Assert.Equal (PLAYBACK_STATE.PLAYING, AudioScene.State (controller));
        controller.GetEventInstance (0).get3DAttributes (out ATTRIBUTES_3D attributes);
        Assert.Equal ((1f, 2f, 3f), (attributes.position.x, attributes.position.y, attributes.position.z));

        AudioSystem.Stop (controller, null);
        scene.Frames (1);
        Assert.Equal (PLAYBACK_STATE.STOPPED, AudioScene.State (controller));

        // A Play made while the controller is disabled is ignored, and the event is still stopped
        // two frames after re-enabling.
        controller.enabled = false;
        AudioSystem.Play (controller, null);
        controller.enabled = true;
        scene.Frames (2);
        Assert.Equal (PLAYBACK_STATE.STOPPED, AudioScene.State (controller));

        AudioSystem.Play (controller, null);
        scene.Frames (1);
        // Destroying the object stops its event, and after one engine update no channels are
        // playing.
        UnityEngine.Object.Destroy (go);
        audio.UpdateEngine ();
        audio.lowLevelSystem.getChannelsPlaying (out int channels, out _);
        Assert.Equal (0, channels);
    }

    [Fact]
    public void StopAllAndBusMuteReachTheBuses ()
    {
        var move = scene.Controller (scene.Object ("Move"), "event:/Move");
        var core = scene.Controller (scene.Object ("Core"), "event:/Core");
        scene.Frames (1);
        AudioSystem.Play (move, null);
        AudioSystem.Play (core, null);
        scene.Frames (1);

        // StopAllImmediately stops both events at once, without running a frame.
        audio.StopAllImmediately ();
        Assert.Equal (PLAYBACK_STATE.STOPPED, AudioScene.State (move));
        Assert.Equal (PLAYBACK_STATE.STOPPED, AudioScene.State (core));

        audio.SetBusMute ("bus:/SFX", true);
        audio.GetBus ("bus:/SFX", null).getMute (out bool mute);
        Assert.True (mute);
        // A lookup of an unknown bus gives a handle whose calls do not return OK.
        Assert.False (audio.GetBus ("bus:/Nothing", null).getMute (out _) == RESULT.OK);
    }

    [Fact]
    public void EventParameterResolvesOnceTheControllerIsReady ()
    {
        var controller = scene.Controller (scene.Object ("Source"), "event:/Move");
        var speed = new AudioParameter (controller, "speed", null);
        // Before the first frame the parameter cannot resolve: Set and GetValue return false, and
        // GetValue reports -1.
        Assert.False (speed.Set (42f));
        Assert.False (speed.GetValue (out float value));
        Assert.Equal (-1f, value);

        scene.Frames (1);
        Assert.True (speed.Set (42f));
        Assert.True (speed.GetValue (out value));
        Assert.Equal (42f, value);
        // An unknown name or a null controller also makes Set return false.
        Assert.False (new AudioParameter (controller, "nothing", null).Set (1f));
        Assert.False (new AudioParameter (null, "speed", null).Set (1f));

        var surface = new AudioParameter (controller, "Surface", null);
        Assert.True (surface.SetByLabel ("Stone"));
        // "Lava" is not a label of the parameter. The call logs ERR_INVALID_PARAM and leaves the
        // value "Stone" set, which is 1.
        surface.SetByLabel ("Lava");
        surface.GetValue (out value);
        Assert.Equal (1f, value);
        Assert.Contains ("FMOD Error: Set parameter to label Lava: ERR_INVALID_PARAM", AudioScene.ReadLog ());
    }

    [Fact]
    public void GlobalParametersSetByValueAndLabelAndListSorted ()
    {
        var weather = audio.GetGlobalParameter ("Weather");
        // "Snow" sets 2. "Hail" is not a label and leaves the earlier discrete 1 in place, and 30
        // set on TimeOfDay reads back as 24.
        weather.SetLabeled ("Snow");
        Assert.Equal (2f, weather.Get ());
        weather.SetDiscrete (1);
        Assert.Equal (1f, weather.Get ());
        weather.SetLabeled ("Hail");
        Assert.Equal (1f, weather.Get ());

        var time = audio.GetGlobalParameter ("TimeOfDay");
        time.Set (30f);
        Assert.Equal (24f, time.Get ());
        audio.GetGlobalParameter ("Nothing").Set (1f);

        var str = new MutableString ();
        audio.GlobalParametersToDebugString (str);
        // The list is sorted by name. An unknown parameter still appears with 0.00 and logs
        // ERR_EVENT_NOTFOUND when it is read.
        Assert.Equal ("\n\nGlobal param:\n  Nothing            0.00\n  TimeOfDay          24.00\n  Weather            1.00", str.ToString ());
        Assert.Contains ("FMOD Error: Getting global parameter Nothing: ERR_EVENT_NOTFOUND", AudioScene.ReadLog ());
    }

    [Fact]
    public void MuteSwapsTheOutput ()
    {
        // While muted, the low-level output type reads NOSOUND.
        audio.SetMute (true);
        Assert.True (audio.IsMuted ());
        audio.lowLevelSystem.getOutput (out OUTPUTTYPE output);
        Assert.Equal (OUTPUTTYPE.NOSOUND, output);
        audio.SetMute (false);
        Assert.False (audio.IsMuted ());
    }

    [Fact]
    public void MicrophoneMovesTheListener ()
    {
        var go = scene.Object ("Listener");
        go.AddComponent<AudioMicrophone> ();
        // The listener takes the object's position from a frame in which the object moved, and
        // again after a move made between frames.
        scene.Frames (1, i => go.transform.position = new Vector3 (5, 0, 0));
        audio.studioSystem.getListenerAttributes (0, out ATTRIBUTES_3D attributes);
        Assert.Equal (5f, attributes.position.x);
        go.transform.position = new Vector3 (7, 0, 0);
        scene.Frames (1);
        audio.studioSystem.getListenerAttributes (0, out attributes);
        Assert.Equal (7f, attributes.position.x);
    }
}
