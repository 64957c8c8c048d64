using System;

/// <summary>
/// Marks a method that checks the component's settings; it returns a message, or null when all is well.
/// </summary>
public class EditorValidateAttribute : Attribute
{
}
