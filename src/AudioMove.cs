/*
 * Measures how fast a transform moves and feeds that speed into the "speed" parameter of the move
 * sound. Each Update divides the position change by deltaTime and multiplies by scale. It can then
 * pass the result through a median filter, then a one-pole low-pass whose cutoff depends on
 * whether speed is rising or falling. In auto mode, play and stop follow stopThreshold and the
 * enable/disable events; otherwise they follow the manual start/stop events. The start and stop
 * one-shots are skipped from OnDisable until 70 frames after the next OnEnable.
 */
using System;
using System.Diagnostics;
using UnityEngine;
using FMODUnity;
using FMOD.Studio;

using UnityEngine.Serialization;

public class AudioMove : UniverseBehaviour
{
    /// <summary>
    /// Looked up by name on the move sound's event description; if the event has no such parameter,
    /// param.Set keeps returning false and nothing is driven.
    /// </summary>
    const string parameterName = "speed";
    const float assumedFrameRate = 60f;

    [Header("Audio Sources")]
    [RequireInterface(typeof(IEventInstanceController))]
    public MonoBehaviour moveSound;
    [RequireInterface(typeof(IEventInstanceController))]
    public MonoBehaviour startSound;
    [RequireInterface(typeof(IEventInstanceController))]
    public MonoBehaviour stopSound;

    /// <summary>
    /// Compared against the filtered, scaled speed in world units per second, not the raw speed.
    /// </summary>
    [RangePow(0.0001f, 1f, 3f)]
    public float stopThreshold = 0.01f;
    /// <summary>
    /// Applied before filtering, so both the threshold test and the FMOD parameter see the scaled
    /// value.
    /// </summary>
    public float scale = 1f;
    /// <summary>
    /// Selects which instance GetEventInstance returns; that instance must be valid before the
    /// parameter is written.
    /// </summary>
    public int eventInstanceIdx;
    public bool autoStartAndStop;

    [Header("Input Events")]
    [FormerlySerializedAs("eventEnable")]
    public UniverseEvent evtEnable;
    [FormerlySerializedAs("eventDisable")]
    public UniverseEvent evtDisable;
    [FormerlySerializedAs("evtStart")]
    public UniverseEvent evtManualStart;
    [FormerlySerializedAs("evtStop")]
    public UniverseEvent evtManualStop;

    [Header("Measuring Speed")]
    [Range(0f, 120f)]
    public float sleepFrames = 60;
    public Transform transformToFollow;

    [Header("Filtering")]
    public bool useFilterMedian;
    [Range(3, 7)]
    public int medianFilterFrames = 3;
    [FormerlySerializedAs("useFilter")]
    public bool useFilterIIR;
    [Range(0.1f, 59f)]
    public float upFilter_hz = 1;
    [Range(0.1f, 59f)]
    public float downFilter_hz = 1;

    /// <summary>
    /// Zero vector until the first Update; isInitialized keeps that first difference from producing
    /// a speed.
    /// </summary>
    Vector3 posOld;
    float speedOld;
    float speedFilteredOld;
    bool isInitialized;
    bool isEnabled = true;
    bool isStartedManually;

    /// <summary>
    /// Stays default until playback first starts, so the isValid check in Update blocks parameter
    /// writes before then.
    /// </summary>
    EventInstance evtInstance;
    Filter1pole filter1Pole = new Filter1pole();
    FilterMedian filterMedian = new FilterMedian();
    FilterMedian3 filterMedian3 = new FilterMedian3();

    AudioParameter param;
    IEventInstanceController eicMove;
    IEventInstanceController eicStart;
    IEventInstanceController eicStop;

    // for debugging
    float debugSpeedInput;
    float debugSpeedMedianFiltered;
    float debugSpeedIIRFiltered;

    /// <summary>
    /// Holds last frame's raw speed, before any median or low-pass filtering.
    /// </summary>
    float cachedSpeed;

    void Awake()
    {
        SceneActivator.SleepUntilScenesLoaded(this, null);
    }

    void Start()
    {
        // The as casts give null when the assigned behaviour does not implement the interface; the
        // readiness check in Update ignores null controllers.
        eicMove = moveSound as IEventInstanceController;
        eicStart = startSound as IEventInstanceController;
        eicStop = stopSound as IEventInstanceController;

        if (evtEnable != null) {
            evtEnable.TryAddHandler(HandleEnable);
        }
        if (evtDisable != null) {
            evtDisable.TryAddHandler(HandleDisable);
        }
        if (evtManualStart != null) {
            evtManualStart.TryAddHandler(HandleStart);
        }
        if (evtManualStop != null) {
            evtManualStop.TryAddHandler(HandleStop);
        }

        // we assume a 60hz framerate (frames per second)
        //  --> 1.0f/(60 frames/second) = 0.01666666667 seconds / frame
        // this is used to synchronize the param updates
        filter1Pole.SetSampleRate(assumedFrameRate);
        // Created here even if the controller is not ready yet, because AudioParameter keeps
        // retrying the ID lookup on each Set.
        param = new AudioParameter(eicMove, parameterName, this);
    }

    /// <summary>
    /// Gates only the start/stop one-shots; the move sound itself always toggles.
    /// </summary>
    bool isDoneWaiting = true;
    readonly int waitForFrames = 70;
    bool isWaitingAfterEnable;
    int frameCountOnEnable;

    public float GetCurrentSpeed()
    {
        return cachedSpeed;
    }

