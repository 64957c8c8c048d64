using System;

/// <summary>
/// Marks an object field whose value must implement the given interface; the inspector checks it.
/// </summary>
public class RequireInterfaceAttribute : Attribute
{
    public readonly Type requiredType;


    public RequireInterfaceAttribute (Type requiredType)
    {
        this.requiredType = requiredType;
    }
}
