// Preallocated circular buffer with several basic operations.
public class Circbuf <Value>
{
    /// <summary>
    /// front indexes the oldest element and size_ counts stored ones; capacity_ is the logical
    /// capacity used for wrap-around, which can be smaller than the array.
    /// </summary>
    Value[] buf;
    int front;
    int size_;
    int capacity_;
    int capacity_allocated;


    /// <summary>
    /// Leaves buf null and capacity zero, so Reallocate must run before any push; at capacity zero
    /// the modulo in the push methods divides by zero.
    /// </summary>
    public Circbuf ()
    {
        front = 0;
        size_ = 0;
        capacity_ = 0;
        capacity_allocated = 0;
    }


    public Circbuf (int capacity)
    {
        buf = new Value[capacity];
        front = 0;
        size_ = 0;
        capacity_ = capacity;
        capacity_allocated = capacity;
    }


    /// <summary>
    /// Discards all contents whenever the capacity changes; a new array is made only when the
    /// request exceeds capacity_allocated.
    /// </summary>
    public void Reallocate (int newCapacity)
    {
        if (newCapacity != capacity_)
        {
            if (capacity_allocated < newCapacity)
                buf = new Value[newCapacity];
            capacity_ = newCapacity;
            this.Clear ();
        }
    }


    public void Clear ()
    {
        front = 0;
        size_ = 0;
    }


    public void Fill (Value element)
    {
        front = 0;
        size_ = capacity_;
        for (int i=0; i<size_; i++)
            buf[i] = element;
    }


    public Value[] GetBuffer ()
    {
        return buf;
    }


    /// <summary>
    /// When full, the new element overwrites the oldest. With capacity 3 holding a,b,c and front 0,
    /// d goes into slot 0, size drops back to 3 and front moves to 1, giving b,c,d.
    /// </summary>
    public void PushBackOverwrite (Value element)
    {
        buf[(front + size_) % capacity_] = element;
        size_++;
        if (size_ > capacity_)
        {
            size_ = capacity_;
            front = (front+1) % capacity_;
        }
    }


    public bool TryPushBack (Value element)
    {
        if (size_ >= capacity_)
        {
            return false;
        }
        buf[(front + size_) % capacity_] = element;
        size_++;
        return true;
    }
    
    public Value GetFront ()
    {
        return buf[front];
    }


    public void Pop ()
    {
        if (size_ > 0)
        {
            front = (front + 1) % capacity_;
            size_--;
        }
    }


    /// <summary>
    /// Neither relative getter checks its index against size, so indexes past the stored count read
    /// old slots.
    /// </summary>
    public Value GetFrontRelative (int rel_idx)
    {
        int idx = (front + rel_idx) % capacity_;
        return buf[idx];
    }


    public Value GetBackRelative (int idx)
    {
        return buf[(front + (size_-idx)) % capacity_];
    }


    public bool isEmpty
    {
        get { return size_ == 0; }
    }


    public bool isFull
    {
        get { return size_ == capacity_; }
    }
    

    public int capacity
    {
        get { return capacity_; }
    }


    public int size
    {
        get { return size_; }
    }
}
