namespace Lorvevo.HyperSnapshot.Tests
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Threading;
    using System.Xml.Serialization;
    using Microsoft.Win32;
    using Xunit;

    /// <summary>
    /// Plays the Hyper-V host in the tests: writes what the host would into a temporary registry
    /// </summary>
    internal sealed class KvpHost : IDisposable
    {
        private const string VirtualMachineKeyName = @"SOFTWARE\Microsoft\Virtual Machine";

        private Timer HeartbeatTimer;

        private int Beats;

        static KvpHost()
        {
            // This runs once, before KvpHost is first used. It points Mono's registry at a new
            // temporary folder, so the tests write their keys there rather than in the machine's
            // registry.
            string RegistryPath = Path.Combine(Path.GetTempPath(), "hssgui-tests-" + Guid.NewGuid());
            Directory.CreateDirectory(RegistryPath);
            Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", RegistryPath);
        }

        /// <summary>
        /// Starts with no request and no answer in the registry
        /// </summary>
        internal KvpHost()
        {
            // With false, a missing key is no error. Removing the whole tree clears the Guest
            // request and the External heartbeat and answer that an earlier test left.
            Registry.LocalMachine.DeleteSubKeyTree(VirtualMachineKeyName, false);
        }

        /// <summary>
        /// The guest's last request, null when there is none
        /// </summary>
        internal static string Request
        {
            get
            {
                using (RegistryKey GuestKey = Registry.LocalMachine.OpenSubKey(VirtualMachineKeyName + @"\Guest"))
                {
                    return GuestKey == null ? null : GuestKey.GetValue("HssRequest") as string;
                }
            }
        }

        /// <summary>
        /// Changes the heartbeat every 300 ms, or stops changing it
        /// </summary>
        internal void Beat(bool isBeating)
        {
            if (HeartbeatTimer != null)
            {
                // Disposing first keeps two timers from beating at once.
                HeartbeatTimer.Dispose();
            }
            // Each beat writes a new count, because the layer only notices changes; 300 ms is well
            // inside its 5-second window. The first beat is immediate.
            HeartbeatTimer = isBeating ? new Timer(State => Write("HssHeartbeat", (++Beats).ToString()), null, 0, 300) : null;
        }

        /// <summary>
        /// Waits for the guest's request with the command, and writes the answer under its number
        /// </summary>
        /// <returns>The request that was answered</returns>
        internal static string Answer(string command, string answer)
        {
            string Request = null;
            // Request is captured in the lambda, so the matched value is the one answered. The
            // answer goes out under the request's own number, the only one the layer accepts.
            WaitUntil(() => (Request = KvpHost.Request) != null && Request.Split('|')[1] == command);
            Write("HssResponse", Request.Split('|')[0] + "|" + answer);
            return Request;
        }

        /// <summary>
        /// The snapshot tree as the host sends it for List
        /// </summary>
        internal static string List(params VirtualMachineSnapshot[] roots)
        {
            StringWriter Writer = new StringWriter();
            new XmlSerializer(typeof(List<VirtualMachineSnapshot>)).Serialize(Writer, new List<VirtualMachineSnapshot>(roots));
            return Writer.ToString();
        }

        /// <summary>
        /// Writes a value of the External key, which the guest reads
        /// </summary>
        internal static void Write(string valueName, string value)
        {
            using (RegistryKey ExternalKey = Registry.LocalMachine.CreateSubKey(VirtualMachineKeyName + @"\External"))
            {
                ExternalKey.SetValue(valueName, value);
            }
        }

        /// <summary>
        /// Waits up to 10 seconds for the condition to hold
        /// </summary>
        internal static void WaitUntil(Func<bool> condition)
        {
            // The condition is polled every 100 ms; once 10 seconds pass, the Assert fails the
            // test with "Timed out".
            for (DateTime Deadline = DateTime.UtcNow.AddSeconds(10); !condition(); Thread.Sleep(100))
            {
                Assert.True(DateTime.UtcNow < Deadline, "Timed out");
            }
        }

        public void Dispose()
        {
            // This stops the heartbeat so it does not carry into the next test.
            Beat(false);
        }
    }
}
