/*
 * Registers this object as FMOD listener ListenerNumber, moves that listener to the object every
 * frame, and removes it when disabled.
 */
using UnityEngine;

public class AudioMicrophone : MonoBehaviour
{
    public int ListenerNumber;

    void Start()
    {
        if (AudioSystem.instance != null)
        {
            // If AudioSystem refuses the listener, the number is set to -1 and the component
            // disables itself, so Update stops running.
            if (!AudioSystem.instance.AddListener(ListenerNumber))
            {
                ListenerNumber = -1;
                enabled = false;
            }
            else
            {
                SetListenerLocation();
            }
        }
    }

    void OnDisable()
    {
        if (AudioSystem.instance != null)
        {
            AudioSystem.instance.RemoveListener(ListenerNumber);
        }
    }

    void Update()
    {
        SetListenerLocation();
    }

    private void SetListenerLocation()
    {
        if (AudioSystem.instance != null)
        {
            AudioSystem.instance.SetListenerLocation(ListenerNumber, gameObject);
        }
    }
}
