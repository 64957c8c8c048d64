/*
 * Builds a byte command stream. Reset writes a fixed eight-byte ASCII header and sizes the array,
 * EnqueueEvent and SetParameter each append a 16-byte record, and Finish appends a '!' terminator
 * before GetBuffer hands out the backing array. Each record is an opcode byte ('N', 'X' or 'P'),
 * an id byte, two zero bytes, a 4-byte float and an 8-byte timestamp, copied in the host's native
 * byte order. Reset must come first, with cmdCount at least the number of records to be written.
 */
using System;

public class DSPCoreCmdBuf
{
    private int offset;
    private byte[] handshakeBytes;
    private byte[] cmdBuf = new byte [328];
    private float[] floatBuffer = new float[1];
    private long[] int64Buffer = new long[1];


    public DSPCoreCmdBuf ()
    {
        this.handshakeBytes = System.Text.Encoding.ASCII.GetBytes ("Syltefar");
    }


    public enum EventType
    {
        NoteOn, NoteOff,
    }


    /// <summary>
    /// For example, 20 commands need 8 + 320 + 1 = 329 bytes, one more than the initial 328, so the
    /// array grows; it never shrinks.
    /// </summary>
    public void Reset (int cmdCount)
    {
        int requiredSize = 8 + 16 * cmdCount + 1;
        if (requiredSize > cmdBuf.Length)
            Array.Resize (ref cmdBuf, requiredSize);

        Array.Copy (handshakeBytes, cmdBuf, 8);
        offset = 8;
    }


    /// <summary>
    /// Note records carry a zero float value, and pitch is stored as its two's-complement byte.
    /// </summary>
    public void EnqueueEvent (EventType evtType, sbyte pitch, long timestamp)
    {
        if (evtType == EventType.NoteOn) cmdBuf[offset++] = (byte)'N' ;
        else if (evtType == EventType.NoteOff) cmdBuf[offset++] = (byte)'X';

        cmdBuf[offset++] = (byte) pitch;

        cmdBuf[offset++] = 0;
        cmdBuf[offset++] = 0;

        floatBuffer[0] = 0;
        Buffer.BlockCopy (floatBuffer, 0, cmdBuf, offset, 4);
        offset += sizeof (float);

        int64Buffer[0] = timestamp;
        Buffer.BlockCopy (int64Buffer, 0, cmdBuf, offset, 8);
        offset += sizeof (long);
    }


    public void SetParameter (byte parameterID, float value, long timestamp)
    {
        cmdBuf[offset++] = (byte)'P';
        cmdBuf[offset++] = parameterID;

        cmdBuf[offset++] = 0;
        cmdBuf[offset++] = 0;

        floatBuffer[0] = value;
        Buffer.BlockCopy (floatBuffer, 0, cmdBuf, offset, 4);
        offset += sizeof (float);

        int64Buffer[0] = timestamp;
        Buffer.BlockCopy (int64Buffer, 0, cmdBuf, offset, 8);
        offset += sizeof (long);
    }


    public void Finish ()
    {
        cmdBuf[offset++] = (byte)'!';
    }


    public byte[] GetBuffer()
    {
        return cmdBuf;
    }
}