    void Update()
    {
        if (AudioSystem.instance == null) {
            return;
        }

        // Unassigned controllers pass; every assigned controller must report ready, or the whole
        // frame is skipped and no state is updated.
        if ((eicMove != null && !eicMove.isReady)
            || (eicStart != null && !eicStart.isReady)
            || (eicStop != null && !eicStop.isReady))
        {
            return;
        }

        Transform srcTransform;
        if (transformToFollow == null) {
            srcTransform = transform;
        } else {
            srcTransform = transformToFollow;
        }

        float dt = Time.deltaTime;
        Vector3 posCur = srcTransform.position;
        Vector3 dpos = posOld - posCur;

        float speed = 0;
        // If we're at the start of the scene let the pos update a few times first
        // Also catch the case dt=0 (sometimes happens) to avoid division by zero errors
        if (Time.frameCount > sleepFrames && dt > 0 && isInitialized) {
            // Example: moving 0.05 units in a 1/60 s frame with scale 1 gives 0.05 / (1/60) = 3
            // units per second.
            speed = dpos.magnitude * scale / dt;
        }

        debugSpeedInput = speed;
        float filteredSpeed = speed;

        // The comparison is strict, so with OnEnable on frame 100, waiting ends on frame 171.
        if (isWaitingAfterEnable && (Time.frameCount > (frameCountOnEnable+waitForFrames))) {
            isWaitingAfterEnable = false;
            isDoneWaiting = true;
        }

        // infinite impulse response (IIR) filter.
        // smooths the value but with an infinite tail
        // tail is determined by input argument [0,1).
        if (useFilterMedian) {
            // Three frames go to a dedicated filter; other sizes go to the generic median buffer,
            // which takes the slider value live.
            if (medianFilterFrames == 3) {
                filteredSpeed = filterMedian3.Process(speed);
            } else {
                // generic filter
                filterMedian.EnsureSize(medianFilterFrames);
                filteredSpeed = filterMedian.Process(speed);
            }
            debugSpeedMedianFiltered = filteredSpeed;
        }

        // When the median filter is off, the rising/falling test below uses the raw speed.
        if (useFilterIIR) {
            // The falling cutoff is chosen while the median output is below last frame's filtered
            // speed, so decay and attack can be smoothed differently.
            if (filteredSpeed < speedFilteredOld) {
                filter1Pole.SetCutoffLPF(downFilter_hz);
            } else {
                filter1Pole.SetCutoffLPF(upFilter_hz);
            }

            // The filter's sample rate is fixed at 60, so the cutoffs in Hz are only accurate when
            // the game actually runs at 60 fps.
            filteredSpeed = filter1Pole.Process(filteredSpeed);
            debugSpeedIIRFiltered = filteredSpeed;
        }

        // if enabled, start playing once the speed passes the threshold
        if (autoStartAndStop) {
            // Example: with threshold 0.01, a filtered speed of 0.02 plays if enabled; a disable
            // event stops the sound at any speed.
            bool startStop = isEnabled && filteredSpeed >= stopThreshold;
            if (startStop != isPlaying) {
                TogglePlaying(startStop);
            }
        } else {
            // Manual mode ignores speed and the enable/disable events; playback simply follows the
            // last manual start or stop.
            if (isPlaying != isStartedManually) {
                TogglePlaying(isStartedManually);
            }
        }

        // update measurement
        if (eicMove.isReady && evtInstance.isValid() && param != null) {
            param.Set(filteredSpeed);
        }

        // The previous values are saved at the end, so next frame's rising/falling choice compares
        // against this frame's output.
        speedFilteredOld = filteredSpeed;
        speedOld = speed;
        posOld = posCur;
        isInitialized = true;
        // Stores the unfiltered speed, so GetCurrentSpeed does not match the value sent to FMOD
        // when filters are on.
        cachedSpeed = speed;
    }

    bool isPlaying;

    /// <summary>
    /// Keeps isPlaying in step with the move sound. The one-shots fire only when their behaviour is
    /// assigned (Unity object truthiness) and isDoneWaiting is set.
    /// </summary>
    void TogglePlaying(bool play)
    {
        // start/stop move sound
        if (play) {
            AudioSystem.Play(eicMove, this);
            // Fetched right after Play so the parameter write in Update targets the instance that
            // is now playing.
            evtInstance = eicMove.GetEventInstance(eventInstanceIdx);
            if (startSound && isDoneWaiting) {
                AudioSystem.Play(eicStart, this);
            }
            isPlaying = true;
        } else {
            AudioSystem.Stop(eicMove, this);
            if (stopSound && isDoneWaiting) {
                AudioSystem.Play(eicStop, this);
            }
            isPlaying = false;
        }
    }

    void HandleEnable(UnityEngine.Object source, UnityEngine.Object evtId)
    {
        isEnabled = true;
    }

    void HandleDisable(UnityEngine.Object source, UnityEngine.Object evtId)
    {
        isEnabled = false;
    }

    void HandleStart(UnityEngine.Object source, UnityEngine.Object evtId)
    {
        isStartedManually = true;
    }

    void HandleStop(UnityEngine.Object source, UnityEngine.Object evtId)
    {
        isStartedManually = false;
    }

    void OnDisable()
    {
        // Together with OnEnable, this suppresses the one-shots for waitForFrames frames after the
        // object is re-enabled.
        isDoneWaiting = false;
    }

    void OnEnable()
    {
        frameCountOnEnable = Time.frameCount;
        isWaitingAfterEnable = true;
    }
}
