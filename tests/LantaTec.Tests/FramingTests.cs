/*
 * Feed appends ASCII bytes to EldaDex's shared pending buffer, and Next extracts one complete
 * frame ending in 0x04, or null.
 */
using System.Text;
using lantatec_ios.ServiceClasses;
using Xunit;

namespace LantaTec.Tests;

public class FramingTests
{
    static string Next() { var m = EldaDex.extractMessage(); return m == null ? null : Encoding.ASCII.GetString(m); }

    static void Feed(string s) { var b = Encoding.ASCII.GetBytes(s); EldaDex.enqueueNewBytesOnPendingBuffer(b, b.Length); }

    [Fact]
    public void ReceivedBytesSplitIntoFramesEndingWith0x04_EvenAcrossReads()
    {
        // The buffer is static, so leftovers are drained first.
        while (Next() != null) { }
        Feed("$A\x04$B");
        Assert.Equal("$A\x04", Next());
        Assert.Null(Next());
        // The leading C completes the $B frame split across two reads.
        Feed("C\x04$D\x04");
        Assert.Equal("$BC\x04", Next());
        Assert.Equal("$D\x04", Next());
        Assert.Null(Next());
    }
}
