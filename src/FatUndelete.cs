/*
 * Recovers deleted files from a FAT16 or FAT32 volume image by reading its boot sector, walking
 * the root directory and copying each deleted entry's data into a job folder. Scan validates the
 * geometry, then builds one helper that maps a cluster number to its byte offset and another that
 * reads a cluster's FAT entry. Only root-level entries are examined. Each file's data is read as
 * one contiguous run from its first cluster, and only when every cluster in that run is marked
 * free. Outputs are written as .partial and renamed when complete, and the cancelled callback is
 * polled throughout.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

internal static class FatUndelete {
    private static ushort U16(byte[] bytes, int offset) { return BitConverter.ToUInt16(bytes, offset); }
    private static uint U32(byte[] bytes, int offset) { return BitConverter.ToUInt32(bytes, offset); }
    /// <summary>
    /// Stream.Read may return fewer bytes than asked for, so this loops. A zero return means the
    /// stream ended before the buffer was filled.
    /// </summary>
    private static void ReadAt(Stream input, long offset, byte[] bytes) {
        input.Position = offset;
        for (int total = 0; total < bytes.Length;) {
            int count = input.Read(bytes, total, bytes.Length - total);
            if (count == 0) throw new EndOfStreamException();
            total += count;
        }
    }
    internal static void Scan(string image, string job, Func<bool> cancelled) {
        using (FileStream input = new FileStream(image, FileMode.Open, FileAccess.Read, FileShare.Read)) {
            byte[] boot = new byte[512]; ReadAt(input, 0, boot);
            int sector = U16(boot, 11), sectorsPerCluster = boot[13], reserved = U16(boot, 14), fats = boot[16], rootEntries = U16(boot, 17);
            // The 16-bit sector count and FAT size are zero when the 32-bit fields at offsets 32
            // and 36 hold the values instead, as on FAT32.
            long total = U16(boot, 19), oneFat = U16(boot, 22); if (total == 0) total = U32(boot, 32); if (oneFat == 0) oneFat = U32(boot, 36);
            // Checks the 0x55 0xAA boot signature, that the sector size is a power of two from 512
            // to 4096, that the cluster size is a power of two, and that the image holds every
            // sector.
            if (boot[510] != 0x55 || boot[511] != 0xaa || sector < 512 || sector > 4096 || (sector & (sector - 1)) != 0 || sectorsPerCluster == 0 || (sectorsPerCluster & (sectorsPerCluster - 1)) != 0 || reserved < 1 || fats < 1 || oneFat == 0 || total * sector > input.Length) throw new InvalidDataException("Choose a FAT16 or FAT32 volume image for named recovery.");
            // Example: reserved 1, fats 2, oneFat 200, rootEntries 512, sector 512 gives rootStart
            // 401. The root takes (16384+511)/512 = 32 sectors, so dataStart is 433.
            long rootStart = reserved + fats * oneFat, dataStart = rootStart + (rootEntries * 32 + sector - 1) / sector, dataSectors = total - dataStart, clusters = dataSectors / sectorsPerCluster;
            // Following the FAT standard, the type depends only on the cluster count: 65525 or
            // more means FAT32 with 4-byte entries.
            bool fat32 = clusters >= 65525; int width = fat32 ? 4 : 2;
            // Rejects FAT12 (under 4085 clusters), counts beyond the 28-bit range, a FAT too small
            // for every cluster plus the two reserved entries, and a root entry count that does
            // not fit the type.
            if (clusters < 4085 || clusters > 0x0fffffff - 10 || (clusters + 2) * width > oneFat * sector || fat32 != (rootEntries == 0))
                throw new InvalidDataException("Unsupported or damaged FAT volume geometry.");
            long fatOffset = reserved * sector;
            // When bit 7 of the extended flags is set, the low four bits choose which FAT copy to
            // read.
            if (fat32 && ((U16(boot, 40) & 0x80) != 0)) {
                int active = U16(boot, 40) & 15; if (active >= fats) throw new InvalidDataException("Invalid active FAT index."); fatOffset += active * oneFat * sector;
            }
            int clusterBytes = sector * sectorsPerCluster;
            // Cluster numbering starts at 2, so cluster 2 begins at dataStart.
            Func<long,long> offsetOf = c => dataStart * sector + (c - 2) * clusterBytes;
            byte[] word = new byte[width];
            // This moves input.Position and reuses the shared word buffer. All FAT reads for an
            // entry therefore finish before its copy seeks to the data. FAT32 entries are masked
            // to 28 bits.
            Func<long,long> next = c => { ReadAt(input, fatOffset + c * width, word); return fat32 ? U32(word, 0) & 0x0fffffff : U16(word, 0); };
            string folder = Path.Combine(job, "files.1"); Directory.CreateDirectory(folder);
            // On FAT16 the value 0 only keeps the loop condition true. On FAT32 the root's first
            // cluster comes from offset 44, and visited catches cyclic chains.
            long cluster = fat32 ? U32(boot, 44) : 0; HashSet<long> visited = new HashSet<long>(); byte[] block = new byte[clusterBytes];
            do {
                if (cancelled()) throw new OperationCanceledException();
                if (fat32) { if (cluster < 2 || cluster >= clusters + 2 || !visited.Add(cluster)) throw new InvalidDataException("Damaged root directory chain."); }
                long directoryOffset = fat32 ? offsetOf(cluster) : rootStart * sector;
                // FAT16 reads the whole fixed root area in one pass, while FAT32 reads one cluster
                // per pass.
                byte[] directory = new byte[fat32 ? clusterBytes : rootEntries * 32]; ReadAt(input, directoryOffset, directory);
                for (int offset = 0; offset < directory.Length; offset += 32) {
                    if (cancelled()) throw new OperationCanceledException();
                    // A zero first byte ends the directory, so the whole scan returns there. Only
                    // 0xE5 (deleted) entries go on, and the 0x18 check skips directories, volume
                    // labels and long-name entries.
                    if (directory[offset] == 0) return; if (directory[offset] != 0xe5 || (directory[offset + 11] & 0x18) != 0) continue;
                    // On FAT32 the high word at offset 20 is masked to 12 bits, which keeps first
                    // within 28 bits.
                    long first = U16(directory, offset + 26); if (fat32) first |= (long)(U16(directory, offset + 20) & 0x0fff) << 16;
                    // The length is rounded up: 5000 bytes with 4096-byte clusters needs 2
                    // clusters. Zero-size entries are skipped next.
                    long size = U32(directory, offset + 28), chainLength = (size + clusterBytes - 1) / clusterBytes;
                    if (chainLength == 0 || first < 2 || first + chainLength > clusters + 2) continue;
                    // Any nonzero FAT entry in the run means the space was reused, so the entry is
                    // skipped.
                    bool free = true; for (long c = first; c < first + chainLength; c++) { if (cancelled()) throw new OperationCanceledException(); if (next(c) != 0) { free = false; break; } }
                    if (!free) continue;
                    // The deletion marker overwrote the first name character, so "_" stands in for
                    // it and only the other seven are read.
                    string name = "_" + Encoding.ASCII.GetString(directory, offset + 1, 7).TrimEnd();
                    string extension = Encoding.ASCII.GetString(directory, offset + 8, 3).TrimEnd();
                    if (extension.Length > 0) name += "." + extension;
                    foreach (char invalid in Path.GetInvalidFileNameChars()) name = name.Replace(invalid, '_');
                    // The hex byte offset of the entry keeps names distinct. Trailing spaces and
                    // dots are trimmed because Windows drops them. CreateNew fails if the file
                    // already exists.
                    string path = Path.Combine(folder, (directoryOffset + offset).ToString("X") + "-" + name.TrimEnd(' ', '.')), partial = path + ".partial";
                    using (FileStream output = new FileStream(partial, FileMode.CreateNew, FileAccess.Write, FileShare.None)) {
                        input.Position = offsetOf(first);
                        // Exactly size bytes are copied, so the last cluster is only partly read.
                        for (long remaining = size; remaining > 0;) {
                            if (cancelled()) throw new OperationCanceledException();
                            int count = input.Read(block, 0, (int)Math.Min(remaining, block.Length));
                            if (count == 0) throw new EndOfStreamException();
                            output.Write(block, 0, count); remaining -= count;
                        }
                    }
                    // The rename runs after the stream closes. A cancelled or failed copy leaves
                    // only the .partial file.
                    File.Move(partial, path);
                }
                // On FAT32 the chain is followed until an end-of-chain value of 0x0FFFFFF8 or
                // more. A free or out-of-range next value is rejected by the range check above.
                if (!fat32) break; cluster = next(cluster);
            } while (cluster < 0x0ffffff8);
        }
    }
}
