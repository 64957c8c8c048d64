using System;
using System.Collections.Generic;

/// <summary>
/// The names of an enum's values by number, read once per enum type.
/// </summary>
public static class EnumNames<T> where T : struct, Enum
{
    static readonly Dictionary<int, string> names = new Dictionary<int, string> ();


    static EnumNames ()
    {
        foreach (T value in Enum.GetValues (typeof (T)))
            names[Convert.ToInt32 (value)] = value.ToString ();
    }


    public static string GetName (int value)
    {
        string name;
        return names.TryGetValue (value, out name) ? name : value.ToString ();
    }
}
