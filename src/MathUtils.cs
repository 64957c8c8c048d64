using System;

public static class MathUtils
{
    /// <summary>
    /// a at t = 0, b at t = 1.
    /// </summary>
    public static float Lerp (float t, float a, float b)
    {
        return a + (b - a) * t;
    }


    /// <summary>
    /// S-curve on 0..1, x^e / (x^e + (1-x)^e): linear at easing 1, steeper in the middle above it.
    /// </summary>
    public static float EaseInOut01 (float x, float easing)
    {
        float rising = (float)Math.Pow (x, easing);
        float falling = (float)Math.Pow (1f - x, easing);
        return rising / (rising + falling);
    }
}
