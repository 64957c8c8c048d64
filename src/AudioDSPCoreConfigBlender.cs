using System;
using UnityEngine;

/// <summary>
/// Blends pooled configs of the same DSP type by distance, with the default config filling whatever
/// weight the others leave.
/// </summary>
public class AudioDSPCoreConfigBlender : UniverseBehaviour, IAudioDSPCoreConfigComponent
{
    public AudioDSPCoreConfig defaultConfig;

    AudioDSPCore.Config blendedConfig;
    AudioDSPCoreConfig[] configs;
    int configCount;
    float[] weights;


    [RangeAttribute(1f, 10f)]
    public float easing = 5f;

    public bool usePlayerPos = true;

    DebugInfo debug;
    struct DebugInfo
    {
        public float scale;
        public float[] dist;
    }

    void Start()
    {
        CacheAllConfigs();
    }

    void Update()
    {
        Vector3 pos;
        if (usePlayerPos)
        {
            Debug.LogError("Galdetra: fix this");
            pos = new Vector3(0,0,0);
        }
        else
        {
            pos = transform.position;
        }
        
        // Starts from the default each frame so blending does not build up across frames.
        blendedConfig.CopyFrom(defaultConfig.config);

        // compute weight and return normalized blend weights (i.e., larger weights near the player)

        float weightSum = 0f;

        // exclude default for loop
        for (int i=0; i<configCount-1; ++i)
        {
            var cfg = configs[i];
            var cfgPos = cfg.transform.position;
            var dist = Vector3.Distance(pos, cfgPos);

            // closer to 0 the farther away, closer to 1 when closer
            var weight = 1f - Mathf.Clamp01(Mathf.InverseLerp(cfg.minDistance, cfg.maxDistance, dist));

            weights[i] = weight;

            weightSum += weight;
            
            debug.dist[i] = dist;
        }

        // max dist weight so that it's 1 when player is 
        // outside of all other configs' max dist
        var maxDistWeight = Mathf.Clamp01(1f - weightSum);
        weights[configCount-1] = maxDistWeight;
        

        // accumulate norm factor
        weightSum += maxDistWeight;

        // prevent div by 0
        var normFactor = 1f / weightSum;

        // blend using normalized weights
        for (int i=0; i<configCount; ++i)
        {
            var normalizedWeight = weights[i] * normFactor;

            blendedConfig.BlendWith(configs[i].config, normalizedWeight, easing);
        }

        debug.scale = normFactor;
    }

    public AudioDSPCore.Config GetConfig()
    {
        return blendedConfig;
    }

    [Button]
    void CacheAllConfigs()
    {
        // The pool is read only here, in Start or by button, so configs enabled later are not
        // included until this runs again.
        var poolConfigs = AudioDSPCoreConfig.GetAllConfigs();
        int poolSize = poolConfigs.count;

        configs = new AudioDSPCoreConfig[poolSize + 1];

        // skip ourself (+1 for default config on end)
        var configsCount = 0;
        for (int i=0; i<poolSize; ++i)
        {
            var config = poolConfigs.Get(i);

            // filter for same dsp type, remove default 
            // config if present
            if (config.config.dspType == defaultConfig.config.dspType && config != defaultConfig)
            {
                configs[configsCount++] = config;
            }
        }
        // put default last
        configs[configsCount++] = defaultConfig;
        configCount = configsCount;

        weights = new float[configCount];

        // remember copy is special (!)
        blendedConfig = new AudioDSPCore.Config();
        blendedConfig.CopyFrom(defaultConfig.config);

        debug = new DebugInfo();
        debug.dist = new float[configCount];
        debug.dist[configCount-1] = -1f;
    }

    [RuntimeInfo]
    string RuntimeDebugInfo()
    {
        string dbg = "Weights:";
        for (int i=0; i<configCount; ++i)
        {
            dbg += String.Format("\n {0,-24}: dist {1,8:N1} weight {2,6:N2} scaled: {3,6:N2}", configs[i].name, debug.dist[i], weights[i], weights[i]*debug.scale);
        }
        return dbg;
    }


}
