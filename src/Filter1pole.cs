/*
 * Implements a one-pole recursive filter, y = a*x + b*y1, whose previous output y1 persists across
 * calls and blocks until Clear zeroes it. The default a = 1, b = 0 passes input through.
 * SetSampleRate must come before the cutoff setters, which divide by Fs.
 */
using System;
using UnityEngine;


public class Filter1pole
{
    private float Fs;
    private float a = 1f;
    private float y1;
    private float b;
    private float PI2 = 2.0f * (float)Math.PI;


    public void SetSampleRate (float sampleRate)
    {
        Fs = sampleRate;
    }


    /// <summary>
    /// At a cutoff of Fs/4, cos is 0, so bb = 2 - sqrt(3) ≈ 0.268 and the filter becomes y = 0.732x
    /// + 0.268y1.
    /// </summary>
    public void SetCutoffLPF (float cutoff_hz)
    {
        float costh = (float)Math.Cos (PI2 * cutoff_hz / Fs);
        float bb = 2.0f - costh - (float)Math.Sqrt ((2.0f - costh) * (2.0f - costh) - 1.0f);
        this.a = 1.0f - bb;
        this.b = bb;
    }


    /// <summary>
    /// Mirrors the low-pass design with cos negated and both coefficients negated: at Fs/4, a ≈
    /// -0.732 and b ≈ -0.268.
    /// </summary>
    public void SetCutoffHPF (float cutoff_hz)
    {
        float costh = (float)Math.Cos (PI2 * cutoff_hz / Fs);
        float bb = 2.0f + costh - (float)Math.Sqrt ((2.0f + costh) * (2.0f + costh) - 1.0f);
        this.a = bb - 1.0f;
        this.b = -bb;
    }


    public void SetNeutral ()
    {
        this.a = 1.0f;
        this.b = 0.0f;
    }


    public float Process (float input)
    {
        y1 = a * input + b * y1;
        return y1;
    }


    public void ProcessMono (float[] samples, int sampleCount)
    {
        float localY1 = y1;
        for (int i = 0; i < sampleCount; i++)
        {
            float newY0 = samples[i];
            float newY1 = a * newY0 + b * localY1;
            samples[i] = newY1;
            localY1 = newY1;
        }
        y1 = localY1;
    }


    /// <summary>
    /// Filters one channel of interleaved data, such as offset 1 and stride 2 for the right channel
    /// of stereo; each channel needs its own instance because y1 is shared.
    /// </summary>
    public void ProcessMonoStride (float[] samples, int sampleCount, int offset, int stride)
    {
        float localY1 = y1;
        int idx = offset;
        for (int i = 0; i < sampleCount; i++)
        {
            float newY0 = samples[idx];
            float newY1 = a * newY0 + b * localY1;
            samples[idx] = newY1;
            idx += stride;
            localY1 = newY1;
        }
        y1 = localY1;
    }


    public void Clear ()
    {
        y1 = 0.0f;
    }
}
