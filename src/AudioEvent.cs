using System;
using FMOD.Studio;


// Structure used to reference Event Descriptions in a serializable manner.  Unlike an EventReference which stores
// the paths of events, this class stores the GUIDs of events.  Once loaded the description can then be passed to
// EventInstance, at which point there is no difference to the user between using one created from an EventReference
// or one created from an AudioEventReference.
// The whole point of storing the GUID is so if a designer renames or moves an event, the content that references it
// will continue to work.
[Serializable]
public class AudioEvent
{
    /// <summary>
    /// Flags can combine, though null and wrong length never occur together.
    /// </summary>
    [Flags]
    public enum GuidError {
        None = 0,
        SerializedGuidIsNull = 1 << 0,
        SerializedGuidLengthWrong = 1 << 1
    };

    [FMODUnity.EventRef]
    public string eventName = "";

    public byte[] serializedGuid;

    FMOD.GUID guid;

    string debugString;

    // this CTOR used in case where the
    // preview gui can't get its hands on a prefab...
    public AudioEvent(string eventName)
    {
        this.eventName = eventName;

        serializedGuid = null;
    }

    /// <summary>
    /// Fetches the event description by path and stores its GUID; the serialized bytes are left
    /// unchanged.
    /// </summary>
    public void SetEventName(string eventPath)
    {
        var eventDesc = AudioSystem.instance.GetEventDescription(eventPath);
        eventName = eventPath;

        eventDesc.getID(out guid);
    }

    public FMOD.GUID GetGuid()
    {
        return guid;
    }

    public bool IsGuidNull()
    {
        return guid.IsNull;
    }

    public string ToDebugString()
    {
        // Cached on first call, so later changes to eventName or guid do not show.
        if (debugString == null)
        {
            if (String.IsNullOrEmpty(eventName))
            {
                debugString = guid.ToString();
            }
            else
            {
                debugString = eventName;
            }
        }
        return debugString;
    }

    public string ToDebugStringLong()
    {
        return string.Format("'{0}' {1}", eventName, guid.ToString());
    }

    public GuidError CheckGuidError()
    {
        var result = GuidError.None;

        if (serializedGuid == null)
        {
            result |= GuidError.SerializedGuidIsNull;
        }
        // A GUID is 16 bytes; any other length is flagged.
        if (serializedGuid != null && serializedGuid.Length != 16)
        {
            result |= GuidError.SerializedGuidLengthWrong;
        }
        return result;
    }
}
