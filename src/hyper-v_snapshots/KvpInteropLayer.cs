namespace Lorvevo.HyperSnapshot
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Threading;
    using System.Xml.Serialization;
    using Microsoft.Win32;

    /// <summary>
    /// Talks to the Hyper-V host through the KVP data exchange, which the guest sees as registry keys
    /// </summary>
    public class KvpInteropLayer
    {
        private const string GuestKeyName = @"SOFTWARE\Microsoft\Virtual Machine\Guest";

        private const string ExternalKeyName = @"SOFTWARE\Microsoft\Virtual Machine\External";

        private static readonly XmlSerializer SnapshotsSerializer = new XmlSerializer(typeof(List<VirtualMachineSnapshot>));

        private readonly object RequestLock = new object();

        private SynchronizationContext EventContext;

        private Timer ReadTimer;

        private string LastHeartbeat;

        private DateTime LastHeartbeatTime;

        private int RequestNumber;

        private string UnansweredCommand;

        public event EventHandler HostConnected;

        public event EventHandler HostDisconnected;

        public event EventHandler SnapshotsListRequestStarted;

        public event EventHandler SnapshotsListReceived;

        public event EventHandler SnapshotStarted;

        public event EventHandler<SnapshotOperationCompletedEventArgs> SnapshotCompleted;

        public event EventHandler<SnapshotOperationCompletedEventArgs> RestorationStarted;

        /// <summary>
        /// Whether the host's heartbeat has changed within the last 5 seconds
        /// </summary>
        public bool IsHostConnected { get; private set; }

        /// <summary>
        /// The root snapshots the host sent last, null until it has sent them
        /// </summary>
        public List<VirtualMachineSnapshot> CurrentSnapshots { get; private set; }

        /// <summary>
        /// Starts reading the host once a second; events are raised on the current synchronization context
        /// </summary>
        public void Initialize()
        {
            // Without a context, as on a console or test thread, the default one posts to the
            // thread pool, so ReadHost calls may overlap; RequestLock keeps them apart.
            EventContext = SynchronizationContext.Current ?? new SynchronizationContext();
            string LastRequest = ReadValue(GuestKeyName, "HssRequest");
            // The stored request is "number|command|argument". Numbering resumes after the last
            // one written, so a new request never reuses a number the host may already have
            // answered. A first field that is not an integer makes int.Parse throw.
            RequestNumber = LastRequest == null ? 0 : int.Parse(LastRequest.Split('|')[0]);
            // Starting from the current value means a heartbeat left over from before start does
            // not count; only a change after start marks the host connected.
            LastHeartbeat = ReadValue(ExternalKeyName, "HssHeartbeat");
            // The callback only posts, so ReadHost and every event run on EventContext; the first
            // read comes after one second.
            ReadTimer = new Timer(State => EventContext.Post(ReadHost, null), null, 1000, 1000);
        }

        /// <summary>
        /// Stops reading the host
        /// </summary>
        public void Deinitialize()
        {
            // Calling this before Initialize throws; reads already posted can still run after it.
            ReadTimer.Dispose();
        }

        /// <summary>
        /// Asks the host to take a snapshot
        /// </summary>
        /// <returns>Whether the request was written</returns>
        public bool RequestSnapshot()
        {
            if (!SendRequest("Snapshot", ""))
            {
                return false;
            }
            SnapshotStarted?.Invoke(this, EventArgs.Empty);
            return true;
        }

        /// <summary>
        /// Asks the host to revert the virtual machine to the snapshot
        /// </summary>
        /// <param name="snapshot">The snapshot to revert to</param>
        /// <returns>Whether the request was written</returns>
        public bool RevertToSnapshot(VirtualMachineSnapshot snapshot)
        {
            return SendRequest("Revert", snapshot.Id);
        }

        /// <summary>
        /// Asks the host for its snapshot list
        /// </summary>
        private void RequestSnapshotsList()
        {
            SnapshotsListRequestStarted?.Invoke(this, EventArgs.Empty);
            SendRequest("List", "");
        }

        /// <summary>
        /// Writes the next request for the host, in place of one still unanswered
        /// </summary>
        /// <param name="command">List, Snapshot or Revert</param>
        /// <param name="argument">The snapshot's Id for Revert, else empty</param>
        /// <returns>Whether the request was written</returns>
        private bool SendRequest(string command, string argument)
        {
            lock (RequestLock)
            {
                try
                {
                    using (RegistryKey GuestKey = Registry.LocalMachine.CreateSubKey(GuestKeyName))
                    {
                        // The request is written as number plus one and counted only once the
                        // write succeeds, so a failed write leaves the numbering as it was. With
                        // RequestNumber 4 this writes "5|Revert|<id>", overwriting any request
                        // still unanswered.
                        GuestKey.SetValue("HssRequest", (RequestNumber + 1) + "|" + command + "|" + argument);
                    }
                }
                catch (Exception)
                {
                    return false;
                }
                RequestNumber++;
                UnansweredCommand = command;
                return true;
            }
        }

        /// <summary>
        /// Reads the host's heartbeat and its answer to the last request
        /// </summary>
        /// <param name="state">Unused</param>
        private void ReadHost(object state)
        {
            lock (RequestLock)
            {
                string Heartbeat = ReadValue(ExternalKeyName, "HssHeartbeat");
                if (Heartbeat != LastHeartbeat)
                {
                    LastHeartbeat = Heartbeat;
                    LastHeartbeatTime = DateTime.UtcNow;
                }

                // The heartbeat's value means nothing; only its changes count. A change seen at 0
                // s keeps the host connected through 4.9 s and drops it on the first read from 5 s
                // on. LastHeartbeatTime starts at DateTime.MinValue, so the host starts
                // disconnected.
                bool IsConnected = DateTime.UtcNow - LastHeartbeatTime < TimeSpan.FromSeconds(5);
                if (IsConnected != IsHostConnected)
                {
                    IsHostConnected = IsConnected;
                    (IsConnected ? HostConnected : HostDisconnected)?.Invoke(this, EventArgs.Empty);
                    if (IsConnected)
                    {
                        // This runs under RequestLock, which SendRequest takes again; Monitor
                        // locks are reentrant, so this does not deadlock. The new List request
                        // replaces any unanswered one.
                        RequestSnapshotsList();
                    }
                }

                string Response = ReadValue(ExternalKeyName, "HssResponse");
                // The response stays in the registry, so a null UnansweredCommand keeps it from
                // being handled twice. The trailing "|" keeps request 5 from taking an answer to
                // 50.
                if (UnansweredCommand == null || Response == null || !Response.StartsWith(RequestNumber + "|"))
                {
                    return;
                }
                // The answer is everything after the first "|", so it may itself hold "|".
                string Command = UnansweredCommand, Answer = Response.Substring(Response.IndexOf('|') + 1);
                // This is cleared before dispatch because the Snapshot branch sends a List
                // request, which sets it anew.
                UnansweredCommand = null;

                if (Command == "List")
                {
                    // Malformed XML makes Deserialize throw out of ReadHost. An empty list gives
                    // an empty list, not null.
                    CurrentSnapshots = (List<VirtualMachineSnapshot>)SnapshotsSerializer.Deserialize(new StringReader(Answer));
                    SnapshotsListReceived?.Invoke(this, EventArgs.Empty);
                }
                else if (Command == "Snapshot")
                {
                    // Any answer other than exactly "OK" counts as a failure.
                    SnapshotCompleted?.Invoke(this, new SnapshotOperationCompletedEventArgs(Answer == "OK"));
                    RequestSnapshotsList();
                }
                else
                {
                    // Only Revert reaches here.
                    RestorationStarted?.Invoke(this, new SnapshotOperationCompletedEventArgs(Answer == "OK"));
                }
            }
        }

        /// <summary>
        /// Reads a string value, opening the key anew so that another process's changes show
        /// </summary>
        /// <param name="keyName">The key below HKEY_LOCAL_MACHINE</param>
        /// <param name="valueName">The value's name</param>
        /// <returns>The value, or null when it is not there</returns>
        private static string ReadValue(string keyName, string valueName)
        {
            using (RegistryKey Key = Registry.LocalMachine.OpenSubKey(keyName))
            {
                return Key == null ? null : Key.GetValue(valueName) as string;
            }
        }

        /// <summary>
        /// Tells whether the host carried out a snapshot operation
        /// </summary>
        public class SnapshotOperationCompletedEventArgs : EventArgs
        {
            public SnapshotOperationCompletedEventArgs(bool isSuccessful)
            {
                IsSuccessful = isSuccessful;
            }

            /// <summary>
            /// Whether the host answered OK
            /// </summary>
            public bool IsSuccessful { get; private set; }
        }
    }
}
