using System;
using UnityEngine;

/// <summary>
/// Runs a time envelope that a UniverseEvent or a Trigger call restarts. The component advances it
/// by Time.deltaTime every frame, and readers sample its curve.
/// </summary>
public class AudioEnvelope : UniverseBehaviour
{
    [Serializable]
    public class Envelope
    {
        [Range(0.1f, 60f)]
        public float duration = 1f;
        public AnimationCurve curve;

        float timeElapsed;
        bool  isActive;

        public void Trigger()
        {
            timeElapsed = 0f;
            isActive = true;
        }

        /// <summary>
        /// Advances only while active and clamps at duration, so after finishing the envelope holds
        /// at curve(1) until triggered again.
        /// </summary>
        public void Update(float dt)
        {
            if (isActive == false)
            {
                return;
            }

            timeElapsed += dt;

            if (timeElapsed > duration)
            {
                timeElapsed = duration;
                isActive = false;
            }
        }

        // 0..1
        public float GetValue()
        {
            // Before any trigger, elapsed time is 0, so this returns curve(0). With a duration of
            // 2, after 0.5 s it evaluates the curve at 0.25.
            return curve.Evaluate(timeElapsed / duration);
        }

        // 0..1
        public float GetProgress01()
        {
            return timeElapsed / duration;
        }
    }

    public Envelope envelope;

    public UniverseEvent triggerEvent;


    void OnEnable()
    {
        // The handler is attached only when an event is assigned, matched by removal in OnDisable.
        if ( triggerEvent != null )
            triggerEvent.TryAddHandler(Handle);
    }

    void OnDisable()
    {
        if ( triggerEvent != null )
            triggerEvent.RemoveHandler(Handle);
    }

    public void Trigger()
    {
        envelope.Trigger();
    }

    void Update()
    {
        float dt = Time.deltaTime; 

        envelope.Update(dt);
    }

    public void Handle(UnityEngine.Object source, UnityEngine.Object evtId)
    {
        envelope.Trigger();
    }
}
