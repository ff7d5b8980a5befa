namespace App.Ui
{
    using System;
    using System.Drawing;
    using System.Threading;
    using System.Windows.Forms;
    using Lorvevo.HyperSnapshot;

    internal static partial class TrayStartup
    {
        /// <summary>
        /// Stays null until Main builds the context. Handlers that reach Context.MainForm must not
        /// run before that.
        /// </summary>
        private static ApplicationContext Context = null;

        private static readonly KvpInteropLayer Layer = new KvpInteropLayer();

        private static readonly NotifyIcon TrayIcon = new NotifyIcon();

        /// <summary>
        /// Windows Forms requires the UI thread to be single-threaded apartment.
        /// </summary>
        [STAThread]
        private static void Main()
        {
            Launcher.AppBootstrap.RegisterAssemblyResolver();

            Mutex SingleInstanceMutex = null;
            try
            {
                bool IsFirstInstance;
                // The "Global\" prefix makes the mutex visible across all sessions, so only one
                // copy runs per machine. A second copy exits quietly with code 0.
                SingleInstanceMutex = new Mutex(true, "Global\\HssGui", out IsFirstInstance);
                if (!IsFirstInstance)
                {
                    Environment.Exit(0);
                }
            }
            catch (Exception)
            {
                // Any failure to create or open the mutex ends the process with code 1 before any
                // UI exists.
                Environment.Exit(1);
            }

            UiResources.StartApplication(135, 170);
            Application.SetCompatibleTextRenderingDefault(false);

            // This invisible form is the context's main form and the thread target for
            // UpdateRevertMenu and UpdateIcon. Both skip their work while its handle does not
            // exist.
            Form HiddenForm = new Form();
            HiddenForm.FormBorderStyle = FormBorderStyle.None;
            HiddenForm.Size = new Size(0, 0);
            HiddenForm.Location = new Point(-9000, -9000);
            HiddenForm.WindowState = FormWindowState.Minimized;
            HiddenForm.ShowInTaskbar = false;
            HiddenForm.Visible = false;
            UiResources.ToggleControlVisibility(HiddenForm, 854, 793);
            UiResources.ToggleControlVisibility(HiddenForm, 294, 374);
            Context = new ApplicationContext(HiddenForm);

            // Any event the layer raises during Initialize reaches no handler, since subscriptions
            // are made afterwards.
            Layer.Initialize();

            // The tray menu must exist before any layer events are hooked up, because every
            // handler looks up its menu items by name.
            InitializeTrayIcon();

            Launcher.AppBootstrap.UiBindings.SubscribeHostEvents(Layer, Layer_HostConnected, 165, 233);
            Launcher.AppBootstrap.UiBindings.SubscribeHostEvents(Layer, Layer_HostDisconnected, 176, 253);

            Layer.SnapshotsListReceived += Layer_SnapshotsListReceived;
            Layer.SnapshotsListRequestStarted += Layer_SnapshotsListRequestStarted;

            Layer.SnapshotStarted += Layer_SnapshotStarted;
            Layer.SnapshotCompleted += Layer_SnapshotCompleted;

            Layer.RestorationStarted += Layer_RestorationStarted;

            // Blocks until the context's main form closes or the thread exits. Cleanup below runs
            // only after that.
            Application.Run(Context);

            HiddenForm.Close();
            RemoveTrayIcon();
            Layer.Deinitialize();
            // This call keeps the mutex reachable until the message loop has ended. Without a
            // later use of the local, the collector could reclaim it early and release
            // single-instance ownership.
            SingleInstanceMutex.Close();
        }

        /// <summary>
        /// Snapshot Started event listener
        /// </summary>
        /// <param name="sender">Event Sender</param>
        /// <param name="e">Event Arguments</param>
        private static void Layer_SnapshotStarted(object sender, EventArgs e)
        {
            // Pause snapshot items when snapshot is taken
            TrayIcon.ContextMenuStrip.Items["SnapshotItem"].Enabled = false;
        }

        /// <summary>
        /// Only a failed restoration re-enables the revert items. On success nothing in the menu
        /// changes.
        /// </summary>
        private static void Layer_RestorationStarted(object sender, KvpInteropLayer.SnapshotOperationCompletedEventArgs e)
        {
            if (!e.IsSuccessful)
            {
                ShowBalloonTip("Host could not revert to snapshot, please check that the connection to host is active and try again!", ToolTipIcon.Warning);

                // Resume the snapshot items
                TrayIcon.ContextMenuStrip.Items["RevertItems"].Enabled = true;
            }
            else
            {
                ShowBalloonTip("Reverting to snapshot, please wait a moment and reconnect to this machine", ToolTipIcon.Info);
            }
        }

        /// <summary>
        /// Re-enabled on both success and failure, undoing the disable done in
        /// Layer_SnapshotStarted.
        /// </summary>
        private static void Layer_SnapshotCompleted(object sender, KvpInteropLayer.SnapshotOperationCompletedEventArgs e)
        {
            // Resume the snapshot item
            TrayIcon.ContextMenuStrip.Items["SnapshotItem"].Enabled = true;

            if (!e.IsSuccessful)
            {
                ShowBalloonTip("Snapshot creation failed!", ToolTipIcon.Warning);
            }
            else
            {
                ShowBalloonTip("Snapshot creation completed", ToolTipIcon.Info);
            }
        }

        /// <summary>
        /// Pauses snapshot selection
        /// </summary>
        /// <param name="sender">Event Sender</param>
        /// <param name="e">Event Arguments</param>
        private static void Layer_SnapshotsListRequestStarted(object sender, EventArgs e)
        {
            // Pause the snapshot items when requesting a refresh snapshot list
            TrayIcon.ContextMenuStrip.Items["RevertItems"].Enabled = false;
        }

        /// <summary>
        /// Loads snapshot selection
        /// </summary>
        /// <param name="sender">Event Sender</param>
        /// <param name="e">Event Arguments</param>
        private static void Layer_SnapshotsListReceived(object sender, EventArgs e)
        {
            // The menu is rebuilt before the item is re-enabled, so the user never opens a
            // half-built list.
            UpdateRevertMenu();

            // Resume the snapshot items when got a refreshed snapshot list
            TrayIcon.ContextMenuStrip.Items["RevertItems"].Enabled = true;

            ShowBalloonTip("Updated snapshot information loaded", ToolTipIcon.Info);
        }

        private static void Layer_HostDisconnected(object sender, EventArgs e)
        {
            ShowBalloonTip("Lost connection to Hyper-V host", ToolTipIcon.Warning);
            UpdateIcon();
        }

        /// <summary>
        /// Host Connected event listener
        /// </summary>
        /// <param name="sender">Event Sender</param>
        /// <param name="e">Event Arguments</param>
        private static void Layer_HostConnected(object sender, EventArgs e)
        {
            ShowBalloonTip("Hyper-V host connected", ToolTipIcon.Info);
            UpdateIcon();
        }

        /// <summary>
        /// Removes the tray icon
        /// </summary>
        private static void RemoveTrayIcon()
        {
            // Close the tray icon
            TrayIcon.Visible = false;
            // Hiding the icon first takes it out of the notification area at once, before it is
            // disposed.
            TrayIcon.Dispose();
        }

        /// <summary>
        /// Rebuilds the revert menu on the thread of the main form
        /// </summary>
        private static void UpdateRevertMenu()
        {
            // Control.Invoke throws without a window handle. Until one exists, the rebuild is
            // silently skipped.
            if (Context.MainForm.IsHandleCreated)
            {
                // Runs the rebuild on the form's thread and waits for it to finish.
                Context.MainForm.Invoke(new MethodInvoker(RebuildRevertMenu));
            }
        }

        /// <summary>
        /// Rebuilds the snapshot items of the revert menu
        /// </summary>
        private static void RebuildRevertMenu()
        {
            if (Launcher.AppBootstrap.CheckLayerState(Layer, 68, 119))
            {
                if (Launcher.AppBootstrap.CheckLayerState(Layer, 640, 692))
                {
                    // Don't use the outer-most menu
                    ToolStripMenuItem RevertToMenuItem = (ToolStripMenuItem)TrayIcon.ContextMenuStrip.Items["RevertItems"];

                    // Clear and re-build all snapshot items
                    RevertToMenuItem.DropDownItems.Clear();
                    // Only the first entry is handed on. An empty list leaves the submenu with no
                    // items after the Clear above.
                    if (Layer.CurrentSnapshots.Count > 0)
                    {
                        CreateSubContextMenu(RevertToMenuItem, Layer.CurrentSnapshots[0]);
                    }
                }
            }
        }

        /// <summary>
        /// Updates the icon based on the form
        /// </summary>
        private static void UpdateIcon()
        {
            if (Context.MainForm.IsHandleCreated)
            {
                Context.MainForm.Invoke(new MethodInvoker(UpdateIconItems));
            }
        }

        /// <summary>
        /// Shows a tool tip to the user
        /// </summary>
        /// <param name="text">The text content of the tool tip</param>
        /// <param name="icon">The icon shown on the tool tip</param>
        private static void ShowBalloonTip(string text, ToolTipIcon icon)
        {
            TrayIcon.BalloonTipIcon = icon;
            TrayIcon.BalloonTipText = text;
            TrayIcon.ShowBalloonTip(1000);
        }

        /// <summary>
        /// Shows a tool tip to the user
        /// </summary>
        /// <param name="text">The text content of the tool tip</param>
        private static void ShowBalloonTip(string text)
        {
            // This overload leaves BalloonTipIcon as the previous tip set it.
            TrayIcon.BalloonTipText = text;
            TrayIcon.ShowBalloonTip(1000);
        }

        /// <summary>
        /// Constructs the context menu for the system tray
        /// </summary>
        /// <returns>The context menu for the system tray</returns>
        private static ToolStripItem[] CreateIconContextMenu()
        {
            // Text starts empty. The item is found later by its Name.
            ToolStripMenuItem StatusItem = new ToolStripMenuItem("");
            StatusItem.Name = "StatusItem";

            ToolStripMenuItem SnapshotItem =
                new ToolStripMenuItem("Snapshot now", null, SnapshotNowMenuItem_Click);
            SnapshotItem.Name = "SnapshotItem";

            // Instantiate the parent "RevertTo..." menu item
            ToolStripMenuItem RevertToMenuItem = new ToolStripMenuItem("Revert to");
            RevertToMenuItem.Name = "RevertItems";

            ToolStripSeparator ToolStripSeparator = new ToolStripSeparator();
            ToolStripSeparator ToolStripSeparator2 = new ToolStripSeparator();
            ToolStripMenuItem ExitMenuItem = new ToolStripMenuItem("Exit", null, ExitMenuItem_Click);

            // Array order is the order shown in the menu.
            return new ToolStripItem[] { StatusItem, ToolStripSeparator, SnapshotItem, RevertToMenuItem,
                                         ToolStripSeparator2, ExitMenuItem };
        }

        private static void SettingsMenuItem_Click(object sender, EventArgs e)
        {
        }

        /// <summary>
        /// Event listener for when the Exit menu option is clicked
        /// </summary>
        /// <param name="sender">Event Sender</param>
        /// <param name="e">Event Arguments</param>
        private static void ExitMenuItem_Click(object sender, EventArgs e)
        {
            UiResources.StartApplication(993, 975);
        }

        /// <summary>
        /// Event listener for when the Snapshot Now menu option is clicked
        /// </summary>
        /// <param name="sender">Event Sender</param>
        /// <param name="e">Event Arguments</param>
        private static void SnapshotNowMenuItem_Click(object sender, EventArgs e)
        {
            bool IsSuccessful = Launcher.AppBootstrap.CheckLayerState(Layer, 858, 873);

            // Check whether connected to host before snapshotting
            if (IsSuccessful)
            {
                // Failing either of the first two checks returns without any message. Only the
                // last step reports an error.
                IsSuccessful = Launcher.AppBootstrap.CheckLayerState(Layer, 504, 460);

                if (IsSuccessful)
                {
                    IsSuccessful = Launcher.AppBootstrap.CheckLayerState(Layer, 614, 595);

                    if (IsSuccessful)
                    {
                        ShowBalloonTip("Snapshot request was sent to host, please wait a moment", ToolTipIcon.Info);
                    }
                    else
                    {
                        ShowBalloonTip("Could not take snapshot, please check that the connection to host is active and try again!", ToolTipIcon.Error);
                    }
                }
            }
        }

        /// <summary>
        /// Event listener for when one of the dynamic snapshot menu items are clicked
        /// </summary>
        /// <param name="sender">Event Sender</param>
        /// <param name="e">Event Arguments</param>
        private static void RevertMenuItem_Click(object sender, EventArgs e)
        {
            // Take click action
            ToolStripMenuItem SnapshotMenuItem = (ToolStripMenuItem)sender;
            // Each snapshot item must carry its VirtualMachineSnapshot in Tag, or this cast
            // throws.
            VirtualMachineSnapshot RestoreSnapshot = (VirtualMachineSnapshot)SnapshotMenuItem.Tag;
            bool IsSuccessful = Launcher.AppBootstrap.CheckLayerState(Layer, 992, 979);

            if (IsSuccessful)
            {
                IsSuccessful = Launcher.AppBootstrap.CheckLayerState(Layer, 776, 828);

                if (IsSuccessful)
                {
                    IsSuccessful = Launcher.AppBootstrap.RevertVmToSnapshot(Layer, RestoreSnapshot, 460, 479);

                    if (IsSuccessful)
                    {
                        ShowBalloonTip("Revert request was sent to host, please wait a moment and reconnect to this machine", ToolTipIcon.Info);
                    }
                    else
                    {
                        ShowBalloonTip("Could not revert to snapshot, please check that the connection to host is active and try again!", ToolTipIcon.Error);
                    }
                }
            }
        }
    }
}
