/*
 * Computes a running median over the last N inputs. Each value overwrites the oldest slot of a
 * circular buffer, the contents are copied and sorted descending, and the middle element is
 * returned and kept as lastValue. EnsureSize must be called with a positive size before Process,
 * because the buffer starts at capacity zero.
 */
using UnityEngine;

public class FilterMedian
{
    Circbuf<float> buf = new Circbuf<float> (0);
    float lastValue = -1.0f;
    float[] bufSorted;

    public void EnsureSize (int size)
    {
        if (buf.capacity != size)
        {
            buf.Reallocate (size);
            bufSorted = new float[size];
        }
    }


    public float Process (float input)
    {
        buf.PushBackOverwrite (input);
        int size = buf.size;
        System.Array.Copy (buf.GetBuffer (), bufSorted, size);
        BubbleSortBuffer ();
        lastValue = bufSorted[size / 2];
        return lastValue;
    }


    public float GetLastValue ()
    {
        return lastValue;
    }


    // Should be ok for about 30-40 buffer size probably
    void BubbleSortBuffer()
    {
        // With five values sorted 9,7,5,3,1, Process picks index 2, the 5.
        System.Array.Copy (buf.GetBuffer (), bufSorted, buf.size);
        float t;
        for (int i = 0; i < bufSorted.Length - 1; i++)
            for (int j = i + 1; j < bufSorted.Length; j++)
                if (bufSorted[i] < bufSorted[j])
                {
                    t = bufSorted[i];
                    bufSorted[i] = bufSorted[j];
                    bufSorted[j] = t;
                }
    }
}
