// The start: plays the host's part. It builds what a scene would hold (fields set before the objects are
// activated), starts the audio as the game does and runs frames at 60 per second, printing what the
// components report.
using System;
using FMOD.Studio;
using UnityEngine;

const float dt = 1f / 60f;

var audioSystem = new GameObject ("Audio").AddComponent<AudioSystem> ();
audioSystem.Init (1024, 4, 48000);
audioSystem.LoadBank ("Master.bank");

new GameObject ("Listener").AddComponent<AudioMicrophone> ();

// A mover with a looping move sound and start and stop one-shots, started and stopped by its speed.
var mover = new GameObject ("Mover");
mover.SetActive (false);
var moveSound = Controller (mover, "event:/Move");
var audioMove = mover.AddComponent<AudioMove> ();
audioMove.moveSound = moveSound;
audioMove.startSound = Controller (mover, "event:/MoveStart");
audioMove.stopSound = Controller (mover, "event:/MoveStop");
audioMove.autoStartAndStop = true;
audioMove.stopThreshold = 0.5f;
audioMove.useFilterMedian = true;
mover.SetActive (true);

// A DSP core on the BOB plug-in, with its config and a sequencer playing a score.
var core = new GameObject ("Core");
core.SetActive (false);
var coreSound = Controller (core, "event:/Core");
var config = core.AddComponent<AudioDSPCoreConfig> ();
config.config = new AudioDSPCore.Config { dspType = AudioDSPCore.DSPType.BOB };
for (int i = 0; i < AudioDSPCore.Config.maxParamCount; i++)
    config.config.parameters[i] = 0.1f * i;
var dspCore = core.AddComponent<AudioDSPCore> ();
dspCore.audioDspCoreConfigComponent = config;
dspCore.sendNoteOn = true;
var sequencer = core.AddComponent<AudioSequencer> ();
sequencer.score = core.AddComponent<AudioSequencerScore> ();
core.SetActive (true);

AudioSystem.Play (coreSound, null);
audioSystem.GetGlobalParameter ("Weather").SetLabeled ("Rain");

for (int frame = 1; frame <= 480; frame++)
{
    // Moves along x for three seconds, stands for two, then moves on.
    if (frame < 180 || frame >= 300)
        mover.transform.position += new Vector3 (3f * dt, 0, 0);
    PlayerLoop.Step (dt);
    audioSystem.UpdateEngine ();
    if (frame % 60 == 30)
    {
        moveSound.GetEventInstance (0).getPlaybackState (out PLAYBACK_STATE moveState);
        Console.WriteLine ("t = {0:F1} s  mover at {1}  speed {2:F2}  move event {3}  DSP clock {4}",
                           Time.time, mover.transform.position, audioMove.GetCurrentSpeed (), moveState, dspCore.dspTime_smp);
    }
}

var report = new MutableString ();
audioSystem.ToDebugString (report);
audioSystem.GlobalParametersToDebugString (report);
Console.WriteLine ("\nAudioSystem:{0}", report);
Console.WriteLine ("\nAudioDSPCore:\n{0}", dspCore.DebugInfo ());
Console.WriteLine ("\n{0}", sequencer.RuntimeInfo ());
audioSystem.ShutdownFMOD ();

static AudioSourceController Controller (GameObject go, string eventPath)
{
    var controller = go.AddComponent<AudioSourceController> ();
    controller.audioEvent = new AudioEvent (eventPath);
    return controller;
}
