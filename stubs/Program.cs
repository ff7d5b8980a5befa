// Stand-in for the Hyper-V host, which is not on this machine: a plain console program that
// answers HssGui through the same KVP registry keys, from snapshots it only keeps in memory.
// Usage: mono HostStandIn.exe [--fail]; stop it with Ctrl+C.
namespace Lorvevo.HyperSnapshot.HostStandIn
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Threading;
    using System.Xml.Serialization;
    using Microsoft.Win32;

    internal static class Program
    {
        private const string GuestKeyName = @"SOFTWARE\Microsoft\Virtual Machine\Guest";

        private const string ExternalKeyName = @"SOFTWARE\Microsoft\Virtual Machine\External";

        private static readonly List<VirtualMachineSnapshot> Snapshots = new List<VirtualMachineSnapshot>();

        private static VirtualMachineSnapshot CurrentSnapshot = null;

        /// <summary>
        /// Beats the heartbeat and answers each new request of the guest
        /// </summary>
        /// <param name="args">--fail to refuse every Snapshot and Revert</param>
        private static void Main(string[] args)
        {
            bool IsFailing = Array.IndexOf(args, "--fail") >= 0;
            string LastRequest = ReadRequest();
            while (true)
            {
                WriteValue("HssHeartbeat", DateTime.UtcNow.Ticks.ToString());
                string Request = ReadRequest();
                if (Request != null && Request != LastRequest)
                {
                    LastRequest = Request;
                    string[] Parts = Request.Split(new[] { '|' }, 3);
                    string Answer;
                    if (Parts[1] == "List")
                    {
                        StringWriter Writer = new StringWriter();
                        new XmlSerializer(typeof(List<VirtualMachineSnapshot>)).Serialize(Writer, Snapshots);
                        Answer = Writer.ToString();
                    }
                    else if (IsFailing)
                    {
                        Answer = "Failed";
                    }
                    else if (Parts[1] == "Snapshot")
                    {
                        TakeSnapshot();
                        Answer = "OK";
                    }
                    else
                    {
                        VirtualMachineSnapshot Snapshot = FindSnapshot(Snapshots, Parts[2]);
                        CurrentSnapshot = Snapshot ?? CurrentSnapshot;
                        Answer = Snapshot == null ? "Failed" : "OK";
                    }
                    WriteValue("HssResponse", Parts[0] + "|" + Answer);
                    Console.WriteLine(Request + " -> " + Answer);
                }
                Thread.Sleep(250);
            }
        }

        /// <summary>
        /// Adds a snapshot named after the time as a child of the current one, and makes it the current one
        /// </summary>
        private static void TakeSnapshot()
        {
            VirtualMachineSnapshot Snapshot = new VirtualMachineSnapshot();
            Snapshot.Id = Guid.NewGuid().ToString();
            Snapshot.Name = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
            (CurrentSnapshot == null ? Snapshots : CurrentSnapshot.Children).Add(Snapshot);
            CurrentSnapshot = Snapshot;
        }

        /// <summary>
        /// Finds the snapshot with the Id in the tree
        /// </summary>
        /// <returns>The snapshot, or null when the tree does not hold it</returns>
        private static VirtualMachineSnapshot FindSnapshot(List<VirtualMachineSnapshot> snapshots, string id)
        {
            foreach (VirtualMachineSnapshot Snapshot in snapshots)
            {
                VirtualMachineSnapshot Found = Snapshot.Id == id ? Snapshot : FindSnapshot(Snapshot.Children, id);
                if (Found != null)
                {
                    return Found;
                }
            }
            return null;
        }

        /// <summary>
        /// Reads the guest's last request, opening the key anew so that the guest's changes show
        /// </summary>
        private static string ReadRequest()
        {
            using (RegistryKey GuestKey = Registry.LocalMachine.OpenSubKey(GuestKeyName))
            {
                return GuestKey == null ? null : GuestKey.GetValue("HssRequest") as string;
            }
        }

        /// <summary>
        /// Writes a value for the guest
        /// </summary>
        private static void WriteValue(string valueName, string value)
        {
            using (RegistryKey ExternalKey = Registry.LocalMachine.CreateSubKey(ExternalKeyName))
            {
                ExternalKey.SetValue(valueName, value);
            }
        }
    }
}
