using UnityEngine;

/// <summary>
/// Base of the project's components.
/// </summary>
public class UniverseBehaviour : MonoBehaviour
{
}
