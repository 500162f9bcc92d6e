/*
 * Drives Recovery.RecoverRecords and Recovery.Scan on Scratch images: a deleted file restored
 * under Recovered, a separate folder for each partition, an IOException when no volume reads, Scan
 * running the FAT pass and then carving, and deleted-space mode refusing a partitioned image.
 */
using System;
using System.IO;
using Xunit;

// Runs the engines as the program does: the vendor/ stand-ins beside Program.exe hand on to
// Debian's sleuthkit and testdisk.
public sealed class RecoveryTests : IDisposable
{
    readonly Scratch scratch = new Scratch();
    readonly RunLog log = new RunLog();

    /// <summary>
    /// The log is disposed before the scratch area is removed.
    /// </summary>
    public void Dispose() { log.Dispose(); scratch.Dispose(); }

    [Fact]
    public void RecordRecoveryRestoresTheDeletedFileUnderRecovered()
    {
        Recovery.RecoverRecords(scratch.FatVolume(), scratch["job"], () => false, log);
        Assert.Equal(Scratch.Note, File.ReadAllText(Path.Combine(scratch["job"], "Recovered", "_OTE.TXT")));
    }

    [Fact]
    public void RecordRecoveryGivesEachPartitionItsOwnFolder()
    {
        Recovery.RecoverRecords(scratch.PartitionedDisk(), scratch["job"], () => false, log);
        Assert.Equal(Scratch.Note, File.ReadAllText(Path.Combine(scratch["job"], "Recovered", "Volume-2048", "_OTE.TXT")));
    }

    [Fact]
    public void RecordRecoveryFailsWhenNoVolumeCanBeRead()
    {
        File.WriteAllBytes(scratch["zeros.img"], new byte[1 << 20]);
        IOException error = Assert.Throws<IOException>(() => Recovery.RecoverRecords(scratch["zeros.img"], scratch["job"], () => false, log));
        // The failure message ends by pointing the user to Deep scan.
        Assert.EndsWith("Try Deep scan to search for file contents.", error.Message);
    }

    [Fact]
    public void WholeImageScanRunsTheFatPassThenCarves()
    {
        // With false as the third argument the whole image is scanned, so the FAT pass output
        // appears in files.1 as with FatUndelete.Scan.
        Recovery.Scan(scratch.FatVolume(), scratch["job"], false, () => false, log);
        Assert.Single(Directory.GetFiles(Path.Combine(scratch["job"], "files.1"), "*-_OTE.TXT"));
        // A report.xml anywhere under the job folder shows that the carving pass ran too.
        Assert.NotEmpty(Directory.GetFiles(scratch["job"], "report.xml", SearchOption.AllDirectories));
    }

    [Fact]
    public void DeletedSpaceModeRefusesAnImageThatIsNotOneVolume()
    {
        Assert.Throws<InvalidDataException>(() => Recovery.Scan(scratch.PartitionedDisk(), scratch["job"], true, () => false, log));
        // The refusal comes before anything is written, so the job folder is never created.
        Assert.False(Directory.Exists(scratch["job"]));
    }
}
