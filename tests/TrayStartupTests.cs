namespace App.Ui.Tests
{
    using System;
    using System.Linq;
    using System.Reflection;
    using System.Threading;
    using System.Windows.Forms;
    using Lorvevo.HyperSnapshot;
    using Lorvevo.HyperSnapshot.Tests;
    using Xunit;

    public sealed class TrayStartupTests
    {
        private const BindingFlags Private = BindingFlags.NonPublic | BindingFlags.Static;

        /// <summary>
        /// Runs the function on the program's UI thread, as a click would
        /// </summary>
        private static object OnUi(Func<object> function)
        {
            // Private members are reached by name, so renaming Context, TrayIcon or Main in
            // TrayStartup breaks this only at run time.
            ApplicationContext Context = (ApplicationContext)typeof(TrayStartup).GetField("Context", Private).GetValue(null);
            // Invoke runs the function on the form's UI thread and waits for its result; the menu
            // items must be touched there.
            return Context.MainForm.Invoke(function);
        }

        /// <summary>
        /// The menu item's text, followed by the texts of its items
        /// </summary>
        private static string Menu(ToolStripMenuItem item)
        {
            // Cast throws on any drop-down item that is not a ToolStripMenuItem, such as a
            // separator.
            return item.Text + "(" + string.Join(",", item.DropDownItems.Cast<ToolStripMenuItem>().Select(Menu)) + ")";
        }

        [Fact]
        public void TrayMenuRunsEachJobAgainstTheHost()
        {
            using (KvpHost Host = new KvpHost())
            {
                // As in the program, TrayStartup's static controls are made on its UI thread
                NotifyIcon TrayIcon = null;
                Thread UiThread = new Thread(() =>
                {
                    // The field is read before Main, which does not return until Exit.
                    TrayIcon = (NotifyIcon)typeof(TrayStartup).GetField("TrayIcon", Private).GetValue(null);
                    typeof(TrayStartup).GetMethod("Main", Private).Invoke(null, null);
                });
                // Windows Forms expects its UI thread to be a single-threaded apartment.
                UiThread.SetApartmentState(ApartmentState.STA);
                UiThread.Start();

                // Start: the menu holds the host's status, Snapshot now, Revert to and Exit
                KvpHost.WaitUntil(() => TrayIcon != null && TrayIcon.Visible);
                ToolStripItemCollection Items = TrayIcon.ContextMenuStrip.Items;
                ToolStripMenuItem RevertItems = (ToolStripMenuItem)Items["RevertItems"];
                Assert.Equal(new[] { "Hyper-V host not connected", "", "Snapshot now", "Revert to", "", "Exit" },
                             Items.Cast<ToolStripItem>().Select(Item => Item.Text));

                // Connected: the status follows, and the host's snapshots fill "Revert to"
                Host.Beat(true);
                KvpHost.WaitUntil(() => Items["StatusItem"].Text == "Hyper-V host connected");
                VirtualMachineSnapshot Root = new VirtualMachineSnapshot { Id = "1", Name = "Base" };
                KvpHost.Answer("List", KvpHost.List(Root));
                KvpHost.WaitUntil(() => RevertItems.Enabled && (string)OnUi(() => Menu(RevertItems)) == "Revert to(Base())");

                // Snapshot now: the host is asked, and the new snapshot shows under the one it was taken from
                OnUi(() => { Items["SnapshotItem"].PerformClick(); return null; });
                // The item is disabled at once on click, before the host answers.
                Assert.False(Items["SnapshotItem"].Enabled);
                KvpHost.Answer("Snapshot", "OK");
                // The host's tree is changed by hand; the layer asks for the list again after the
                // Snapshot answer.
                Root.Children.Add(new VirtualMachineSnapshot { Id = "2", Name = "Updated" });
                KvpHost.Answer("List", KvpHost.List(Root));
                KvpHost.WaitUntil(() => RevertItems.Enabled && (string)OnUi(() => Menu(RevertItems)) == "Revert to(Base(Updated()))");
                Assert.True(Items["SnapshotItem"].Enabled);

                // Revert to: the host is asked for the snapshot of the clicked item
                OnUi(() => { ((ToolStripMenuItem)RevertItems.DropDownItems[0]).DropDownItems[0].PerformClick(); return null; });
                // "2" is the Id of "Updated", the first item under "Base".
                Assert.EndsWith("|Revert|2", KvpHost.Answer("Revert", "OK"));
                KvpHost.WaitUntil(() => TrayIcon.BalloonTipText.StartsWith("Reverting to snapshot"));

                // Lost: the status follows
                Host.Beat(false);
                // Losing the host takes at least 5 seconds without a heartbeat change, which fits
                // inside WaitUntil's 10.
                KvpHost.WaitUntil(() => Items["StatusItem"].Text == "Hyper-V host not connected");
                Assert.Equal("Lost connection to Hyper-V host", TrayIcon.BalloonTipText);

                // Back with all snapshots deleted: "Revert to" drops them
                Host.Beat(true);
                // Reconnecting makes the layer ask for the list again.
                KvpHost.Answer("List", KvpHost.List());
                KvpHost.WaitUntil(() => RevertItems.Enabled && (string)OnUi(() => Menu(RevertItems)) == "Revert to()");

                // Exit: the program ends and removes its icon
                OnUi(() => { Items.Cast<ToolStripItem>().Last().PerformClick(); return null; });
                // This waits up to 10 seconds for Main to return after Exit.
                Assert.True(UiThread.Join(10000));
                Assert.False(TrayIcon.Visible);
            }
        }
    }
}
