/*
 * Creates MainWindow through its non-public constructor, runs its private FindDisks by reflection
 * and reads private fields to check the status text, the first drive entry and the start-up line
 * in the log.
 */
using System;
using System.Reflection;
using System.Windows.Forms;
using Xunit;

// The window needs a screen: run the tests under xvfb-run where there is none.
public sealed class MainWindowTests
{
    [Fact]
    public void TheStartedWindowListsThePhysicalDrives()
    {
        using (Form window = (Form)Activator.CreateInstance(typeof(MainWindow), true))
        {
            typeof(MainWindow).GetMethod("FindDisks", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(window, null);
            ComboBox disks = (ComboBox)Field(window, "disks");
            Assert.Equal(disks.Items.Count + " physical drives found. Select the source by model and capacity.", ((Label)Field(window, "status")).Text);
            // Requires at least one drive to be listed, and the first entry must be disk 0.
            Assert.StartsWith("Disk 0   ", disks.Items[0].ToString());
            Assert.Contains("recoverydesk.example started.", ((RunLog)Field(window, "log")).Snapshot);
        }
    }

    /// <summary>
    /// GetField returns null for an unknown name, so a renamed field fails here with a
    /// NullReferenceException.
    /// </summary>
    static object Field(Form window, string name) { return typeof(MainWindow).GetField(name, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(window); }
}
