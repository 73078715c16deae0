/*
 * Round-trips PCM through Wav.Write and Wav.Read, checking that Read skips unknown chunks and
 * refuses formats other than the one Write produces. DesktopMotionTests checks reading the desktop
 * animation setting from KDE and GNOME text.
 */
using System.Buffers.Binary;
using ObreZa.Core;
using ObreZa.Core.Animation;

namespace ObreZa.Tests;

public class WavTests
{
    [Fact]
    public void WritesAFileThatReadsBackPastOtherChunks()
    {
        byte[] pcm = [1, 2, 3, 4, 5, 6];
        var file = Wav.Write(pcm);
        Assert.Equal(pcm, Wav.Read(file));
        // An odd-sized LIST chunk (padded to even) between fmt and data is skipped.
        byte[] list = [.. "LIST"u8, 3, 0, 0, 0, 9, 9, 9, 0];
        // The first 36 bytes are the RIFF and fmt headers, so the LIST chunk lands between fmt and
        // data; its size 3 is padded with one zero byte.
        Assert.Equal(pcm, Wav.Read([.. file[..36], .. list, .. file[36..]]));
    }

    [Fact]
    public void RefusesOtherFormatsSayingWhatItFound()
    {
        var file = Wav.Write([0, 0]);
        // Offsets 22 and 24 hold the channel count and sample rate; changing them to 2 and 48000
        // must fail, with both values in the message.
        BinaryPrimitives.WriteUInt16LittleEndian(file.AsSpan(22), 2);
        BinaryPrimitives.WriteUInt32LittleEndian(file.AsSpan(24), 48000);
        var e = Assert.Throws<InvalidDataException>(() => Wav.Read(file));
        Assert.Contains("48000 Hz, 2 channel", e.Message);
        Assert.Throws<InvalidDataException>(() => Wav.Read("ID3 not a wave"u8.ToArray()));
    }
}

public class DesktopMotionTests
{
    [Fact]
    public void ReadsKdeAndGnomeAnimationSettings()
    {
        // True only for factor 0 under [KDE]; a nonzero factor gives false, and a key outside
        // [KDE] or no text at all gives null.
        Assert.True(DesktopMotion.OffInKdeGlobals("[General]\nName=x\n[KDE]\nAnimationDurationFactor=0\n"));
        Assert.False(DesktopMotion.OffInKdeGlobals("[KDE]\nAnimationDurationFactor=0.5\n"));
        Assert.Null(DesktopMotion.OffInKdeGlobals("[Other]\nAnimationDurationFactor=0\n[KDE]\nLookAndFeelPackage=x\n"));
        Assert.Null(DesktopMotion.OffInKdeGlobals(null));
        // Output "false" means animations are off, so it gives true; output that is neither value
        // gives null.
        Assert.True(DesktopMotion.OffInGSettings("false\n"));
        Assert.False(DesktopMotion.OffInGSettings("true"));
        Assert.Null(DesktopMotion.OffInGSettings("No such key"));
    }
}
