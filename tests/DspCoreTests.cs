using Xunit;

public class DspCoreTests
{
    [Fact]
    public void CommandBufferRecordsFollowTheHandshake ()
    {
        var cmdBuf = new DSPCoreCmdBuf ();
        cmdBuf.Reset (2);
        cmdBuf.EnqueueEvent (DSPCoreCmdBuf.EventType.NoteOn, 64, 1000L);
        cmdBuf.SetParameter (3, 0.5f, 2000L);
        cmdBuf.Finish ();
        byte[] bytes = cmdBuf.GetBuffer ();

        Assert.Equal ("Syltefar", System.Text.Encoding.ASCII.GetString (bytes, 0, 8));
        Assert.Equal (new byte[] { (byte)'N', 64, 0, 0 }, bytes[8..12]);
        Assert.Equal (1000L, System.BitConverter.ToInt64 (bytes, 16));
        Assert.Equal ((byte)'P', bytes[24]);
        Assert.Equal (0.5f, System.BitConverter.ToSingle (bytes, 28));
        Assert.Equal ((byte)'!', bytes[40]);
    }
}
