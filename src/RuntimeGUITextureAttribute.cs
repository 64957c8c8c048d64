using System;

/// <summary>
/// Marks a method that draws into a width by height pixel array, which the inspector shows as a texture while the game runs.
/// </summary>
public class RuntimeGUITextureAttribute : Attribute
{
    public readonly int width, height;
    public readonly string label;


    public RuntimeGUITextureAttribute (int width, int height, string label)
    {
        this.width = width;
        this.height = height;
        this.label = label;
    }
}
