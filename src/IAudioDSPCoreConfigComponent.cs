/*
 * Lets a component supply an AudioDSPCore.Config through one getter.
 */
using UnityEngine;

interface IAudioDSPCoreConfigComponent
{
    AudioDSPCore.Config GetConfig();
}
