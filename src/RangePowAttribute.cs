using System;

/// <summary>
/// A slider from min to max for the inspector, spread by the power so that small values get more room.
/// </summary>
public class RangePowAttribute : Attribute
{
    public readonly float min, max, power;


    public RangePowAttribute (float min, float max, float power)
    {
        this.min = min;
        this.max = max;
        this.power = power;
    }
}
