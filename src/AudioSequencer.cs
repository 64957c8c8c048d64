using UnityEngine;

// Basic audio sequencer.
//
// The sequencing is based around sample timing values (dspTime), and not game time (Time.time);
// once the current dspTime comes within bufTime of nextSeqTime, the next sequence is sent
// over to the audio core for scheduled processing.

[RequireComponent(typeof(AudioDSPCore))]
public class AudioSequencer : UniverseBehaviour
{
    public AudioSequencerScore score;

    public const int restNote = 999;

    [Range(-127, 127)]
    public int baseNote = 40;
    // note duration in samples
    [Range(0, 48000)]
    public int noteDuration = 24000;   // 24000 == 500ms at 48000 Hz

    DSPCoreCmdBuf cmdBuf;
    AudioDSPCore dspCore;

    public const int bufTime = 24000;   // schedule sound X samples in advance (0.5s @ 48000Hz)

    long nextSeqTime;

    public bool play;

    void Awake()
    {
        dspCore = GetComponent<AudioDSPCore>();
        cmdBuf = new DSPCoreCmdBuf();
    }

    /// <summary>
    /// Schedules one full pass of the score at a time, up to bufTime samples ahead of the audio
    /// clock, so the loop stays gapless.
    /// </summary>
    void Update()
    {
        if (score != null) {
            long curTime = dspCore.dspTime_smp;
            // -1 means the core has no sample time yet, so nothing is scheduled.
            if (curTime != -1 && (curTime + bufTime) >= nextSeqTime) {
                // A pass never starts behind the clock, e.g. when the sequencer starts late.
                nextSeqTime = System.Math.Max(nextSeqTime, curTime);
                ScheduleEvents(nextSeqTime);
                // One pass lasts scoreLength times noteDuration samples, e.g. 8 notes of 24000
                // give 192000 samples, 4 s at 48000 Hz.
                nextSeqTime = nextSeqTime + score.scoreLength * noteDuration;
            }
        }
    }

    public void ScheduleEvents(long time_smp)
    {
        // Two commands per note, on and off, so the buffer holds the whole pass.
        cmdBuf.Reset(score.scoreLength*2);

        int nextTime = 0;
        for (int i = 0; i < score.scoreLength; i++) {
            int rawNote = score.notes[i];
            if (rawNote != restNote) {
                // The sum is cast to sbyte, so values outside -128..127 wrap.
                sbyte note = (sbyte)(baseNote + rawNote);
                cmdBuf.EnqueueEvent(DSPCoreCmdBuf.EventType.NoteOn, note, time_smp + nextTime*noteDuration);
                cmdBuf.EnqueueEvent(
                    DSPCoreCmdBuf.EventType.NoteOff, note,
                    time_smp + (nextTime*noteDuration + noteDuration/2) // set note-off halfway
                );
            }
            nextTime++;
        }

        cmdBuf.Finish();
        dspCore.SendCommands(cmdBuf);
    }

    public int GetSeqIdx()
    {
        return 0;
    }

    public string RuntimeInfo()
    {
        return string.Format("time = {0}\nnext seq time = {1}", dspCore.dspTime_smp, nextSeqTime);
    }
}
