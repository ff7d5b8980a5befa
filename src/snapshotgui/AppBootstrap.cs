namespace App.Ui.Launcher
{
    using System;
    using System.IO;
    using System.Reflection;
    using Lorvevo.HyperSnapshot;

    internal static class AppBootstrap
    {
        /// <summary>
        /// Each += adds another handler, so this flag keeps the resolver from being added twice.
        /// </summary>
        private static bool IsResolverRegistered = false;

        /// <summary>
        /// Registers, once, the resolver that loads requested assemblies from the program's folder
        /// </summary>
        internal static void RegisterAssemblyResolver()
        {
            if (!IsResolverRegistered)
            {
                IsResolverRegistered = true;
                AppDomain.CurrentDomain.AssemblyResolve += ResolveAssembly;
            }
        }

        /// <summary>
        /// Loads a requested assembly by its simple name from the program's folder when that file is there
        /// </summary>
        /// <param name="sender">Event Sender</param>
        /// <param name="args">The requested assembly</param>
        /// <returns>The loaded assembly, or null when the program's folder does not hold it</returns>
        private static Assembly ResolveAssembly(object sender, ResolveEventArgs args)
        {
            string AssemblyPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, new AssemblyName(args.Name).Name + ".dll");
            // Returning null lets the load fail unless another handler supplies the assembly.
            return File.Exists(AssemblyPath) ? Assembly.LoadFrom(AssemblyPath) : null;
        }

        /// <summary>
        /// Checks or acts on the state of the layer: 51 host connected, 52 snapshot list received, 53 snapshot requested
        /// </summary>
        /// <param name="layer">The KVP layer</param>
        /// <returns>The state of the layer, false for an unknown check</returns>
        internal static bool CheckLayerState(KvpInteropLayer layer, int first, int second)
        {
            // The check is chosen by first XOR second: first 3 and second 48 give 51.
            switch (second ^ first)
            {
                case 51:
                    return layer.IsHostConnected;
                case 52:
                    return layer.CurrentSnapshots != null;
                case 53:
                    // This is not a check: it sends a Snapshot request and returns whether it was
                    // written.
                    return layer.RequestSnapshot();
            }
            // Any other value gives false, which callers cannot tell from a false check.
            return false;
        }

        /// <summary>
        /// Asks the host to revert the virtual machine to the snapshot
        /// </summary>
        /// <param name="layer">The KVP layer</param>
        /// <param name="snapshot">The snapshot to revert to</param>
        /// <returns>Whether the request was sent</returns>
        internal static bool RevertVmToSnapshot(KvpInteropLayer layer, VirtualMachineSnapshot snapshot, int first, int second)
        {
            return layer.RevertToSnapshot(snapshot);
        }

        internal static class UiBindings
        {
            /// <summary>
            /// Subscribes the handler to a host event of the layer: 76 connected, 77 disconnected
            /// </summary>
            /// <param name="layer">The KVP layer</param>
            /// <param name="handler">The event listener</param>
            internal static void SubscribeHostEvents(KvpInteropLayer layer, EventHandler handler, int first, int second)
            {
                // This uses the same XOR scheme: first 70 and second 10 give 76. Any value other
                // than 76 or 77 subscribes nothing.
                if ((second ^ first) == 76)
                {
                    layer.HostConnected += handler;
                    return;
                }
                if ((second ^ first) == 77)
                {
                    layer.HostDisconnected += handler;
                }
            }
        }
    }
}
