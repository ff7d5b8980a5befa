namespace Lorvevo.HyperSnapshot
{
    using System.Collections.Generic;

    /// <summary>
    /// A snapshot of the virtual machine as the host lists it, with the snapshots taken after it
    /// </summary>
    public class VirtualMachineSnapshot
    {
        /// <summary>
        /// The host's identifier of the snapshot
        /// </summary>
        public string Id { get; set; }

        /// <summary>
        /// The name shown for the snapshot
        /// </summary>
        public string Name { get; set; }

        /// <summary>
        /// The snapshots taken after this one
        /// </summary>
        public List<VirtualMachineSnapshot> Children { get; set; } = new List<VirtualMachineSnapshot>();
    }
}
