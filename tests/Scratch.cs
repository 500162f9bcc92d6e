using System;
using System.Diagnostics;
using System.IO;

// A scratch folder for one test, and FAT16 images made in it with Debian's dosfstools and mtools.
sealed class Scratch : IDisposable
{
    internal static readonly string Note = string.Concat(System.Linq.Enumerable.Repeat("hello deleted world\n", 50));
    internal readonly string Folder = Path.Combine(Path.GetTempPath(), "program-tests-" + Guid.NewGuid().ToString("N"));

    internal Scratch() { Directory.CreateDirectory(Folder); }

    internal string this[string name] { get { return Path.Combine(Folder, name); } }

    // A 4 MiB FAT16 volume with 512-byte clusters whose root held NOTE.TXT (1000 bytes, clusters
    // 2 and 3), now deleted.
    internal string FatVolume()
    {
        File.WriteAllText(this["NOTE.TXT"], Note);
        Run("mkfs.fat", "-F 16 -s 1 -C \"" + this["fat.img"] + "\" 4096");
        Run("mcopy", "-i \"" + this["fat.img"] + "\" \"" + this["NOTE.TXT"] + "\" ::NOTE.TXT");
        Run("mdel", "-i \"" + this["fat.img"] + "\" ::NOTE.TXT");
        return this["fat.img"];
    }

    // The volume above behind a master boot record whose one FAT16 partition starts at sector 2048.
    internal string PartitionedDisk()
    {
        byte[] volume = File.ReadAllBytes(FatVolume()), disk = new byte[2048 * 512 + volume.Length];
        disk[450] = 0x06;
        BitConverter.GetBytes(2048).CopyTo(disk, 454);
        BitConverter.GetBytes(volume.Length / 512).CopyTo(disk, 458);
        disk[510] = 0x55; disk[511] = 0xAA;
        volume.CopyTo(disk, 2048 * 512);
        File.WriteAllBytes(this["disk.img"], disk);
        return this["disk.img"];
    }

    internal static void Run(string file, string arguments)
    {
        using (Process process = Process.Start(new ProcessStartInfo(file, arguments) { UseShellExecute = false }))
        {
            process.WaitForExit();
            if (process.ExitCode != 0) throw new InvalidOperationException(file + " " + arguments + " exited with code " + process.ExitCode);
        }
    }

    public void Dispose() { Directory.Delete(Folder, true); }
}
