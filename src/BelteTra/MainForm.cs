/*
 * Lists external USB or SCSI disks found through WMI and lets the user switch each one between
 * Quick Removal and Better Performance. LoadExternalDisks fills an off-screen scratch list with
 * one entry per qualifying disk, giving its drive letters, size and current policy. It copies
 * these into the visible list only when the displayed texts differ. It runs at startup, on F5,
 * every five seconds from a timer and after each policy change. Clicking a listed disk opens a
 * two-item menu whose handlers read the disk index and installed policy back from the item's Tag,
 * call DiskPolicyChanger and then reload.
 */
using System;
using System.Management;
using System.Windows.Forms;
using System.Drawing;
using System.Collections.Generic;
using System.Timers;

namespace BelteTra
{
    /// <summary>
    /// Main window that owns the visible disk list, the status line and the polling timer, all
    /// built in the constructor.
    /// </summary>
    public class MainForm : Form
    {
        private ListView lstDisks;
        private Label statusLabel;
        private MenuStrip menuStrip;
        private ToolStripMenuItem fileMenu;
        private ToolStripMenuItem viewMenu;
        private ToolStripMenuItem helpMenu;
        private ToolStripMenuItem exitMenuItem;
        private ToolStripMenuItem refreshMenuItem;
        private ToolStripMenuItem whatIsDiskPerformanceItem;
        private ToolStripMenuItem aboutMenuItem;
        /// <summary>
        /// Raises Elapsed on a thread-pool thread rather than the UI thread, which is why its
        /// handler goes through Invoke.
        /// </summary>
        private System.Timers.Timer diskPollingTimer;
        private Panel panel1;
        private Panel panel2;
        /// <summary>
        /// Rebuilt on each qualifying click; the previous instance is disposed before the new one
        /// is created.
        /// </summary>
        private ContextMenuStrip contextMenu;

        public MainForm()
        {
            // Loaded from a path relative to the working directory, so a missing file throws here
            // and the form is never shown.
            this.Icon = new Icon("Resources/disk performance-256x256.ico");
            this.Text = "BelteTra";
            this.Width = 800;
            this.Height = 500;

            //////// Menu

            menuStrip = new MenuStrip();
            fileMenu = new ToolStripMenuItem("File");
            viewMenu = new ToolStripMenuItem("View");
            helpMenu = new ToolStripMenuItem("Help");
            
            exitMenuItem = new ToolStripMenuItem("Exit");
            exitMenuItem.ShortcutKeys = Keys.Alt | Keys.F4;
            exitMenuItem.Click += new EventHandler(ExitMenuItem_Click);

            refreshMenuItem = new ToolStripMenuItem("Refresh");
            // F5 runs the same reload as the timer, without waiting for the next five-second tick.
            refreshMenuItem.ShortcutKeys = Keys.F5;
            refreshMenuItem.Click += new EventHandler(RefreshMenuItem_Click);

            whatIsDiskPerformanceItem = new ToolStripMenuItem("What are Disk Performance Settings?");
            whatIsDiskPerformanceItem.Click += new EventHandler(WhatIsDiskPerformanceItem_Click);

            aboutMenuItem = new ToolStripMenuItem("About");
            aboutMenuItem.Click += new EventHandler(AboutMenuItem_Click);

            fileMenu.DropDownItems.Add(exitMenuItem);
            viewMenu.DropDownItems.Add(refreshMenuItem);
            helpMenu.DropDownItems.Add(whatIsDiskPerformanceItem);
            helpMenu.DropDownItems.Add(aboutMenuItem);

            menuStrip.Items.Add(fileMenu);
            menuStrip.Items.Add(viewMenu);
            menuStrip.Items.Add(helpMenu);

            // Registering the strip as MainMenuStrip lets the form route menu shortcut keys such
            // as F5 to it.
            this.MainMenuStrip = menuStrip;
            this.Controls.Add(menuStrip);

            //////// List View

            lstDisks = new ListView();
            // Ascending sort orders entries by text, so 'Disk 1: …' precedes 'Disk 2: …'. With ten
            // or more disks, text ordering puts 'Disk 10' before 'Disk 2'.
            lstDisks.Sorting = SortOrder.Ascending;
            // The list spans x 50 to 750 and y 50 to 350, and the explainer boxes below line up
            // with these edges.
            lstDisks.Bounds = new Rectangle(new Point(50, 50), new Size(700, 300));
            lstDisks.View = View.List;
            lstDisks.MouseClick += new MouseEventHandler(LstDisks_MouseClick);
            lstDisks.MultiSelect = false;
            this.Controls.Add(lstDisks);

            //////// Explainer Boxes

            RichTextBox box1 = new RichTextBox();
            box1.ReadOnly = true;
            box1.Size = new Size(345, 60);
            // Height is 500 at this point, so the box top is at y 350, flush with the list's
            // bottom edge. The position is fixed and does not follow later resizing.
            box1.Location = new Point(50, this.Height - 150);
            box1.BackColor = Color.LightGray;
            box1.Rtf = @"{\rtf1\ansi\deff0{\b Quick Removal} prioritizes convenience and safety over speed, allowing for easy removal of the drive without extra steps.
          }";
            this.Controls.Add(box1);

