/*
 * Holds references in a list sized once at construction. Add returns false rather than growing
 * past the capacity, and Remove and Get work by item and by index. Sort_SLOW reorders the list in
 * place, which changes the index that Get uses for each item.
 */
using System.Collections.Generic;

/// <summary>
/// A list of references preallocated to its capacity; Add refuses past the capacity.
/// </summary>
public class ReferencePool<T> where T : class
{
    readonly List<T> items;
    readonly int capacity;


    public ReferencePool (int capacity, bool poolHasOwnerObjects)
    {
        this.capacity = capacity;
        items = new List<T> (capacity);
    }


    public int count
    {
        get { return items.Count; }
    }


    public bool Add (T item)
    {
        if (items.Count >= capacity)
            return false;
        items.Add (item);
        return true;
    }


    public bool Remove (T item)
    {
        return items.Remove (item);
    }


    public T Get (int index)
    {
        return items[index];
    }


    public void Sort_SLOW (IComparer<T> comparer)
    {
        items.Sort (comparer);
    }
}
