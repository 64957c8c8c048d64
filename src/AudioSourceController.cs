/*
 * Drives one FMOD Studio event instance from the component's life cycle. Each Update retries
 * creating the instance until AudioSystem can resolve the event name, then applies any pending
 * play or stop, sends the GameObject's 3D position and lets each AudioSetEnvelopeParameter on the
 * object update its parameters. SchedulePlay and ScheduleStop clear each other's flag, so the
 * later call wins. The parameter methods act on the instance at once by parameter ID and pass each
 * result to AudioSystem.Check with a message.
 */
using UnityEngine;
using FMODUnity;
using FMOD.Studio;

/// <summary>
/// The controller the comments call "ASC": one event instance of its AudioEvent, created once
/// AudioSystem.instance exists and resolves the event. Scheduled play and stop take effect in the next
/// Update; Stop acts at once, also when the component is destroyed.
/// </summary>
public class AudioSourceController : UniverseBehaviour, IEventInstanceController
{
    public AudioEvent audioEvent = new AudioEvent("");

    EventDescription eventDescription;
    EventInstance eventInstance;
    /// <summary>
    /// Collected once, when the instance is created, so envelope components added to the object
    /// later are not updated.
    /// </summary>
    AudioSetEnvelopeParameter[] envelopeParameters;
    bool isPlayScheduled;
    bool isStopScheduled;

    public bool isValid => eventInstance.isValid();

    public bool isReady => isValid;

    public EventDescription evtDesc => eventDescription;

    void Update()
    {
        // While no instance exists the flags are kept, so a play scheduled before AudioSystem is
        // ready starts in the first frame the instance is made.
        if (!isReady && !TryCreateInstance()) {
            return;
        }

        if (isPlayScheduled) {
            isPlayScheduled = false;
            PlayInternal();
        }
        if (isStopScheduled) {
            isStopScheduled = false;
            AudioSystem.Check(eventInstance.stop(STOP_MODE.ALLOWFADEOUT), "Stop " + audioEvent.ToDebugString(), this);
        }

        // Runs every frame after any start, so the event follows the GameObject as it moves.
        AudioSystem.CheckError(eventInstance.set3DAttributes(RuntimeUtils.To3DAttributes(gameObject)), this);
        foreach (var envelopeParameter in envelopeParameters) {
            envelopeParameter.UpdateParameters(eventInstance);
        }
    }

    bool TryCreateInstance()
    {
        if (AudioSystem.instance == null || !AudioSystem.instance.TryGetEventDescription(audioEvent.eventName, out eventDescription)) {
            return false;
        }

        // If creation fails, isReady stays false and the next Update calls this again, which
        // repeats the envelope setup.
        AudioSystem.Check(eventDescription.createInstance(out eventInstance), "Create instance of " + audioEvent.ToDebugString(), this);

        envelopeParameters = GetComponents<AudioSetEnvelopeParameter>();
        foreach (var envelopeParameter in envelopeParameters) {
            envelopeParameter.Init(eventDescription);
        }
        return isReady;
    }

    void OnDestroy()
    {
        if (isValid) {
            Stop();
            eventInstance.release();
        }
    }

    public void SchedulePlay()
    {
        isPlayScheduled = true;
        isStopScheduled = false;
    }

    public void ScheduleStop()
    {
        isStopScheduled = true;
        isPlayScheduled = false;
    }

    public void PlayInternal()
    {
        AudioSystem.Check(eventInstance.start(), "Start " + audioEvent.ToDebugString(), this);
    }

    public void Stop()
    {
        // Clears a pending play so that the next Update does not restart the event, but leaves a
        // pending scheduled stop set.
        isPlayScheduled = false;
        AudioSystem.Check(eventInstance.stop(STOP_MODE.IMMEDIATE), "Stop " + audioEvent.ToDebugString(), this);
    }

    public EventInstance GetEventInstance(int idx)
    {
        // There is only one instance, so every index gives it.
        return eventInstance;
    }

    public bool GetParameterInternal(PARAMETER_ID id, out float value)
    {
        return AudioSystem.Check(eventInstance.getParameterByID(id, out value, out _), "Get parameter", this);
    }

    public void SetParameterInternal(PARAMETER_ID id, float value)
    {
        AudioSystem.Check(eventInstance.setParameterByID(id, value), "Set parameter", this);
    }

    public void SetParameterInternalByLabel(PARAMETER_ID id, string value)
    {
        AudioSystem.Check(eventInstance.setParameterByIDWithLabel(id, value), "Set parameter to label " + value, this);
    }
}
