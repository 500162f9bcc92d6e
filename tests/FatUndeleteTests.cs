/*
 * Exercises FatUndelete.Scan on FAT images that Scratch builds: named recovery of the deleted root
 * file, refusal of clusters the FAT marks as used again, and refusal of volumes that are not FAT16
 * or FAT32. Each test gets a fresh Scratch, which Dispose removes afterwards.
 */
using System;
using System.IO;
using System.Text;
using Xunit;

public sealed class FatUndeleteTests : IDisposable
{
    readonly Scratch scratch = new Scratch();

    public void Dispose() { scratch.Dispose(); }

    [Fact]
    public void NamedRecoveryWritesTheDeletedRootFileUnderItsEntryOffset()
    {
        string image = scratch.FatVolume(), job = scratch["job"];
        FatUndelete.Scan(image, job, () => false);

        string[] found = Directory.GetFiles(Path.Combine(job, "files.1"));
        Assert.Single(found);
        string name = Path.GetFileName(found[0]);
        // The deleted entry has lost its first name byte to the 0xE5 marker, so the recovered name
        // starts with "_" in place of that letter.
        Assert.EndsWith("-_OTE.TXT", name);
        Assert.Equal(Scratch.Note, File.ReadAllText(found[0]));
        // The prefix is where the deleted entry stands in the image.
        byte[] bytes = File.ReadAllBytes(image);
        // The name part before '-' is a hex byte offset into the image; the byte there must be
        // 0xE5, followed by the ten name bytes the entry still keeps.
        int entry = Convert.ToInt32(name.Substring(0, name.IndexOf('-')), 16);
        Assert.Equal(0xE5, bytes[entry]);
        Assert.Equal("OTE    TXT", Encoding.ASCII.GetString(bytes, entry + 1, 10));
    }

    [Fact]
    public void ClustersInUseAgainAreNotRecovered()
    {
        string image = scratch.FatVolume();
        byte[] bytes = File.ReadAllBytes(image);
        // Marks cluster 3, the second of the deleted file, as used in the first FAT.
        int fat = BitConverter.ToUInt16(bytes, 14) * 512;
        // FAT16 entries are two bytes wide, so cluster 3 sits at bytes 6 and 7; 0xFFFF marks it as
        // end of chain, that is, in use.
        bytes[fat + 6] = bytes[fat + 7] = 0xFF;
        File.WriteAllBytes(image, bytes);

        FatUndelete.Scan(image, scratch["job"], () => false);
        Assert.Empty(Directory.GetFiles(Path.Combine(scratch["job"], "files.1")));
    }

    [Fact]
    public void ImagesThatAreNotFat16Or32AreRefused()
    {
        // One MiB of zeros has no boot sector geometry at all.
        File.WriteAllBytes(scratch["zeros.img"], new byte[1 << 20]);
        Assert.Throws<InvalidDataException>(() => FatUndelete.Scan(scratch["zeros.img"], scratch["job"], () => false));
        // Too few clusters make FAT12, which named recovery does not read.
        Scratch.Run("mkfs.fat", "-F 12 -C \"" + scratch["fat12.img"] + "\" 1024");
        Exception error = Assert.Throws<InvalidDataException>(() => FatUndelete.Scan(scratch["fat12.img"], scratch["job"], () => false));
        Assert.Equal("Unsupported or damaged FAT volume geometry.", error.Message);
    }
}
