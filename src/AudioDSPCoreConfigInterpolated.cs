using UnityEngine;

/// <summary>
/// Hands out a Config interpolated between configA and configB, taking the factor from the
/// inspector slider or, when useEnvelope is set, from the envelope's current value.
/// </summary>
public class AudioDSPCoreConfigInterpolated : MonoBehaviour, IAudioDSPCoreConfigComponent
{
    public AudioDSPCoreConfig configA;
    public AudioDSPCoreConfig configB;

    public bool useEnvelope;
    public AudioEnvelope lerpEnvelope;
    [Range(0,1)]
    public float lerp;

    private AudioDSPCore.Config configInterpolated = new AudioDSPCore.Config();

    public AudioDSPCore.Config GetConfig()
    {
        if (useEnvelope)
        {
            lerp = lerpEnvelope.envelope.GetValue();
        }

        // Copies A's type into the result so that Lerp's type check passes when B matches A. The
        // same instance is refilled and returned on every call.
        configInterpolated.dspType = configA.config.dspType;

        AudioDSPCore.Lerp(lerp, configA.config, configB.config, configInterpolated);

        return configInterpolated;
    }
}
