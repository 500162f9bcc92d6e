/*
 * Checks that RunLog writes the lines logged before Attach at the start of the attached file, and
 * that Imaging.CheckExtents refuses a destination with an extent on the source disk or a reply
 * whose count overruns its buffer.
 */
using System;
using System.IO;
using Xunit;

public sealed class RulesTests : IDisposable
{
    readonly Scratch scratch = new Scratch();

    public void Dispose() { scratch.Dispose(); }

    [Fact]
    public void TheLogFileBeginsWithTheLinesWrittenBeforeItWasAttached()
    {
        using (RunLog log = new RunLog())
        {
            log.Write("Source: disk.img");
            log.Attach(scratch["field-recovery.log"]);
            // Engine lines are written as "engine stream: text".
            log.EngineLine("PhotoRec", "stderr", "read error");
        }
        string[] lines = File.ReadAllLines(scratch["field-recovery.log"]);
        // EndsWith is used because each line carries a prefix ahead of the text.
        Assert.EndsWith("Source: disk.img", lines[0]);
        Assert.EndsWith("PhotoRec stderr: read error", lines[lines.Length - 1]);
    }

    [Fact]
    public void ADestinationWithAnyExtentOnTheSourceDiskIsRefused()
    {
        // Two extents, on disks 3 and 1.
        byte[] extents = new byte[8 + 2 * 24];
        // Layout: a four-byte count at offset 0, then 24-byte entries from offset 8, each starting
        // with its disk number, so entry 0 is at 8 and entry 1 at 32.
        BitConverter.GetBytes(2).CopyTo(extents, 0);
        BitConverter.GetBytes(3).CopyTo(extents, 8);
        BitConverter.GetBytes(1).CopyTo(extents, 32);
        // Source disk 2 matches neither 3 nor 1 and passes; source disk 1 matches the second
        // entry.
        Imaging.CheckExtents(2, extents);
        Assert.Throws<IOException>(() => Imaging.CheckExtents(1, extents));
        // A count the reply cannot hold is refused too.
        BitConverter.GetBytes(3).CopyTo(extents, 0);
        Assert.Throws<IOException>(() => Imaging.CheckExtents(2, extents));
    }
}
