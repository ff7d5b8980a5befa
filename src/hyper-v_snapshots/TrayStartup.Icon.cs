namespace App.Ui
{
    using System.Windows.Forms;
    using Lorvevo.HyperSnapshot;

    internal static partial class TrayStartup
    {
        /// <summary>
        /// Gives the tray icon its image, context menu and host status, and shows it
        /// </summary>
        private static void InitializeTrayIcon()
        {
            TrayIcon.Icon = UiResources.HssIcon_NotificationArea;
            TrayIcon.ContextMenuStrip = new ContextMenuStrip();
            TrayIcon.ContextMenuStrip.Items.AddRange(CreateIconContextMenu());
            // This must follow AddRange, because it looks up the item named "StatusItem", which
            // would be null before.
            UpdateIconItems();
            // The icon is shown last, so a visible icon already has its full menu; the tests wait
            // on Visible for this.
            TrayIcon.Visible = true;
        }

        /// <summary>
        /// Shows in the status item whether the host is connected
        /// </summary>
        private static void UpdateIconItems()
        {
            ToolStripItem StatusItem = TrayIcon.ContextMenuStrip.Items["StatusItem"];
            if (Layer.IsHostConnected)
            {
                StatusItem.Text = "Hyper-V host connected";
                StatusItem.Image = UiResources.DatabaseOkImage;
            }
            else
            {
                StatusItem.Text = "Hyper-V host not connected";
                StatusItem.Image = UiResources.DatabaseErrorImage;
            }
        }

        /// <summary>
        /// Adds an item for the snapshot under the parent, and under it the items of the snapshot's children
        /// </summary>
        /// <param name="parent">The menu item to add to</param>
        /// <param name="snapshot">The snapshot the new item reverts to</param>
        private static void CreateSubContextMenu(ToolStripMenuItem parent, VirtualMachineSnapshot snapshot)
        {
            ToolStripMenuItem SnapshotMenuItem = new ToolStripMenuItem(snapshot.Name);
            // Tag carries the snapshot to RevertMenuItem_Click.
            SnapshotMenuItem.Tag = snapshot;
            UiResources.AddClickHandler(SnapshotMenuItem, RevertMenuItem_Click, 0, 0);
            UiResources.AddToolStripItem(parent.DropDownItems, SnapshotMenuItem, 0, 0);

            foreach (VirtualMachineSnapshot Child in snapshot.Children)
            {
                // The recursion follows the tree, so each child's item sits under its parent's
                // item at any depth.
                CreateSubContextMenu(SnapshotMenuItem, Child);
            }
        }
    }
}