            RichTextBox box2 = new RichTextBox();
            box2.ReadOnly = true;
            box2.Size = new Size(345, 60);
            // 405 = 50 + 345 + 10, leaving a 10-pixel gap after the first box; this box then ends
            // at x 750 like the list.
            box2.Location = new Point(405, this.Height - 150);
            box2.BackColor = Color.LightGray;
            box2.Rtf = @"{\rtf1\ansi\deff0{\b Better Performance} enhances a disk's speed but requires careful disconnection through the system's {\b Safely Remove Hardware} feature to avoid potential data issues.
          }";
            this.Controls.Add(box2);

            //////// Status

            statusLabel = new Label();
            statusLabel.Dock = DockStyle.Bottom;
            statusLabel.TextAlign = ContentAlignment.MiddleCenter;
            statusLabel.Text = "Waiting for external disks...";
            this.Controls.Add(statusLabel);

            // The first scan runs synchronously before the form is shown, so startup waits for the
            // WMI queries.
            LoadExternalDisks();

            //////// System Disk Poller
            diskPollingTimer = new System.Timers.Timer(5000);
            // Started last, after the initial load has already filled the list.
            diskPollingTimer.Elapsed += DiskPollingTimer_Elapsed;
            diskPollingTimer.Start();
        }

        private void DiskPollingTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            // Invoke blocks the timer thread until the UI thread has run the reload, so the
            // ListView and Label are touched only on the thread that created them.
            Invoke(new MethodInvoker(() => LoadExternalDisks()));
        }

        /// <summary>
        /// Scratch list that is never added to the form. It holds freshly scanned items so they can
        /// be compared with what is on screen before anything visible changes.
        /// </summary>
        private ListView lstDisksTemp = new ListView();
        /// <summary>
        /// Returns early without touching the status text when the scan matches the display. Any
        /// exception from the scan ends up in the status label instead of propagating.
        /// </summary>
        private void LoadExternalDisks()
        {
            // Cleared first so each scan holds only the current set of disks.
            lstDisksTemp.Items.Clear();
            try
            {
                // Query for disk drives
                var searcher = new ManagementObjectSearcher("SELECT * FROM Win32_DiskDrive");
                var disks = searcher.Get();

                int externalDiskCount = 0;

                // Loop through each disk drive
                foreach (ManagementObject disk in disks)
                {
                    string interfaceType = disk["InterfaceType"]?.ToString() ?? ""; // Handle null case
                    string mediaType = disk["MediaType"]?.ToString() ?? "";         // Handle null case
                    string deviceId = disk["DeviceID"]?.ToString() ?? "";           // Handle null case

                    // Check if the disk has an explicit non-default Removal Policy
                    uint removalPolicy = DeviceRemovalPolicy.GetRemovalPolicy(disk["PNPDeviceID"]?.ToString() ?? "");

                    // Check if it's a USB or SCSI device (common interfaces for external disks)
                    if (interfaceType.Contains("USB") || interfaceType.Contains("SCSI"))
                    {
                        // External USB/SCSI drives usually have a valid MediaType or are marked as "Removable"
                        if (!string.IsNullOrEmpty(mediaType) && (mediaType.Contains("External") || mediaType.Contains("Removable") || removalPolicy != DeviceRemovalPolicy.CM_REMOVAL_POLICY_EXPECT_NO_REMOVAL))
                        {
                            // Reached only when the interface name contains USB or SCSI and
                            // MediaType is non-empty. MediaType must also name External or
                            // Removable, or the removal policy must be anything but 'expect no
                            // removal'. A disk with an empty MediaType is skipped whatever its
                            // policy.
                            string model = disk["Model"].ToString();
                            // Index is also the number used in the physical drive path built by
                            // the click handlers.
                            string index = disk["Index"]?.ToString() ?? "Unknown";
                            string driveLetters = GetDriveLettersFromDisk(index);
                            string size = GetDiskSize(index);

                            byte installedPolicy;
                            // installedPolicy is filled by the same call that returns the policy
                            // text, and is kept in the Tag for later writes.
                            string performancePolicy = DiskPolicyChanger.GetStorageRemovalPolicy(deviceId, out installedPolicy);

                            // Tag packs index and installed policy as 'index:policy', e.g. '2:1'
                            // for disk 2, which both menu handlers split on ':'. The text ends
                            // with the policy name, which the handlers also test to skip a change
                            // that would do nothing.
                            ListViewItem listItem = new ListViewItem($"Disk {index}: {model} - ({driveLetters}) - {size} GB - {performancePolicy}\n") { Tag = $"{index}:{installedPolicy}" };
                            lstDisksTemp.Items.Add(listItem);
                            externalDiskCount++;
                        }
                    }
                }

                // check if it needs to updated
                bool needToUpdate = false;
                // A different item count always forces a rebuild; with equal counts each scratch
                // item is looked up in the visible list, which sorts its items.
                if (lstDisksTemp.Items.Count == lstDisks.Items.Count)
                {
                    for (int i = 0; i < lstDisksTemp.Items.Count; i++)
                    {
                        // The lookup matches the item's text, so only the displayed text is
                        // compared and a Tag change alone does not trigger a rebuild.
                        if(lstDisks.FindItemWithText(lstDisksTemp.Items[i].Text) == null) 
                        { 
                            needToUpdate = true;
                            break;
                        }
                    }
                } 
                else
                {
                    needToUpdate = true;
                }
                // On a match nothing visible changes, so the selection survives between polls and
                // the status text stays as it was.
                if(!needToUpdate) return;

                // Clearing drops the current selection along with the items.
                lstDisks.Items.Clear();

                // Copy lstDisksTemp to lstDisks
                foreach (ListViewItem item in lstDisksTemp.Items)
                {
                    // Items are cloned because a ListViewItem can belong to only one ListView at a
                    // time.
                    lstDisks.Items.Add((ListViewItem)item.Clone());
                }
                

                // Written only after a rebuild, so it can replace an error message set by the
                // drive-letter or size helpers during this scan.
                statusLabel.Text = $"{externalDiskCount} external disks detected. Select a disk to change its performance settings.";
            }
            catch (Exception ex)
            {
                // An exception during the scan leaves the visible list as it was.
                statusLabel.Text = "Error loading disks: " + ex.Message;
            }
        }

        /// <summary>
        /// Walks every partition on the system, keeps those whose DiskIndex equals diskIndex as
        /// text, and follows each one to its logical disks. Partitions mapped to E: and F: give
        /// 'Drive E:, Drive F:'. No letters give 'No Drive Letter', and a failure gives 'Unknown'
        /// and sets the status text.
        /// </summary>
        private string GetDriveLettersFromDisk(string diskIndex)
        {
            try
            {
                // Query the partitions on the disk
                var partitionSearcher = new ManagementObjectSearcher("SELECT * FROM Win32_DiskPartition");
                var partitions = partitionSearcher.Get();

                List<string> driveLetters = new List<string>();

                foreach (ManagementObject partition in partitions)
                {
                    // Compared as strings, so an 'Unknown' index from the caller matches no
                    // partition.
                    if (partition["DiskIndex"].ToString() == diskIndex)
                    {
                        // For each partition, find the corresponding logical disks (drive letters)
                        var logicalDiskSearcher = new ManagementObjectSearcher($"ASSOCIATORS OF {{Win32_DiskPartition.DeviceID='{partition["DeviceID"]}'}} WHERE AssocClass=Win32_LogicalDiskToPartition");
                        var logicalDisks = logicalDiskSearcher.Get();
                        foreach (ManagementObject logicalDisk in logicalDisks)
                        {
                            string driveLetter = logicalDisk["DeviceID"]?.ToString();
                            if (!string.IsNullOrEmpty(driveLetter))
                            {
                                driveLetters.Add("Drive " + driveLetter);
                            }
                        }
                    }
                }

                // Return the drive letters, if found
                return driveLetters.Count > 0 ? string.Join(", ", driveLetters) : "No Drive Letter";
            }
            catch (Exception ex)
            {
                statusLabel.Text = "Error retrieving drive letters: " + ex.Message;
                return "Unknown";
            }
        }

        private string GetDiskSize(string diskIndex)
        {
            try
            {
                // The 'Unknown' placeholder index fails this parse and returns without running a
                // query.
                if (!int.TryParse(diskIndex, out int indexValue))
                {
                    return "Unknown";
                }

                var searcher = new ManagementObjectSearcher($"SELECT * FROM Win32_DiskDrive WHERE Index={indexValue}");
                var disks = searcher.Get();

                foreach (ManagementObject disk in disks)
                {
                    long sizeBytes = Convert.ToInt64(disk["Size"]);
                    // Integer division by 1024³ = 1,073,741,824 truncates: 500,107,862,016 bytes
                    // gives 465, not 466.
                    long size = sizeBytes / (1024 * 1024 * 1024);
                    // The first result returns; when the query finds nothing, flow falls through
                    // to 'Unknown'.
                    return size.ToString();
                }
            }
            catch (Exception ex)
            {
                statusLabel.Text = "Error retrieving disk size: " + ex.Message;
            }

            return "Unknown";
        }

        /// <summary>
        /// Either mouse button opens the same menu, and only when an item is selected.
        /// </summary>
        private void LstDisks_MouseClick(object sender, MouseEventArgs e)
        {
            if (e.Button == MouseButtons.Right || e.Button == MouseButtons.Left)
            {
                if (lstDisks.SelectedItems.Count > 0)
                {
                    // The menu shown by the previous click has closed by now, so it is disposed
                    contextMenu?.Dispose();
                    // Show a context menu with options like "better performance"
                    contextMenu = new ContextMenuStrip();
                    ToolStripMenuItem betterPerformance = new ToolStripMenuItem("Better Performance");
                    ToolStripMenuItem quickRemoval = new ToolStripMenuItem("Quick Removal");

                    betterPerformance.Click += BetterPerformance_Click;
                    quickRemoval.Click += QuickRemoval_Click;

                    contextMenu.Items.Add(betterPerformance);
                    contextMenu.Items.Add(quickRemoval);

                    // Shown at the click point in list coordinates. The menu items act on whatever
                    // is selected when they are clicked.
                    contextMenu.Show(lstDisks, e.Location);
                }
            }
        }

        private void BetterPerformance_Click(object sender, EventArgs e)
        {

            if (lstDisks.SelectedItems.Count > 0)
            {
                ListViewItem selectedItem = lstDisks.SelectedItems[0];
                // The 'index:policy' Tag comes from LoadExternalDisks; '2:1' yields diskIndex '2'
                // and installedPolicy 1.
                string[] values = ((string)selectedItem.Tag).Split(':');
                string diskIndex = values[0];
                byte installedPolicy = (byte)int.Parse(values[1]);

                // Skips the write when the item text, which ends with the policy name, already
                // shows Better Performance.
                if(selectedItem.Text.Contains("Better Performance")) { return; }

                // Builds the Win32 device path, e.g. \\.\PHYSICALDRIVE2 for index 2; each
                // backslash is escaped in the C# string.
                string devicePhysicalPath = $"\\\\.\\PHYSICALDRIVE{diskIndex}";

                // Set disk to Better Performance, i.e. Quick Removal off
                bool betterPerfStatus = DiskPolicyChanger.SetStorageRemovalPolicy(devicePhysicalPath, installedPolicy, false);
                if (betterPerfStatus)
                {
                    MessageBox.Show($"[Disk {diskIndex}] disk policy set to Better Performance", "Policy Update", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    // Write caching is enabled only once the removal policy call succeeded; the
                    // Quick Removal path makes no cache call.
                    DiskPolicyChanger.SetDiskCachePolicy(devicePhysicalPath, true);
                }
                else
                {
                    MessageBox.Show($"Failed to set disk policy for Disk {diskIndex}", "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
                // Reloads on success and failure alike so the list text reflects whatever policy
                // the disk now reports.
                LoadExternalDisks();
            }
        }

        /// <summary>
        /// Mirrors the Better Performance handler, passing true as the last argument, with no cache
        /// call afterwards.
        /// </summary>
        private void QuickRemoval_Click(object sender, EventArgs e)
        {
            if (lstDisks.SelectedItems.Count > 0)
            {
                ListViewItem selectedItem = lstDisks.SelectedItems[0];
                string[] values = ((string)selectedItem.Tag).Split(':');
                string diskIndex = values[0];
                byte installedPolicy = (byte)int.Parse(values[1]);

                // Skips the write when the listed policy already reads Quick Removal.
                if (selectedItem.Text.Contains("Quick Removal")) { return; }

                string devicePhysicalPath = $"\\\\.\\PHYSICALDRIVE{diskIndex}";

                // Set disk to Quick Removal
                bool quickRemovalStatus = DiskPolicyChanger.SetStorageRemovalPolicy(devicePhysicalPath, installedPolicy, true);
                if (quickRemovalStatus)
                {
                    MessageBox.Show($"[Disk {diskIndex}] disk policy set to Quick Removal", "Policy Update", MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
                else
                {
                    MessageBox.Show($"Failed to set disk policyfor Disk {diskIndex}", "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
                LoadExternalDisks();
            }
        }

        private void WhatIsDiskPerformanceItem_Click(object sender, EventArgs e)
        {
            var form = new PerformanceInfoForm();
            // ShowDialog keeps the main window blocked until the info window is closed.
            form.ShowDialog();
        }

        private void AboutMenuItem_Click(object sender, EventArgs e)
        {
            MessageBox.Show("BelteTra\nVersion 1.0\nCopyright 2024 ObriNex Inc.", "About", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }

        private void ExitMenuItem_Click(object sender, EventArgs e)
        {
            // Closes all forms and ends the message loop started in Main.
            Application.Exit();
        }

        private void RefreshMenuItem_Click(object sender, EventArgs e)
        {
            LoadExternalDisks();
        }

        /// <summary>
        /// Windows Forms expects its UI thread to run in a single-threaded apartment.
        /// </summary>
        [STAThread]
        static void Main()
        {
            Application.EnableVisualStyles();
            // Must run before the first window is created, which happens in the MainForm
            // constructor on the next line.
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new MainForm());
        }
    }
}
