using System;

/// <summary>
/// Marks a method that the inspector shows as a button.
/// </summary>
public class ButtonAttribute : Attribute
{
}
