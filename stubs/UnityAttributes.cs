// Stand-in for Unity's inspector attributes, Assertions, Profiling and AOT marker (UnityEngine and its
// sub-namespaces). The attributes only mark members; the editor that reads them isn't rebuilt.
using System;

namespace UnityEngine
{
    public class RangeAttribute : Attribute
    {
        public RangeAttribute (float min, float max)
        {
        }
    }

    public class HeaderAttribute : Attribute
    {
        public HeaderAttribute (string header)
        {
        }
    }

    public class SerializeField : Attribute
    {
    }

    public class HideInInspector : Attribute
    {
    }

    public class RequireComponent : Attribute
    {
        public RequireComponent (Type requiredComponent)
        {
        }
    }
}

namespace UnityEngine.Serialization
{
    public class FormerlySerializedAsAttribute : Attribute
    {
        public FormerlySerializedAsAttribute (string oldName)
        {
        }
    }
}

namespace UnityEngine.Assertions
{
    public static class Assert
    {
        public static void IsTrue (bool condition, string message)
        {
            if (!condition)
                Debug.unityLogger.Log (LogType.Assert, message);
        }
    }
}

namespace UnityEngine.Profiling
{
    /// <summary>Unity's profiler; the project imports its namespace and calls nothing in it.</summary>
    public static class Profiler
    {
    }
}

namespace AOT
{
    public class MonoPInvokeCallbackAttribute : Attribute
    {
        public MonoPInvokeCallbackAttribute (Type type)
        {
        }
    }
}
