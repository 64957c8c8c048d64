using UnityEngine;

public static class GameObjectExtensions
{
    /// <summary>
    /// The first component of the object that implements T, or null.
    /// </summary>
    public static T GetComponentWithInterface<T> (this GameObject gameObject) where T : class
    {
        return gameObject.GetComponent<T> ();
    }
}
