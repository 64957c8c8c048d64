/// <summary>
/// Median of the current and two previous inputs; both history values start at 0.
/// </summary>
public class FilterMedian3
{
    private float x2;
    private float x1;


    public float Process (float x)
    {
        float y = x;
        // Ties count as between, so two equal inputs are the median whatever the third.
        if (x1 >= x && x >= x2 || x2 >= x && x >= x1)
            y = x;
        else if (x >= x1 && x1 >= x2 || x2 >= x1 && x1 >= x)
            y = x1;
        else if (x > x2 && x2 > x1 || x1 > x2 && x2 > x)
            y = x2;
        x2 = x1;
        x1 = x;
        return y;
    }
}
