using System;

/// <summary>
/// Marks a method whose text the inspector shows.
/// </summary>
public class EditorInfoAttribute : Attribute
{
}
