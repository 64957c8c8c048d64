// Stand-in for FMOD's Unity integration (namespace FMODUnity). Its RuntimeManager shares the game's engine:
// StudioSystem is the Studio system the game created last.
using System;
using FMOD;
using FMOD.Studio;
using UnityEngine;

namespace FMODUnity
{
    public static class RuntimeUtils
    {
        public static ATTRIBUTES_3D To3DAttributes (GameObject go)
        {
            VECTOR ToVector (Vector3 v) => new VECTOR { x = v.x, y = v.y, z = v.z };
            var t = go.transform;
            return new ATTRIBUTES_3D
            {
                position = ToVector (t.position),
                forward = ToVector (t.rotation * Vector3.forward),
                up = ToVector (t.rotation * Vector3.up),
            };
        }
    }

    public static class RuntimeManager
    {
        public static FMOD.Studio.System StudioSystem => new FMOD.Studio.System { o = StudioObj.last };

        public static EventDescription GetEventDescription (string path)
        {
            if (StudioSystem.lookupID (path, out GUID guid) != RESULT.OK)
                throw new EventNotFoundException (path);
            StudioSystem.getEventByID (guid, out EventDescription description);
            return description;
        }
    }

    public struct EventReference
    {
        public GUID Guid;

        public override string ToString () => Guid.ToString ();
    }

    public class EventRefAttribute : Attribute
    {
    }

    public class EventNotFoundException : Exception
    {
        public EventNotFoundException (string path) : base ("FMOD event not found: " + path)
        {
        }
    }
}
