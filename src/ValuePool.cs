using System;

/// <summary>
/// A list of values in one array, which doubles when full.
/// </summary>
public class ValuePool<T> where T : struct
{
    T[] items;
    int itemCount;


    public ValuePool (int capacity)
    {
        items = new T[capacity];
    }


    public int count
    {
        get { return itemCount; }
    }


    public T this[int index]
    {
        get { return items[index]; }
    }


    public void Add (T item)
    {
        if (itemCount == items.Length)
            Array.Resize (ref items, Math.Max (1, items.Length * 2));
        items[itemCount++] = item;
    }


    public void Clear ()
    {
        itemCount = 0;
    }
}
