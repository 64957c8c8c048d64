using System;

/// <summary>
/// Marks a method whose text the inspector shows while the game runs.
/// </summary>
public class RuntimeInfoAttribute : Attribute
{
}
