/*
 * Holds a step-sequencer score: note offsets per step and how many steps are used. resizeScore
 * only grows the array; Array.Resize keeps existing values and fills new slots with 0, so the
 * array can be longer than scoreLength.
 */
using System;
using UnityEngine;

// simple sequencer score holder

public class AudioSequencerScore : UniverseBehaviour
{
    [HideInInspector]
    [SerializeField]
    public int[] notes = new int[]{0,12,5,7,0,10,2,15};

    /// <summary>
    /// Number of steps read from notes; it must not exceed notes.Length.
    /// </summary>
    [Range(1, 32)]
    public int scoreLength = 8;

    public void resizeScore(int length)
    {
        // A shorter length leaves the array as it is, so extra steps keep their old notes.
        if (notes.Length < length) {
            Array.Resize(ref notes, length);
        }
    }
}
