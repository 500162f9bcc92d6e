/*
 * A Windows Forms front end for recovering files, either straight from a physical drive or from a
 * disk image, which it can also create. Buttons check the inputs and then start one job through
 * Run. Run puts the work delegate on a single BackgroundWorker and stores a completion callback in
 * a field. The worker's completion handler runs that callback on the UI thread, for example to
 * list the recovered files. The work itself polls the worker's CancellationPending flag to stop. A
 * RunLog instance, replaced at the start of each job, is copied into the activity box by a timer,
 * so worker code never touches controls directly.
 */
using System;
using System.Drawing;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Management;
using System.Text;
using System.Windows.Forms;
using System.Security.Principal;

sealed class MainWindow : Form
{
    readonly TextBox source = new TextBox(), destination = new TextBox(), preview = new TextBox();
    readonly ComboBox disks = new ComboBox(), mode = new ComboBox();
    readonly CheckBox imageTools = new CheckBox { Text = "Use disk image tools", AutoSize = true };
    readonly ListBox results = new ListBox();
    readonly Label status = new Label();
    readonly ProgressBar progress = new ProgressBar();
    readonly Button cancel = new Button();
    readonly FlowLayoutPanel controls = new FlowLayoutPanel();
    readonly BackgroundWorker worker = new BackgroundWorker();
    /// <summary>
    /// Not readonly because StartImage and StartScan each dispose the current log and put a fresh
    /// one here before starting a job.
    /// </summary>
    RunLog log = new RunLog();
    readonly TextBox activity = new TextBox { Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical, Dock = DockStyle.Fill };
    /// <summary>
    /// finished holds the callback Run was given for the current job. job is the full path of the
    /// current output folder, and it stays null until the first scan. closing records that the user
    /// tried to close the window while a job was running.
    /// </summary>
    Action finished; string job; bool closing;

    [STAThread] static void Main() { Application.EnableVisualStyles(); Application.SetCompatibleTextRenderingDefault(false); Application.Run(new MainWindow()); }

