/*
 * Holds one serialized DSP Config and, while enabled, registers itself in a static pool created
 * with capacity maxConfigs. GetAllConfigs exposes that pool so the blender can collect every
 * active config. The min and max distances are read by that blender to weight each config.
 */
using System.Collections.Generic;
using UnityEngine;

public class AudioDSPCoreConfig : UniverseBehaviour, IAudioDSPCoreConfigComponent
{
    public const int maxConfigs = 16;
    static ReferencePool<AudioDSPCoreConfig> allConfigs = new ReferencePool<AudioDSPCoreConfig>(maxConfigs, poolHasOwnerObjects:false);

    [SerializeField, HideInInspector]
    public AudioDSPCore.Config config;

    public float maxDistance = 50f;
    public float minDistance = 30f;

    void OnEnable()
    {
        allConfigs.Add(this);
    }

    private void OnDisable()
    {
        allConfigs.Remove(this);
    }

    public AudioDSPCore.Config GetConfig()
    {
        return config;
    }

    // used by blender to build a list
    public static ReferencePool<AudioDSPCoreConfig> GetAllConfigs()
    {
        return allConfigs;
    }
}
