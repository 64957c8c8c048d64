/*
 * Holds a serialized array of envelopes; this class neither ticks nor triggers them.
 */
using UnityEngine;

public class AudioEnvelopeManager : MonoBehaviour
{
    public AudioEnvelope.Envelope[] envelopes;
}