    MainWindow()
    {
        Text = "recoverydesk.example | File recovery";
        ClientSize = new Size(920, 740);
        Icon = Icon.ExtractAssociatedIcon(typeof(MainWindow).Assembly.Location);
        BackColor = BrandHeader.Paper;
        ForeColor = BrandHeader.Ink;
        AutoScroll = true; MinimumSize = new Size(680, 480); Font = new Font("Segoe UI", 9);
        TableLayoutPanel layout = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            Padding = new Padding(16),
            ColumnCount = 1,
            RowCount = 8
        };
        TableLayoutPanel root = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 1,
            RowCount = 2,
            Margin = Padding.Empty,
            Padding = Padding.Empty,
            MinimumSize = new Size(620, 650)
        };
        root.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        root.RowStyles.Add(new RowStyle(SizeType.Absolute, 148));
        root.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        Controls.Add(root);
        BrandHeader header = new BrandHeader();
        Button brand = ButtonFor("recoverydesk.example", () => OpenWebsite("https://recoverydesk.example"));
        brand.Location = new Point(18, 7);
        brand.Font = new Font("Segoe UI", 14, FontStyle.Bold);
        brand.ForeColor = BrandHeader.Mint;
        brand.BackColor = BrandHeader.Night;
        brand.FlatAppearance.BorderSize = 0;
        brand.Image = Icon.ToBitmap();
        brand.TextImageRelation = TextImageRelation.ImageBeforeText;
        brand.AccessibleName = "Visit recoverydesk.example";
        Button tip = ButtonFor("Tip on Ko-fi", () => OpenWebsite("https://ko-fi.com/example"));
        tip.ForeColor = BrandHeader.Mint; tip.BackColor = BrandHeader.Night;
        tip.FlatAppearance.BorderColor = Color.FromArgb(85, 118, 110);
        header.Controls.Add(brand); header.Controls.Add(tip);
        // Runs on every layout pass, so the tip button stays pinned near the right edge as the
        // header is resized.
        header.Layout += delegate { tip.Location = new Point(header.ClientSize.Width - tip.Width - header.Padding.Right - 20, 8); };
        root.Controls.Add(header, 0, 0);
        layout.Margin = Padding.Empty;
        root.Controls.Add(layout, 0, 1);

        controls.Dock = DockStyle.Fill; controls.FlowDirection = FlowDirection.TopDown; controls.WrapContents = false; controls.AutoSize = true;
        layout.Controls.Add(controls);
        Heading("Drive containing the lost files");
        Row(disks, ButtonFor("Refresh drives", FindDisks));
        controls.Controls.Add(imageTools);
        Button createImage = ButtonFor("Save image...", StartImage);
        disks.Width = 350;
        FlowLayoutPanel imageRow = Row(source, ButtonFor("Choose image...", delegate
        {
            using (OpenFileDialog dialog = new OpenFileDialog())
            {
                dialog.Filter = "Disk images|*.img;*.dd;*.raw;*.bin|All files|*.*";
                if (dialog.ShowDialog(this) == DialogResult.OK) source.Text = dialog.FileName;
            }
        }), createImage);

        Heading("Save recovered files on a different drive");
        Row(destination, ButtonFor("Output folder...", delegate
        {
            using (FolderBrowserDialog dialog = new FolderBrowserDialog
            {
                ShowNewFolderButton = false,
                Description = "Choose where to save recovered files"
            })
                if (dialog.ShowDialog(this) == DialogResult.OK) destination.Text = dialog.SelectedPath;
        }));
        source.Width = destination.Width = 350;

        mode.Items.AddRange(new object[] { "Deleted-file records", "Whole image (deep)", "Deleted space (FAT / NTFS volume)", "Named files (FAT16/32 root)" });
        foreach (ComboBox box in new[] { disks, mode }) box.DropDownStyle = ComboBoxStyle.DropDownList;
        mode.Width = 230; mode.SelectedIndex = 0;
        Button scan = ButtonFor("Recover files", () => StartScan(false));
        scan.BackColor = BrandHeader.Mint;
        scan.FlatAppearance.BorderColor = BrandHeader.Mint;
        scan.FlatAppearance.MouseOverBackColor = Color.FromArgb(176, 245, 223);
        Row(mode, scan, ButtonFor("Deep scan", () => StartScan(true)));
        imageRow.Visible = mode.Visible = false;
        // In direct drive mode the image row and the mode list are hidden, because StartScan
        // ignores both of them when the box is unchecked.
        imageTools.CheckedChanged += delegate { imageRow.Visible = mode.Visible = imageTools.Checked; };
        // Drives are listed once the window is first shown. A failed WMI query only sets the
        // status text.
        Shown += delegate { try { FindDisks(); } catch (Exception e) { status.Text = e.Message; } };

        FlowLayoutPanel progressRow = new FlowLayoutPanel { AutoSize = true, Dock = DockStyle.Fill };
        StyleButton(cancel); cancel.Text = "Cancel"; cancel.Enabled = false;
        // This only requests cancellation. The running work notices it through the
        // CancellationPending delegates it was given, and then the completion handler re-enables
        // the controls.
        cancel.Click += delegate { log.Write("Cancellation requested."); worker.CancelAsync(); cancel.Enabled = false; };
        progress.Width = 310; progressRow.Controls.Add(progress); progressRow.Controls.Add(cancel); layout.Controls.Add(progressRow);
        status.Text = "Select the drive to scan and an output folder on another disk."; status.AutoSize = true; status.MaximumSize = new Size(650, 0); layout.Controls.Add(status);
        layout.Controls.Add(new Label { Text = "Recovered files   /   Select a file for a byte preview", AutoSize = true });
        SplitContainer splitter = new SplitContainer { Dock = DockStyle.Fill };
        splitter.Panel1.Controls.Add(results); splitter.Panel2.Controls.Add(preview);
        layout.Controls.Add(splitter);
        results.Dock = DockStyle.Fill; preview.Dock = DockStyle.Fill; preview.Multiline = true; preview.ReadOnly = true;
        preview.ScrollBars = ScrollBars.Vertical; preview.Font = new Font(FontFamily.GenericMonospace, 9);
        preview.BackColor = Color.White;
        results.SelectedIndexChanged += delegate { ShowPreview(); };
        // Before the first scan job is null, and Directory.Exists then returns false, so the
        // button does nothing.
        layout.Controls.Add(ButtonFor("Open output folder", delegate { if (Directory.Exists(job)) Process.Start("explorer.exe", "\"" + job + "\""); }));

        FlowLayoutPanel logHeader = new FlowLayoutPanel { AutoSize = true, Dock = DockStyle.Fill };
        logHeader.Controls.Add(new Label { Text = "Activity log", AutoSize = true, Margin = new Padding(3, 8, 12, 0) });
        logHeader.Controls.Add(ButtonFor("Copy log", delegate { if (log.Snapshot.Length > 0) Clipboard.SetText(log.Snapshot); }));
        layout.Controls.Add(logHeader);
        activity.BackColor = BrandHeader.Night; activity.ForeColor = BrandHeader.Mint; activity.Font = new Font("Consolas", 9);
        layout.Controls.Add(activity);
        // Row order follows the order of Controls.Add: 0 options panel, 1 progress, 2 status, 3
        // caption, 4 splitter, 5 open button, 6 log header, 7 activity box. Only the splitter and
        // the log are stretched, sharing leftover height 60 to 40. The other rows size to their
        // content.
        for (int i = 0; i < 8; i++) layout.RowStyles.Add(new RowStyle(i == 4 ? SizeType.Percent : i == 7 ? SizeType.Percent : SizeType.AutoSize, i == 4 ? 60 : i == 7 ? 40 : 0));

        // Every 500 ms the UI thread copies the log snapshot into the activity box. It does this
        // only when the text changed, so an idle log does not keep resetting the caret, and it
        // scrolls to the end so new lines stay visible.
        Timer refresh = new Timer { Interval = 500 };
        refresh.Tick += delegate
        {
            string snapshot = log.Snapshot;
            if (snapshot != activity.Text)
            {
                activity.Text = snapshot;
                activity.SelectionStart = activity.TextLength;
                activity.ScrollToCaret();
            }
        };
        refresh.Start();
        FormClosed += delegate { refresh.Dispose(); log.Dispose(); };
        // Every status message also goes into the log, which is why the status messages set
        // elsewhere need no separate Write call.
        status.TextChanged += delegate { log.Write(status.Text); };
        log.Write("recoverydesk.example started.");

        worker.WorkerSupportsCancellation = worker.WorkerReportsProgress = true;
        // The job arrives as the RunWorkerAsync argument and runs on a pool thread. An exception
        // it throws surfaces as e.Error in the completion handler.
        worker.DoWork += delegate(object sender, DoWorkEventArgs e) { ((Action)e.Argument)(); };
        worker.ProgressChanged += delegate(object sender, ProgressChangedEventArgs e) { progress.Value = e.ProgressPercentage; };
        worker.RunWorkerCompleted += delegate(object sender, RunWorkerCompletedEventArgs e)
        {
            progress.Style = ProgressBarStyle.Blocks; controls.Enabled = true; cancel.Enabled = false;
            // The completion callback runs only when the job succeeded. A job that stops on
            // cancellation by throwing OperationCanceledException gets a fixed message, and files
            // already written stay in place.
            if (e.Error != null) status.Text = e.Error is OperationCanceledException ? "Cancelled. Partial output is retained." : e.Error.Message;
            else
                try { finished(); }
                catch (Exception error) { status.Text = error.Message; }
            if (e.Error != null) log.Write(e.Error.ToString());
            log.Dispose();
            // A close that was deferred during the job is retried here. By now the worker is no
            // longer busy, so the FormClosing handler lets it through.
            if (closing) Close();
        };
        // Closing while a job runs is refused once, cancellation is requested, and the flag makes
        // the completion handler close the window afterwards.
        FormClosing += delegate(object sender, FormClosingEventArgs e) { if (worker.IsBusy) { closing = true; worker.CancelAsync(); e.Cancel = true; } };
    }

    private static void OpenWebsite(string url)
    {
        Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
    }

    private static void StyleButton(Button b) { b.AutoSize = true; b.FlatStyle = FlatStyle.Flat; b.BackColor = Color.White; b.ForeColor = BrandHeader.Ink; b.FlatAppearance.BorderColor = Color.FromArgb(172, 189, 186); b.Padding = new Padding(6, 1, 6, 1); b.Cursor = Cursors.Hand; }
    /// <summary>
    /// Every button action runs inside this try/catch. The IOExceptions thrown by StartImage and
    /// StartScan as validation errors therefore become status messages, with the full stack trace
    /// written to the log.
    /// </summary>
    private Button ButtonFor(string title, Action action) { Button b = new Button { Text = title, AutoSize = true }; StyleButton(b); b.Click += delegate { try { action(); } catch (Exception e) { log.Write(e.ToString()); status.Text = e.Message; } }; return b; }
    /// <summary>
    /// The row is added to the top options panel and also returned, so the caller can show or hide
    /// it later, as with the image row.
    /// </summary>
    private FlowLayoutPanel Row(params Control[] items) { FlowLayoutPanel p = new FlowLayoutPanel { AutoSize = true, WrapContents = false }; p.Controls.AddRange(items); controls.Controls.Add(p); return p; }
    private void Heading(string title) { controls.Controls.Add(new Label { Text = title, AutoSize = true, Font = new Font(Font, FontStyle.Bold), Margin = new Padding(3, 9, 3, 2) }); }

    /// <summary>
    /// The combo box displays items through ToString, so each drive shows its Label. Number is the
    /// WMI Index, used to address the drive. DeviceId is kept so StartScan can check that the index
    /// still names the same drive.
    /// </summary>
    class Disk { public int Number; public string Label; public string DeviceId; public override string ToString() { return Label; } }

    private void FindDisks()
    {
        disks.Items.Clear();
        using (ManagementObjectSearcher search = new ManagementObjectSearcher("SELECT Index,Model,Size,PNPDeviceID FROM Win32_DiskDrive"))
        using (ManagementObjectCollection found = search.Get())
            foreach (ManagementObject item in found)
            {
                Disk disk = new Disk();
                disk.Number = Convert.ToInt32(item["Index"]);
                disk.DeviceId = Convert.ToString(item["PNPDeviceID"]);
                // Size is in bytes and is divided by 2^30 to get GiB. For example, 500107862016
                // bytes is shown as 465.8 GiB.
                disk.Label = string.Format("Disk {0}   {1}   {2:N1} GiB", item["Index"], item["Model"], Convert.ToDouble(item["Size"]) / 1073741824.0);
                disks.Items.Add(disk);
            }
        status.Text = disks.Items.Count + " physical drives found. Select the source by model and capacity.";
    }

    private void Run(string message, Action work, Action onDone, bool marquee)
    {
        // The whole options panel is disabled for the duration of the job, so settings cannot
        // change under a running worker. Only Cancel stays usable.
        status.Text = message; controls.Enabled = false; cancel.Enabled = true;
        // The marquee style is used when the job's progress cannot be measured. Scans pass true,
        // while imaging passes false and reports percentages instead.
        finished = onDone; progress.Value = 0; progress.Style = marquee ? ProgressBarStyle.Marquee : ProgressBarStyle.Blocks; worker.RunWorkerAsync(work);
    }

    private void StartImage()
    {
        Disk disk = disks.SelectedItem as Disk;
        if (disk == null) throw new IOException("Find drives and select the disk you want to read.");
        using (SaveFileDialog dialog = new SaveFileDialog { Filter = "Raw disk image|*.img", FileName = "disk-" + disk.Number + ".img" })
        {
            if (dialog.ShowDialog(this) != DialogResult.OK) return;
            string path = dialog.FileName;
            // An existing file is refused instead of being overwritten.
            if (File.Exists(path)) throw new IOException("Choose a new image filename.");
            log.Dispose(); log = new RunLog();
            Run("Reading " + disk.Label + " to " + path, delegate
            {
                Imaging.CheckDestination(disk.Number, path);
                // The log file sits beside the image with a random hex suffix, so repeated runs
                // never write into the same log file.
                log.Attach(path + "." + Guid.NewGuid().ToString("N") + ".log");
                int previous = -1;
                Imaging.Copy(disk.Number, path, delegate { return worker.CancellationPending; }, delegate(int p)
                {
                    // ReportProgress is called only when the percentage changes, so the UI thread
                    // gets at most about one update per percent instead of one per chunk copied.
                    if (previous != p) { previous = p; worker.ReportProgress(p); }
                });
            }, delegate { source.Text = path; status.Text = "Image complete. Disconnect the source disk before recovery."; }, false);
        }
    }

    private void StartScan(bool deep)
    {
        log.Dispose();
        log = new RunLog();
        // An unchecked box means scanning the selected physical drive. A checked box means working
        // from the image file named in source.
        bool direct = !imageTools.Checked;
        Disk disk = disks.SelectedItem as Disk;
        string image = source.Text;
        log.Write("Source: " + (direct ? (disk == null ? "(no drive selected)" : disk.Label) : image));
        log.Write("Output folder: " + destination.Text);
        if (direct)
        {
            if (disk == null) throw new IOException("Select the drive containing the lost files.");
            // Reading a physical drive directly needs an elevated process, so the check fails
            // early here instead of inside the worker.
            using (WindowsIdentity identity = WindowsIdentity.GetCurrent())
                if (!new WindowsPrincipal(identity).IsInRole(WindowsBuiltInRole.Administrator))
                    throw new IOException("Close recoverydesk.example and reopen it with Run as administrator to scan a drive.");
        }
        else if (!File.Exists(image)) throw new IOException("Choose an existing disk image.");
        if (!Directory.Exists(destination.Text)) throw new IOException("Choose an existing output folder.");
        // Each scan writes into its own new folder, named with a random hex GUID, under the chosen
        // output folder. Earlier results are therefore never mixed with new ones.
        job = Path.Combine(Path.GetFullPath(destination.Text), "Recovery-" + Guid.NewGuid().ToString("N"));
        bool named = !direct && !deep && mode.SelectedIndex == 3;
        // The mode list only matters for images. Index 0 recovers records, 1 forces a deep scan, 2
        // forces a deep scan limited to free space, and 3 scans named FAT files unless Deep scan
        // was pressed. For example, an image with index 2 and Recover files gives free=true and
        // deep=true. For a drive, deep comes only from which button was pressed.
        bool free = !direct && mode.SelectedIndex == 2; deep = deep || (!direct && (mode.SelectedIndex == 1 || free));
        log.Write(deep ? "Deep scan by file signatures." : named ? "FAT root directory scan." : "Searching file-system records for deleted files.");
        results.Items.Clear(); preview.Clear();
        Run("Scanning " + (direct ? disk.Label : "image") + ". Saving recovered files in " + job, delegate
        {
            if (direct)
            {
                bool matches = false;
                // The drive index is queried again just before scanning. The scan goes ahead only
                // if the index still reports the same, non-empty PNP device ID seen when drives
                // were listed. If the query returns no row, matches stays false.
                using (ManagementObjectSearcher search = new ManagementObjectSearcher("SELECT PNPDeviceID FROM Win32_DiskDrive WHERE Index=" + disk.Number))
                using (ManagementObjectCollection found = search.Get())
                    foreach (ManagementObject item in found)
                        matches = !string.IsNullOrEmpty(disk.DeviceId) && string.Equals(disk.DeviceId, Convert.ToString(item["PNPDeviceID"]), StringComparison.OrdinalIgnoreCase);
                if (!matches) throw new IOException("The selected drive changed. Refresh drives and select it again.");
                Recovery.ScanDrive(disk.Number, job, deep, delegate { return worker.CancellationPending; }, log);
                return;
            }
            // On the image path the job folder is created here, and the log is attached inside it
            // before any scanner runs.
            Directory.CreateDirectory(job); log.Attach(Path.Combine(job, "field-recovery.log"));
            if (named) FatUndelete.Scan(image, job, delegate { return worker.CancellationPending; });
            else if (!deep) Recovery.RecoverRecords(Path.GetFullPath(image), job, delegate { return worker.CancellationPending; }, log);
            else Recovery.Scan(image, job, free, delegate { return worker.CancellationPending; }, log);
        }, delegate
        {
            long total = 0; results.BeginUpdate();
            try
            {
                bool records = !named && !deep;
                // A record recovery reads only job\Recovered. Deep and named scans read every
                // files.* subfolder and skip the report.xml files found there.
                string[] folders = records ? new[] { Path.Combine(job, "Recovered") } : Directory.GetDirectories(job, "files.*");
                foreach (string folder in folders)
                    foreach (string file in Directory.EnumerateFiles(folder, "*", SearchOption.AllDirectories))
                        if (records || !string.Equals(Path.GetFileName(file), "report.xml", StringComparison.OrdinalIgnoreCase))
                        { total++; if (total <= 2000) results.Items.Add(file.Substring(job.Length + 1)); }
            }
            finally { results.EndUpdate(); }
            status.Text = string.Format("Finished. {0:N0} files saved. {1:N0} listed below.", total, results.Items.Count);
            // The deep scan hint is added only when the scan that just found nothing was not
            // already deep.
            if (total == 0 && !deep) status.Text += " Try Deep scan to search for file contents.";
        }, true);
    }

    private void ShowPreview()
    {
        if (results.SelectedItem == null) return;
        try
        {
            using (FileStream input = File.OpenRead(Path.Combine(job, results.SelectedItem.ToString())))
            {
                // A single Read may return fewer than 256 bytes, for example for a short file.
                // count, not the buffer size, therefore bounds the dump, while the first line
                // shows the full file length.
                byte[] bytes = new byte[256]; int count = input.Read(bytes, 0, bytes.Length);
                StringBuilder text = new StringBuilder(); text.AppendLine(input.Length.ToString("N0") + " bytes");
                for (int row = 0; row < count; row += 8)
                {
                    int n = Math.Min(8, count - row);
                    // Each row holds up to 8 bytes as hex pairs. Eight bytes give 23 characters,
                    // padded to 25, so a shorter last row still lines up its text column. With
                    // count 20, for example, the rows hold 8, 8 and 4 bytes.
                    text.Append(BitConverter.ToString(bytes, row, n).Replace('-', ' ').PadRight(25));
                    // Only printable ASCII from 32 to 126 is shown as a character. Control bytes
                    // and high bytes appear as dots.
                    for (int i = row; i < row + n; i++) text.Append(bytes[i] < 32 || bytes[i] >= 127 ? '.' : (char)bytes[i]);
                    text.AppendLine();
                }
                preview.Text = text.ToString();
            }
        }
        catch (IOException e) { preview.Text = e.Message; }
    }
}
