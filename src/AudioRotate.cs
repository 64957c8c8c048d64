/*
 * Drives the "speed" parameter of the move sound from how far a transform rotates each frame. It
 * works like AudioMove, minus the median filter, manual start/stop and post-enable wait. The angle
 * between this frame's and last frame's rotation, in degrees, is multiplied by scale. It can then
 * pass through a one-pole low-pass with separate rising and falling cutoffs. It is then compared
 * with stopThreshold to start or stop the sounds. The value is not divided by deltaTime, so it is
 * degrees per frame and changes with frame rate.
 */
using System;
using UnityEngine;
using FMODUnity;
using FMOD.Studio;

public class AudioRotate : UniverseBehaviour
{
    const string parameterName = "speed";
    const float assumedFrameRate = 60f;

    [RequireInterface(typeof(IEventInstanceController))]
    public MonoBehaviour moveSound;
    [RequireInterface(typeof(IEventInstanceController))]
    public MonoBehaviour startSound;
    [RequireInterface(typeof(IEventInstanceController))]
    public MonoBehaviour stopSound;
    public UniverseEvent eventEnable;
    public UniverseEvent eventDisable;

    [Range(0.1f, 20f)]
    public float scale = 1f;
    /// <summary>
    /// Compared against filtered degrees per frame.
    /// </summary>
    [RangePow(0.06f, 1f, 3f)]
    public float stopThreshold = 0.01f;
    public int eventInstanceIdx;
    public bool autoStartAndStop;
    [Range(0.1f, 59f)]
    public float upFilter_hz = 1;
    [Range(0.1f, 59f)]
    public float downFilter_hz = 1;
    /// <summary>
    /// Compared with the global Time.frameCount, so the quiet period runs from application start.
    /// </summary>
    [Range(0f, 120f)]
    public float sleepFrames = 60;

    public Transform transformToFollow;
    public bool useFilter;

    /// <summary>
    /// Default quaternion until the first Update; isInitialized stops that first comparison from
    /// counting as rotation.
    /// </summary>
    Quaternion oriOld;
    float speedOld;
    float speedFilteredOld;
    bool isInitialized;
    bool isEnabled = true;

    IEventInstanceController eicMove;
    IEventInstanceController eicStart;
    IEventInstanceController eicStop;
    EventInstance evtInstance;
    Filter1pole filter = new Filter1pole();

    AudioParameter param;
    float debugSpeedFiltered;

    void Awake()
    {
        SceneActivator.SleepUntilScenesLoaded(this, null);
    }

    void Start()
    {
        eicMove = moveSound as IEventInstanceController;
        eicStart = startSound as IEventInstanceController;
        eicStop = stopSound as IEventInstanceController;

        if (eventEnable != null) {
            eventEnable.TryAddHandler(HandleEnable);
        }
        if (eventDisable != null) {
            eventDisable.TryAddHandler(HandleDisable);
        }

        // we assume a 60hz framerate (frames per second)
        //  --> 1.0f/(60 frames/second) = 0.01666666667 seconds / frame
        // this is used to synchronize the param updates
        filter.SetSampleRate(assumedFrameRate);
        param = new AudioParameter(eicMove, parameterName, this);
    }

    void Update()
    {
        if (AudioSystem.instance == null) {
            return;
        }

        Transform srcTransform;
        if (transformToFollow == null) {
            srcTransform = transform;
        } else {
            srcTransform = transformToFollow;
        }

        Quaternion oriCur = srcTransform.rotation;

        float rotate = 0;
        if (Time.frameCount > sleepFrames && isInitialized) {
            // Example: turning at 90 degrees per second at 60 fps gives 1.5 degrees per frame;
            // with scale 2 the value is 3.
            rotate = Quaternion.Angle(oriCur, oriOld) * scale;
        }

        float filteredSpeed = rotate;

        // infinite impulse response (IIR) filter.
        // smooths the value but with an infinite tail
        // tail is determined by input argument [0,1).
        if (useFilter) {
            // As in AudioMove, falling is judged against last frame's filtered speed.
            if (rotate < speedFilteredOld) {
                filter.SetCutoffLPF(downFilter_hz);
            } else {
                filter.SetCutoffLPF(upFilter_hz);
            }

            // The sample rate is fixed at 60, so the cutoffs in Hz assume a 60 fps frame rate.
            filteredSpeed = filter.Process(rotate);
        }

        // if enabled, start playing once the speed passes the threshold
        if (autoStartAndStop) {
            // Example: with threshold 0.06, a filtered value of 0.1 starts playback if enabled;
            // dropping below 0.06 stops it.
            bool startStop = isEnabled && filteredSpeed >= stopThreshold;
            if (startStop != isPlaying) {
                // start/stop move sound
                if (startStop) {
                    AudioSystem.Play(eicMove, this);
                    evtInstance = eicMove.GetEventInstance(eventInstanceIdx);
                    // Unity object truthiness: the start one-shot plays only when a behaviour is
                    // assigned.
                    if (startSound) {
                        AudioSystem.Play(eicStart, this);
                    }
                    isPlaying = true;
                } else {
                    AudioSystem.Stop(eicMove, this);
                    if (stopSound) {
                        AudioSystem.Play(eicStop, this);
                    }
                    isPlaying = false;
                }
            }
        }

        // update measurement
        if (eicMove.isReady && evtInstance.isValid() && param != null) {
            // Reached only after playback has fetched a valid instance, so nothing is sent before
            // the first start.
            param.Set(filteredSpeed);
        }

        debugSpeedFiltered = filteredSpeed;

        // Stored for the next frame's rising/falling choice and the next angle difference.
        speedFilteredOld = filteredSpeed;
        speedOld = rotate;
        oriOld = oriCur;
        isInitialized = true;
    }

    bool isPlaying;

    void HandleEnable(UnityEngine.Object source, UnityEngine.Object evtId)
    {
        isEnabled = true;
    }

    void HandleDisable(UnityEngine.Object source, UnityEngine.Object evtId)
    {
        isEnabled = false;
    }
}
