/*
 * Copies a value from an AudioEnvelope's envelope into a named FMOD parameter of an event
 * instance. Init must run first with the event description: it resolves the parameter and takes
 * the envelope. After that, UpdateParameters writes env.GetValue() on each call, and the
 * runtime-info members show the last written value as text and as a scrolling oscilloscope.
 */
using UnityEngine;
using FMOD.Studio;

public class AudioSetEnvelopeParameter : UniverseBehaviour
{
    public AudioEnvelope envelope;
    public string parameterName;

    AudioEnvelope.Envelope env;
    PARAMETER_DESCRIPTION desc;
    /// <summary>
    /// False when the name is not found on the description; UpdateParameters then does nothing.
    /// </summary>
    bool isParamValid;

    Circbuf<float> debugBuf;

    /// <summary>
    /// Remains -1 until the first successful write, which shows that no value has been sent yet.
    /// </summary>
    float debugLastValue = -1f;
    public void Init(EventDescription eventDescription)
    {
        if (eventDescription.getParameterDescriptionByName(parameterName, out desc) == FMOD.RESULT.OK) {
            isParamValid = true;
        } else {
            isParamValid = false;
        }
        // Taken even when the parameter is invalid, so the envelope is set regardless of the
        // lookup result.
        env = envelope.envelope;
    }

    public void UpdateParameters(EventInstance evtInstance)
    {
        if (isParamValid) {
            float v = env.GetValue();
            // The FMOD result goes to AudioSystem.CheckError together with this component.
            AudioSystem.CheckError(evtInstance.setParameterByID(desc.id, v), this);
            debugLastValue = v;
        }
    }

    [RuntimeInfo]
    string RuntimeInfo()
    {
        return string.Format("setting param {0} = {1}", desc.name, debugLastValue);
    }

    [RuntimeGUITexture(400, 100, "Parameter value")]
    void RenderMeterMedianFiltered(Color[] pixels)
    {
        if (debugBuf == null || debugBuf.capacity == 0) {
            // 392 samples, one per pixel column inside the 400-pixel texture's border.
            debugBuf = new Circbuf<float>(400 - 8); // 8 = 4px border * 2
            debugBuf.Fill(0f);
        }

        // No sample is pushed on frames with zero deltaTime, so the trace pauses instead of
        // repeating values.
        if (Time.deltaTime > 0f) {
            debugBuf.PushBackOverwrite(debugLastValue);
        }
       
        // Values are drawn in the range 0 to 1.
        AudioEditorUtils.RenderOscilloscopeToPixels(debugBuf, 0f, 1f, pixels, 400, 100);
    }
}
