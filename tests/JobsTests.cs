/*
 * These xunit facts drive the program's main window through its menu items and private click
 * handlers, then check the listed disks, the status line and the disk table file. For each test,
 * the constructor writes a fresh four-row table into the working directory, Start opens MainForm,
 * and Dispose frees every form that Start opened. Private controls and handlers are looked up by
 * reflection using their field and method names, so renaming one in MainForm breaks these tests.
 * Modal windows are caught and closed by ClosingDialogs, which records their texts for the
 * assertions.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using BelteTra;
using Xunit;

// The disk table in the working directory is shared, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

// The program's jobs through MainForm as Main builds it, on the stand-ins of stubs/ and a disk table
// that each test writes.
public class JobsTests : IDisposable
{
    /// <summary>
    /// Internal never appears in the list, while the other three rows do. The tests read back the
    /// last three pipe-separated fields from the file after each policy choice.
    /// </summary>
    const string Internal = @"0|Internal SSD|SCSI|Fixed hard disk media|SCSI\DISK&VEN_INT\0|500107862016|C:|1|0|1";
    const string Stick = @"1|USB Stick|USB|Removable Media|USBSTOR\DISK&VEN_STICK\1|32017047552|E:|3|1|0";
    const string HardDisk = @"2|USB Hard Disk|USB|External hard disk media|USBSTOR\DISK&VEN_HDD\2|1000204886016|F:,G:|2|0|0";
    const string BayDisk = @"3|Bay Disk|SCSI|Fixed hard disk media|SCSI\DISK&VEN_BAY\3|64424509440||2|0|0";

    /// <summary>
    /// The sizes are whole gibibytes rounded down. For example, 32017047552 / 1073741824 is about
    /// 29.8, which shows as 29 GB, and 1000204886016 gives 931 GB.
    /// </summary>
    const string StickItem = "Disk 1: USB Stick - (Drive E:) - 29 GB - Quick Removal";
    const string HardDiskItem = "Disk 2: USB Hard Disk - (Drive F:, Drive G:) - 931 GB - Better Performance";

    readonly List<Form> forms = new List<Form>();

    public JobsTests()
    {
        // The table is read through the relative path "disks.txt", so the test and the form must
        // share one current directory.
        Directory.SetCurrentDirectory(AppDomain.CurrentDomain.BaseDirectory);
        WriteTable(Internal, Stick, HardDisk, BayDisk);
    }

    public void Dispose()
    {
        // xunit builds a new instance for each test and disposes it afterwards, so forms only ever
        // holds that test's windows.
        forms.ForEach(form => form.Dispose());
    }

    static void WriteTable(params string[] disks)
    {
        File.WriteAllLines("disks.txt", disks);
    }

    MainForm Start()
    {
        var form = new MainForm();
        forms.Add(form);
        form.Show();
        return form;
    }

    static T Field<T>(MainForm form, string name)
    {
        // A wrong name makes GetField return null, and GetValue then throws; a field of another
        // type fails at the cast.
        return (T)typeof(MainForm).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(form);
    }

    static string[] Items(MainForm form)
    {
        // Trailing newlines are trimmed so that item texts compare equal to the constants.
        return Field<ListView>(form, "lstDisks").Items.Cast<ListViewItem>().Select(item => item.Text.TrimEnd('\n')).ToArray();
    }

    // Runs action, closing each window that it opens modally; returns their titles and control texts.
    static List<string> ClosingDialogs(Action action)
    {
        var dialogs = new List<string>();
        // The Windows Forms timer ticks on the UI thread, inside the modal window's own message
        // loop. Without it, action would block until someone closed the window by hand.
        using (var timer = new System.Windows.Forms.Timer { Interval = 200 })
        {
            timer.Tick += (sender, e) =>
            {
                foreach (Form dialog in Application.OpenForms.Cast<Form>().Where(f => !(f is MainForm) && f.Visible).ToList())
                {
                    // Each entry is the title followed by each control's text, joined with "|".
                    // This is why the assertions use StartsWith on a title.
                    dialogs.Add(string.Join("|", new[] { dialog.Text }.Concat(dialog.Controls.Cast<Control>().Select(c => c.Text))));
                    dialog.Close();
                }
            };
            timer.Start();
            action();
        }
        return dialogs;
    }

    // A click on the first disk, then a choice from its policy menu.
    static List<string> Choose(MainForm form, string handler)
    {
        Field<ListView>(form, "lstDisks").Items[0].Selected = true;
        MethodInfo click = typeof(MainForm).GetMethod(handler, BindingFlags.NonPublic | BindingFlags.Instance);
        // The handler gets a null sender and empty arguments.
        return ClosingDialogs(() => click.Invoke(form, new object[] { null, EventArgs.Empty }));
    }

    [Fact]
    public void StartListsTheExternalDisksOnly()
    {
        var form = Start();

        Assert.Equal(new[] { StickItem, HardDiskItem, "Disk 3: Bay Disk - (No Drive Letter) - 60 GB - Better Performance" }, Items(form));
        Assert.StartsWith("3 external disks detected.", Field<Label>(form, "statusLabel").Text);
    }

    [Fact]
    public void RefreshShowsTheChangedTable()
    {
        var form = Start();
        // The table changes after the form has loaded, so only the refresh can show it.
        WriteTable(Internal, HardDisk);

        Field<ToolStripMenuItem>(form, "refreshMenuItem").PerformClick();

        Assert.Equal(new[] { HardDiskItem }, Items(form));
        Assert.StartsWith("1 external disks detected.", Field<Label>(form, "statusLabel").Text);
    }

    [Fact]
    public void PollShowsTheChangedTableWithNoClick()
    {
        var form = Start();
        WriteTable(Internal, Stick);

        DateTime until = DateTime.Now.AddSeconds(8);
        // DoEvents lets the form's own timers run. After eight seconds the loop gives up, and the
        // assertion reports the list as it stands.
        while (Items(form).Length != 1 && DateTime.Now < until)
        {
            Application.DoEvents();
            Thread.Sleep(50);
        }

        Assert.Equal(new[] { StickItem }, Items(form));
    }

    [Fact]
    public void QuickRemovalThenBetterPerformanceAreConfirmedAndListed()
    {
        // With the table written before Start, the hard disk is the only item and the one that
        // Choose selects.
        WriteTable(Internal, HardDisk);
        var form = Start();

        Assert.StartsWith("Policy Update|", Assert.Single(Choose(form, "QuickRemoval_Click")));
        Assert.EndsWith("- Quick Removal", Items(form)[0]);
        Assert.Contains("|F:,G:|2|1|0", File.ReadAllText("disks.txt"));

        // The list shows Better Performance again, but the file now ends "2|0|1" instead of the
        // original "2|0|0".
        Assert.StartsWith("Policy Update|", Assert.Single(Choose(form, "BetterPerformance_Click")));
        Assert.Equal(new[] { HardDiskItem }, Items(form));
        Assert.Contains("|F:,G:|2|0|1", File.ReadAllText("disks.txt"));
    }

    [Fact]
    public void AnUnpluggedDiskIsUnknownAndCannotBeSet()
    {
        var form = Start();
        // The list still shows the stick as its first item. The failed choice then re-reads the
        // table, which empties the list.
        WriteTable(Internal);

        Assert.StartsWith("Error|", Assert.Single(Choose(form, "BetterPerformance_Click")));
        Assert.Empty(Items(form));

        // A disk that refuses the hot-plug change keeps its write cache off.
        WriteTable(Internal, HardDisk.Replace("|2|0|0", "|2||0"));
        Field<ToolStripMenuItem>(form, "refreshMenuItem").PerformClick();
        Assert.EndsWith("- Unknown", Items(form)[0]);
        Assert.StartsWith("Error|", Assert.Single(Choose(form, "BetterPerformance_Click")));
        Assert.Contains("|F:,G:|2||0", File.ReadAllText("disks.txt"));

        byte installedPolicy;
        // With this table, the policy query answers "Unknown" with an installed value of 0, and
        // enabling the cache returns false.
        Assert.Equal("Unknown", DiskPolicyChanger.GetStorageRemovalPolicy(@"\\.\PHYSICALDRIVE1", out installedPolicy));
        Assert.Equal(0, installedPolicy);
        Assert.False(DiskPolicyChanger.SetDiskCachePolicy(@"\\.\PHYSICALDRIVE1", true));
    }

    [Fact]
    public void RemovalPolicyIsTheTablesForAnInstanceIdAndOneForNone()
    {
        // An instance id found in the table returns its row's value, here 2; an id with no row
        // returns 1.
        Assert.Equal(2u, DeviceRemovalPolicy.GetRemovalPolicy(@"USBSTOR\DISK&VEN_HDD\2"));
        Assert.Equal(1u, DeviceRemovalPolicy.GetRemovalPolicy(@"USBSTOR\DISK&VEN_NONE\9"));
    }

    [Fact]
    public void HelpOpensThePerformanceSettingsWindow()
    {
        var form = Start();

        List<string> dialogs = ClosingDialogs(() => Field<ToolStripMenuItem>(form, "whatIsDiskPerformanceItem").PerformClick());

        Assert.Contains("a trade-off between convenience and speed", Assert.Single(dialogs));
    }

    [Fact]
    public void AboutShowsItsBox()
    {
        var form = Start();

        List<string> dialogs = ClosingDialogs(() => Field<ToolStripMenuItem>(form, "aboutMenuItem").PerformClick());

        Assert.StartsWith("About|", Assert.Single(dialogs));
    }

    [Fact]
    public void ExitClosesTheWindow()
    {
        var form = Start();

        Field<ToolStripMenuItem>(form, "exitMenuItem").PerformClick();

        // Exit leaves the form hidden rather than disposed; the test's Dispose still frees it.
        Assert.False(form.Visible);
    }
}
