using System.Collections.Generic;

/// <summary>
/// An event that components listen to; Raise calls each handler with the source and this event.
/// </summary>
public class UniverseEvent : UnityEngine.Object
{
    public delegate void Handler (UnityEngine.Object source, UnityEngine.Object evtId);

    readonly List<Handler> handlers = new List<Handler> ();


    /// <summary>
    /// False when the handler is already added.
    /// </summary>
    public bool TryAddHandler (Handler handler)
    {
        if (handlers.Contains (handler))
            return false;
        handlers.Add (handler);
        return true;
    }


    public void RemoveHandler (Handler handler)
    {
        handlers.Remove (handler);
    }


    public void Raise (UnityEngine.Object source)
    {
        foreach (Handler handler in handlers.ToArray ())
            handler (source, this);
    }
}
