/*
 * Recovers files from a disk image or a physical drive by running external tools as child
 * processes: PhotoRec for content carving, and The Sleuth Kit's mmls and tsk_recover for
 * filesystem records. Scan checks an image file, runs a FAT metadata pass when the first sector
 * looks like a FAT or NTFS boot sector, and then carves. ScanDrive checks the destination,
 * attaches a log file inside the job folder, and then either carves or recovers records. Every
 * tool runs through RunEngine, which streams both output channels into a RunLog, polls for
 * cancellation and turns a disallowed exit code into an IOException.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;

/// <summary>
/// Keeps timestamped entries in memory and, after Attach, also in a file. Every member locks on
/// gate because process output handlers write from other threads.
/// </summary>
internal sealed class RunLog : IDisposable
    {
        private readonly object gate = new object();

        private readonly StringBuilder recent = new StringBuilder();

        private StreamWriter writer;

        /// <summary>
        /// Holds the latest non-blank engine output line, capped at 1024 characters, which
        /// RunEngine quotes when a tool fails.
        /// </summary>
        private string lastEngineMessage;

        internal string Snapshot
        {
            get
            {
                lock (gate) return recent.ToString();
            }
        }

        internal string LastEngineMessage { get { lock (gate) return lastEngineMessage; } }

        internal void Attach(string path)
        {
            lock (gate)
            {
                // Entries logged before attaching are copied first, so the file starts with the
                // retained history. CreateNew throws if the file already exists.
                var text = recent.ToString();
                writer = new StreamWriter(new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.Read));
                writer.AutoFlush = true;
                writer.Write(text);
                Write("Log file: " + path);
            }
        }

        internal void EngineLine(string engine, string channel, string line)
        {
            // Drops blank lines and the null that marks the end of a stream, so they never replace
            // lastEngineMessage.
            if (string.IsNullOrWhiteSpace(line)) return;
            lock (gate)
            {
                lastEngineMessage = line.Length > 1024 ? line.Substring(0, 1024) : line;
                Write(engine + " " + channel + ": " + lastEngineMessage);
            }
        }

        internal void Write(string message)
        {
            lock (gate)
            {
                var entry = DateTimeOffset.Now.ToString("yyyy-MM-dd HH:mm:ss zzz") + "  " + message;
                recent.AppendLine(entry);
                // Trimming waits until the buffer passes 48000 characters, then keeps the last
                // 40000. At 48100, the first 8100 are removed, and the cut can fall mid-entry.
                if (recent.Length > 48000) recent.Remove(0, recent.Length - 40000);
                if (writer != null)
                {
                    // After a failed file write the writer is dropped, and this and later entries
                    // stay in memory only.
                    try { writer.WriteLine(entry); }
                    catch (IOException ex) { try { writer.Dispose(); } catch (IOException) { } writer = null; recent.AppendLine("Log write failed: " + ex.Message); }
                }
            }
        }

        public void Dispose()
        {
            lock (gate) if (writer != null) { writer.Dispose(); writer = null; }
        }
    }

internal static class Recovery
{
    internal static string Engine
    {
        get { return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "vendor", "testdisk-7.2", "photorec_win.exe"); }
    }

    internal static bool IsVolume(Stream stream)
    {
        var boot = new byte[512];
        // A boot sector needs a full 512 bytes ending in 0x55 0xAA. Read advances the stream, so
        // callers rewind before reusing it.
        if (stream.Read(boot, 0, boot.Length) != boot.Length || boot[510] != 0x55 || boot[511] != 0xAA) return false;
        var oem = Encoding.ASCII.GetString(boot, 3, 8);
        // NTFS is recognised by its OEM ID at offset 3. FAT12/16 keep a "FAT" type label at offset
        // 54 and FAT32 at offset 82.
        if (oem == "NTFS    ") return true;
        return Encoding.ASCII.GetString(boot, 54, 3) == "FAT" || Encoding.ASCII.GetString(boot, 82, 3) == "FAT";
    }

    internal static void Scan(string image, string job, bool freeOnly, Func<bool> cancelled, RunLog log = null)
    {
        if (!File.Exists(Engine)) throw new FileNotFoundException("Install the official PhotoRec 7.2 Windows package as described in README.md.", Engine);
        // Device paths are refused so that this path only reads regular image files.
        if (image.StartsWith("\\\\.\\") || image.StartsWith("\\\\?\\") || !File.Exists(image)) throw new IOException("Select a regular disk image file.");
        using (var data = new FileStream(image, FileMode.Open, FileAccess.Read, FileShare.Read))
        {
            if (data.Length < 512) throw new InvalidDataException("The image must contain at least one sector.");
            if (freeOnly && !IsVolume(data)) throw new InvalidDataException("Deleted-space mode needs a single FAT or NTFS volume image. Use the whole-image scan for a partitioned disk.");
            Directory.CreateDirectory(job);
            // IsVolume above may have consumed the first sector.
            data.Position = 0;
            // An InvalidDataException from the metadata pass is only logged, so carving still runs
            // afterwards.
            if (IsVolume(data))
            {
                try { FatUndelete.Scan(image, job, cancelled); }
                catch (InvalidDataException ex) { if (log != null) log.Write("Skipping FAT metadata pass: " + ex.Message); }
            }
            Carve(Path.GetFullPath(image), job, freeOnly, cancelled, log);
        }
    }

    internal static void ScanDrive(int disk, string job, bool deep, Func<bool> cancelled, RunLog log = null)
    {
        if (disk < 0) throw new ArgumentOutOfRangeException("disk");
        Imaging.CheckDestination(disk, job);
        Directory.CreateDirectory(job);
        // The log file is attached only after the destination check passes and the folder exists.
        if (log != null) { log.Attach(Path.Combine(job, "field-recovery.log")); log.Write("Destination verified on a different physical disk."); }
        var device = "\\\\.\\PhysicalDrive" + disk;
        if (deep) Carve(device, job, false, cancelled, log);
        else RecoverRecords(device, job, cancelled, log);
    }

    internal static void RecoverRecords(string source, string job, Func<bool> cancelled, RunLog log)
    {
        var tsk = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "vendor", "sleuthkit-4.15.0-win32", "bin", "tsk_recover.exe");
        var target = Path.Combine(job, "Recovered");
        Directory.CreateDirectory(target);
        if (log == null) log = new RunLog();

        // The source is quoted here because every Sleuth Kit command built below passes it as a
        // single argument.
        var quoted = "\"" + source + "\"";
        var partitions = new List<long>();
        int sectorSize = 512;

        var layout = new ProcessStartInfo(Path.Combine(Path.GetDirectoryName(tsk), "mmls.exe"), "-a -i raw " + quoted);
        // A nonzero exit is allowed so that a source without a partition table still falls through
        // to the single-volume default. The second pattern takes the start column of a numbered
        // row: "002:  000:000   0000002048 ..." yields 2048, while Meta and unallocated rows do
        // not match.
        RunEngine("mmls", layout, job, cancelled, log, delegate(string line) {
            var size = Regex.Match(line,@"^Units are in (\d+)-byte sectors"); if (size.Success) sectorSize = int.Parse(size.Groups[1].Value);
            var match = Regex.Match(line, @"^\s*\d+:\s+\d+(?::\d+)?\s+(\d+)\s");
            long start;
            if (match.Success && long.TryParse(match.Groups[1].Value, out start) && !partitions.Contains(start)) partitions.Add(start);
        }, true);
        // With no partitions found, the whole source is treated as one volume starting at sector
        // 0.
        if (partitions.Count == 0) partitions.Add(0);

        int recovered = 0;
        string lastFailure = "";
        foreach (var offset in partitions)
        {
            if (cancelled()) throw new OperationCanceledException();
            var output = offset == 0 ? target : Path.Combine(target, "Volume-" + offset);
            var info = new ProcessStartInfo(tsk, "-i raw -b " + sectorSize + " -o " + offset + " " + quoted + " \"" + output + "\"");
            // Only IOException is caught, so a missing tool or a cancellation still aborts the
            // whole run.
            try { RunEngine("The Sleuth Kit", info, job, cancelled, log); recovered++; }
            catch (IOException ex) { lastFailure = ex.Message; log.Write("Could not finish volume at sector " + offset + ": " + lastFailure); }
        }
        // Fails only when every volume failed, reporting the last failure message.
        if (recovered == 0) throw new IOException(lastFailure + " Try Deep scan to search for file contents.");
        if (recovered < partitions.Count) log.Write("Some volumes were skipped. Deep scan can search these for file contents.");
    }

    internal static void Carve(string target, string job, bool freeOnly, Func<bool> cancelled, RunLog log = null)
    {
        // Free-space mode limits PhotoRec to unallocated space; otherwise it searches the whole
        // target.
        var options = "partition_none,fileopt,everything,enable" + (freeOnly ? ",freespace" : ",wholespace") + ",search";
        // Physical drive paths are passed unquoted; file paths are quoted to survive spaces.
        var quoted = target.StartsWith("\\\\.\\PhysicalDrive", StringComparison.Ordinal) ? target : "\"" + target + "\"";
        var info = new ProcessStartInfo(Engine, "/log /d files /cmd " + quoted + " " + options);
        RunEngine("PhotoRec", info, job, cancelled, log);
        // Success is judged by a report.xml anywhere under the job folder, not only by the exit
        // code.
        if (Directory.GetFiles(job, "report.xml", SearchOption.AllDirectories).Length == 0)
            throw new IOException("PhotoRec did not produce a completion report. Check photorec.log in the output folder.");
    }

    private static void RunEngine(string name, ProcessStartInfo info, string job, Func<bool> cancelled, RunLog log,
        Action<string> stdout = null, bool allowNonzero = false)
    {
        if (!File.Exists(info.FileName)) throw new FileNotFoundException(name + " is missing. See the engine setup in README.md.", info.FileName);
        if (log == null) log = new RunLog();
        log.Write("Starting " + info.FileName + " " + info.Arguments);
        info.RedirectStandardOutput = info.RedirectStandardError = true;
        info.UseShellExecute = false;
        info.WorkingDirectory = job;
        info.CreateNoWindow = true;
        // The __COMPAT_LAYER value RunAsInvoker asks Windows to start the tool at the caller's
        // privilege level instead of requesting elevation.
        info.EnvironmentVariables["__COMPAT_LAYER"] = "RunAsInvoker";
        using (var process = new Process { StartInfo = info })
        {
            // These handlers run on thread-pool threads, which is why RunLog locks every access.
            process.OutputDataReceived += delegate(object sender, DataReceivedEventArgs e) { log.EngineLine(name, "stdout", e.Data); if (stdout != null && e.Data != null) stdout(e.Data); };
            process.ErrorDataReceived += delegate(object sender, DataReceivedEventArgs e) { log.EngineLine(name, "stderr", e.Data); };
            process.Start();
            process.BeginOutputReadLine();
            process.BeginErrorReadLine();
            var waited = Stopwatch.StartNew();
            // The 200 ms wait gives cancellation a chance to be checked while the tool runs.
            while (!process.WaitForExit(200))
            {
                // A deep pass over a large drive can legitimately run for hours.
                if (waited.Elapsed.TotalSeconds >= 60) { log.Write(name + " is still running."); waited.Restart(); }
                // The process is killed and awaited before throwing, so no tool keeps writing into
                // the job folder.
                if (cancelled()) { if (!process.HasExited) process.Kill(); process.WaitForExit(); throw new OperationCanceledException(); }
            }
            // The parameterless wait also lets the redirected output drain, so the final lines
            // reach the log before the exit code is read.
            process.WaitForExit();
            log.Write(name + " exit code " + process.ExitCode);
            // The failure message includes the last engine line, because tools often state their
            // reason there.
            if (!allowNonzero && process.ExitCode != 0) throw new IOException(name + " exited with code " + process.ExitCode + ". " + (log.LastEngineMessage ?? "See the activity log for launch details."));
        }
    }
}
