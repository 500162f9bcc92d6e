/*
 * Copies a whole physical disk into an image file through Win32 calls and refuses any destination
 * on that same disk. Copy first runs CheckDestination, which requires a drive-letter path with no
 * reparse point above it and queries which disks the volume spans. CheckExtents rejects the copy
 * if the source disk number appears among them. Copy then reads the source length, checks free
 * space and streams 1 MiB blocks into a uniquely named .partial file while polling for
 * cancellation and reporting percent. Finally it flushes the file to disk and renames it.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;

internal static class Imaging {
    [DllImport("kernel32.dll", SetLastError=true, CharSet=CharSet.Unicode)]
    private static extern SafeFileHandle CreateFile(string name, uint access, uint share, IntPtr security, uint disposition, uint flags, IntPtr template);
    [DllImport("kernel32.dll", SetLastError=true)]
    private static extern bool DeviceIoControl(SafeFileHandle disk, uint code, IntPtr input, int inputSize, byte[] output, int capacity, out int count, IntPtr overlapped);
    /// <summary>
    /// Sends a device control with no input, throws the last Win32 error on failure, requires at
    /// least minimum reply bytes and trims the buffer to the returned length.
    /// </summary>
    private static byte[] Query(SafeFileHandle handle, uint code, int capacity, int minimum) {
        byte[] output = new byte[capacity]; int count;
        if (!DeviceIoControl(handle, code, IntPtr.Zero, 0, output, capacity, out count, IntPtr.Zero)) throw new Win32Exception(Marshal.GetLastWin32Error());
        if (count < minimum) throw new IOException("Incomplete disk information."); Array.Resize(ref output, count); return output;
    }
    /// <summary>
    /// The caller owns the returned handle and disposes it with using.
    /// </summary>
    private static SafeFileHandle Open(string path, uint access) {
        SafeFileHandle handle = CreateFile(path, access, 3, IntPtr.Zero, 3, 0, IntPtr.Zero); if (handle.IsInvalid) throw new Win32Exception(Marshal.GetLastWin32Error()); return handle;
    }
    internal static void CheckDestination(int disk, string path) {
        // The root must have the form "C:\", so UNC paths are rejected.
        string fullPath = Path.GetFullPath(path), root = Path.GetPathRoot(fullPath); if (root.Length != 3 || root[1] != ':') throw new IOException("Choose a local drive with a drive letter.");
        for (DirectoryInfo folder = new DirectoryInfo(Path.GetDirectoryName(fullPath)); folder != null; folder = folder.Parent) if ((folder.Attributes & FileAttributes.ReparsePoint) != 0) throw new IOException("Choose a destination outside linked or mounted folders.");
        // Zero access is enough for the volume query, and its reply is capped at 64 KiB.
        using (SafeFileHandle volume = Open(@"\\.\" + root.Substring(0, 2), 0)) CheckExtents(disk, Query(volume, 0x00560000, 65536, 32));
    }
    internal static void CheckExtents(int disk, byte[] info) {
        if (info.Length < 32) throw new IOException("Cannot identify the destination disk.");
        // The reply holds a count at offset 0 and 24-byte records from offset 8, each starting
        // with a disk number. The bound keeps every record inside the buffer: a 65536-byte reply
        // allows up to 2730.
        int count = BitConverter.ToInt32(info, 0); if (count < 1 || count > (info.Length - 8) / 24) throw new IOException("Cannot identify the destination disk.");
        for (int i = 0; i < count; i++) if (BitConverter.ToInt32(info, 8 + 24 * i) == disk) throw new IOException("Choose a destination on a different physical disk. Another partition of the source disk is also unsafe.");
    }
    internal static void Copy(int disk, string path, Func<bool> cancelled, Action<int> progress) {
        // The GUID suffix keeps the temporary name distinct from other files, and CreateNew still
        // refuses an existing one.
        CheckDestination(disk, path); string partial = path + "." + Guid.NewGuid().ToString("N") + ".partial";
        using (SafeFileHandle source = Open(@"\\.\PhysicalDrive" + disk, 0x80000000)) {
            long size = BitConverter.ToInt64(Query(source, 0x0007405c, 8, 8), 0);
            if (size <= 0) throw new IOException("Cannot determine source size.");
            // The free-space check uses the target path's root, the same volume the .partial file
            // is written to.
            if (new DriveInfo(Path.GetPathRoot(path)).AvailableFreeSpace < size) throw new IOException("The destination needs space for the entire disk.");
            using (FileStream input = new FileStream(source, FileAccess.Read, 1048576, false), output = new FileStream(partial, FileMode.CreateNew, FileAccess.Write, FileShare.None)) {
                byte[] block = new byte[1048576]; long copied = 0;
                // Each read is capped at the bytes still due, so no more than the reported length
                // is copied. Progress is truncated: 3 GiB of 8 GiB reports 37.
                while (copied < size) { if (cancelled()) throw new OperationCanceledException(); int count = input.Read(block, 0, (int)Math.Min(block.Length, size - copied)); if (count == 0) throw new EndOfStreamException("Disk ended before its reported length."); output.Write(block, 0, count); copied += count; progress((int)(100d * copied / size)); }
                // Flush(true) pushes the data to the device before the rename.
                output.Flush(true);
            }
        }
        // The rename runs outside both using blocks, so both handles are already closed.
        File.Move(partial, path);
    }
}
